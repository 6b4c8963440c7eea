/*
 * A modeless picker lists the .oef files in each subfolder of BorderLedFx.BorderDir and writes the
 * chosen relative path into a clip's FxParams. ShowFor keeps one live window, binding it to the
 * given session and clip and centring it on the owner. Binding reloads the folder dropdown, and a
 * change of folder repopulates the owner-drawn list, where each row shows a file's colour
 * swatches. Double-clicking a row or pressing the button applies the selection and asks the
 * session to refresh playback.
 */
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Forms;

/// <summary>
/// Chọn mẫu viền (file OEF) cho clip.
/// Modeless, một instance duy nhất; nhấp đúp hoặc bấm "Chọn" để áp dụng.
/// </summary>
public sealed class BorderPatternForm : Form
{
    /// <summary>
    /// Shared across calls so ShowFor reuses one window. It is checked with IsDisposed because
    /// closing a form shown with Show disposes it while this reference stays set.
    /// </summary>
    static BorderPatternForm? instance;
    EditorSession? session;
    EffectClip? clip;

    /// <summary>
    /// Bind runs on both paths, so a reused window switches to the new clip and reloads its
    /// folders. Centring runs on every call, so a reused window moves back over the owner.
    /// </summary>
    public static void ShowFor(IWin32Window owner, EditorSession session, EffectClip clip)
    {
        if (instance == null || instance.IsDisposed)
        {
            instance = new BorderPatternForm();
            instance.Bind(session, clip);
            instance.Show(owner);
        }
        else
        {
            instance.Bind(session, clip);
            if (instance.WindowState == FormWindowState.Minimized) instance.WindowState = FormWindowState.Normal;
        }

        instance.CenterOn(owner);
        instance.BringToFront();
        instance.Activate();
    }

    void CenterOn(IWin32Window owner)
    {
        if (owner is not Control c) return;
        // Centres on the owner's form bounds, or on its screen's working area when no form is
        // found. For example, a 1000x800 form at (100,50) and a window 360 wide and 440 tall give
        // Location (420,230).
        var r = (c.FindForm() ?? c as Form) is { } f ? f.Bounds : Screen.FromControl(c).WorkingArea;
        Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
    }

    readonly BorderListBox list = new() { Dock = DockStyle.Fill };
    readonly MobileDropdown dirBox = new();

    private BorderPatternForm()
    {
        Text = "Mẫu viền";
        // Manual, so the Location set by CenterOn is kept.
        StartPosition = FormStartPosition.Manual;
        ClientSize = Dpi.DpSize(this, 360, 440);
        MinimumSize = Dpi.DpSize(this, 280, 240);
        BackColor = ControlTheme.ToolStripBackColor;
        ForeColor = ControlTheme.TextColor;
        ShowInTaskbar = false;

        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = Dpi.Dp(this, 32),
            BackColor = ControlTheme.ToolStripBackColor,
            Padding = Dpi.DpPad(this, 6, 4, 6, 4)
        };

        dirBox.Dock = DockStyle.Fill;
        dirBox.SelectedIndexChanged += OnDir;
        bar.Controls.Add(dirBox);

        list.Activated += OnActivated;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = Dpi.Dp(this, 38), BackColor = ControlTheme.ToolStripBackColor };
        var ok = new Button
        {
            Text = "Chọn",
            Dock = DockStyle.Right,
            Width = Dpi.Dp(this, 90),
            Height = Dpi.Dp(this, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = ControlTheme.AccentColor,
            ForeColor = Color.White
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += OnOk;
        footer.Controls.Add(ok);

        // The Fill list is added first, so it is docked last and takes the space the later-added
        // footer and bar leave free.
        Controls.Add(list);
        Controls.Add(footer);
        Controls.Add(bar);
    }

    void Bind(EditorSession session, EffectClip clip)
    {
        this.session = session;
        this.clip = clip;
        LoadDirs();
    }

    void LoadDirs()
    {
        dirBox.Items.Clear();
        try
        {
            // Creating the folder first keeps GetDirectories from failing when it does not exist
            // yet. Any I/O error leaves the dropdown empty instead of propagating.
            Directory.CreateDirectory(BorderLedFx.BorderDir);
            foreach (var d in Directory.GetDirectories(BorderLedFx.BorderDir))
                dirBox.Items.Add(Path.GetFileName(d));
        }
        catch
        {
        }

        // Preselects the folder part of the clip's stored file, so a stored "Set1/a.oef" selects
        // "Set1". An unknown or empty folder falls back to the first entry.
        var cur = BorderLedFx.StoredFile(clip!.FxParams);
        var curDir = !string.IsNullOrEmpty(cur) ? Path.GetDirectoryName(cur) ?? "" : "";
        var idx = curDir.Length > 0 ? dirBox.Items.IndexOf(curDir) : -1;
        if (idx < 0 && dirBox.Items.Count > 0) idx = 0;
        if (idx >= 0) dirBox.SelectedIndex = idx; // SelectedIndexChanged -> RefreshList
        else RefreshList();
    }

    void RefreshList()
    {
        // Each row pairs a path relative to BorderDir with the file's colours. A file that LoadOef
        // returns null for still gets a row, with an empty colour array. An I/O error keeps the
        // rows gathered before it.
        var items = new List<(string, Color[])>();
        try
        {
            if (dirBox.SelectedItem is string d)
            {
                var full = Path.Combine(BorderLedFx.BorderDir, d);
                if (Directory.Exists(full))
                    foreach (var f in Directory.EnumerateFiles(full, "*.oef", SearchOption.TopDirectoryOnly))
                    {
                        // Relative paths are what Apply stores and what SetItems matches against
                        // StoredFile, so the current file stays highlighted after reloads.
                        var rel = Path.GetRelativePath(BorderLedFx.BorderDir, f);
                        items.Add((rel, BorderLedFx.LoadOef(rel)?.Colors ?? Array.Empty<Color>()));
                    }
            }
        }
        catch
        {
        }

        list.SetItems(items, BorderLedFx.StoredFile(clip!.FxParams));
    }

    void Apply()
    {
        var file = list.SelectedPath;
        if (file == null) return;
        // Lần đầu đặt file thì đặt runstyle = 0.
        var first = string.IsNullOrEmpty(BorderLedFx.StoredFile(clip!.FxParams));
        clip.FxParams["file"] = file;
        if (first) clip.FxParams["runstyle"] = "0";
        session!.RefreshPlayback();
    }

    void OnDir(object? s, EventArgs e) => RefreshList();
    void OnActivated(int _) => Apply();
    void OnOk(object? s, EventArgs e) => Apply();

    /// <summary>Danh sách tự vẽ: mỗi hàng là 1 file OEF, hiển thị dãy ô màu của nó.</summary>
    private sealed class BorderListBox : Control
    {
        const int RowH = 16; // theo logical px
        static readonly Color HoverLine = Color.FromArgb(52, 52, 56);
        static readonly Color BorderLine = Color.FromArgb(60, 60, 64);

        readonly List<(string Path, Color[] Colors)> items = new();
        readonly ToolTip tip = new();
        /// <summary>
        /// scroll is the pixel offset of the content top, kept within 0..MaxScroll. hover, tipped
        /// and selected are row indices with -1 meaning none. tipped records which row the tooltip
        /// was last set for, so SetToolTip is not called on every move.
        /// </summary>
        int scroll;
        int hover = -1, tipped = -1;
        int selected = -1;

        public event Action<int>? Activated;

        public BorderListBox()
        {
            // ResizeRedraw repaints the whole control on resize, keeping swatch clipping and the
            // scroll thumb correct.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw, true);
            BackColor = ControlTheme.PanelBackColor;
        }

        int RowHPx => Dpi.Dp(this, RowH);

        public string? SelectedPath => selected >= 0 && selected < items.Count ? items[selected].Path : null;

        public void SetItems(IReadOnlyList<(string, Color[])> items, string? selectedPath)
        {
            this.items.Clear();
            this.items.AddRange(items);
            scroll = 0;
            hover = tipped = -1;
            // Selection is matched by exact path, so a stored file outside the shown folder leaves
            // no row selected. The view also returns to the top.
            selected = selectedPath == null ? -1 : this.items.FindIndex(it => it.Path == selectedPath);
            Invalidate();
        }

        int ContentH => items.Count * RowHPx;
        int MaxScroll => Math.Max(0, ContentH - Height);

        int HitIndex(int my)
        {
            // Adds the scroll offset before dividing by row height. For example, with 16 px rows
            // and scroll 40, y=10 hits row (10+40)/16 = 3.
            var i = (my + scroll) / RowHPx;
            return i >= 0 && i < items.Count ? i : -1;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Re-clamped because a taller control lowers MaxScroll and would otherwise leave blank
            // space below the last row.
            scroll = Math.Clamp(scroll, 0, MaxScroll);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves three rows whatever the delta size. With 16 px rows, Delta
            // 120 lowers scroll by 48. Hover is recomputed because the row under the cursor
            // changes.
            scroll = Math.Clamp(scroll - Math.Sign(e.Delta) * RowHPx * 3, 0, MaxScroll);
            UpdateHover(e.Y);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateHover(e.Y);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hover != -1)
            {
                hover = -1;
                Invalidate();
            }
        }

        void UpdateHover(int my)
        {
            var h = HitIndex(my);
            if (h == hover) return;
            hover = h;
            if (h != tipped)
            {
                tipped = h;
                // An empty string clears the tooltip when the pointer is over no row.
                tip.SetToolTip(this, h >= 0 ? items[h].Path : "");
            }

            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A single click only selects. Applying needs a double click or the form's button.
            if (e.Button != MouseButtons.Left) return;
            var i = HitIndex(e.Y);
            if (i < 0) return;
            selected = i;
            Invalidate();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) return;
            var i = HitIndex(e.Y);
            if (i < 0) return;
            selected = i;
            Invalidate();
            // Raised after selected is updated, so the form's Apply reads this row through
            // SelectedPath.
            Activated?.Invoke(i);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(ControlTheme.PanelBackColor);
            for (var i = 0; i < items.Count; i++)
            {
                var sz = RowHPx;
                var top = i * sz - scroll;
                // Rows lying wholly above or below the visible area are skipped.
                if (top + sz < 0 || top > Height) continue;
                var sel = i == selected;
                if (sel)
                {
                    using var b = new SolidBrush(ControlTheme.AccentColor);
                    g.FillRectangle(b, 0, top, Width, sz);
                }
                else if (i == hover)
                {
                    using var b = new SolidBrush(HoverLine);
                    g.FillRectangle(b, 0, top, Width, sz);
                }

                var cols = items[i].Colors;
                var pad = Dpi.Dp(this, sel ? 2 : 1); // lề rộng hơn 1px khi chọn
                // Swatches are square, sized to the row minus padding. With unscaled values, a 16
                // px row gives 14 px swatches, or 12 px when selected.
                var size = sz - pad * 2;
                // A file with no colours gets one placeholder bar across the row instead of
                // swatches.
                if (cols.Length == 0)
                {
                    using var b = new SolidBrush(BorderLine);
                    g.FillRectangle(b, pad, top + pad, Math.Min(size, Width - pad * 2), size);
                    continue;
                }

                var x = pad;
                var step = size + Dpi.Dp(this, 1);
                var limit = Width - pad;
                // Swatches are one pixel apart, and drawing stops at the first one that would
                // cross the right padding, so long palettes are cut off rather than wrapped.
                for (var k = 0; k < cols.Length && x + size <= limit; k++, x += step)
                {
                    using var b = new SolidBrush(cols[k]);
                    g.FillRectangle(b, x, top + pad, size, size);
                }
            }

            if (MaxScroll > 0)
            {
                // Thumb length is the visible fraction of the content, at least 20 logical px, and
                // its top moves in proportion to scroll. Height 200 and ContentH 800 give a 50 px
                // thumb that sits at 150 when scroll reaches MaxScroll 600.
                float frac = Height / (float)ContentH;
                var tw = Math.Max(Dpi.Dp(this, 20), (int)(Height * frac));
                var tt = (int)((Height - tw) * (scroll / (float)MaxScroll));
                using var b = new SolidBrush(Color.FromArgb(90, 90, 96));
                g.FillRectangle(b, Width - Dpi.Dp(this, 4), tt, Dpi.Dp(this, 3), tw);
            }
        }
    }
}
