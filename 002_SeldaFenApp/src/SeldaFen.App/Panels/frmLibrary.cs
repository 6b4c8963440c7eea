/*
 * Shows a docked panel that lists media files under a chosen library root as thumbnail icons, with
 * a dropdown of the root's immediate subfolders deciding which subtree is scanned. Choosing a
 * root, either from settings on Load or through the browse button, fills the dropdown, and each
 * selection change starts an async recursive scan and thumbnail load that a generation counter
 * abandons once a newer load begins. Selecting an item decodes its frames off the UI thread and
 * plays them through the session preview. Each frame change repaints only that item's icon, where
 * owner drawing swaps the thumbnail for the current frame.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Panels
{
    public sealed class frmLibrary : ToolWindow
    {
        /// <summary>
        /// Thumbnail edge in design pixels; ThumbPx scales it for the current DPI, so image size
        /// and icon spacing follow the display.
        /// </summary>
        private const int ThumbnailSizeDesigned = 52;
        private int ThumbPx => Dpi.Dp(this, ThumbnailSizeDesigned);
        /// <summary>
        /// Matched case-insensitively against Path.GetExtension, which includes the dot, so ".PNG"
        /// and ".png" both pass FindMedia.
        /// </summary>
        private static readonly HashSet<string> MediaExt = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png",".jpg",".jpeg",".bmp",".gif",".webp",".tif",".tiff",
            ".mp4",".avi",".mov",".mkv",".wmv",".webm",".flv",".m4v",".mpg",".mpeg",".efx",
        };

        private readonly MobileDropdown combo;
        private readonly Button btnBrowse;
        private readonly DarkProgressBar loadBar;
        private readonly PortListView list;
        private readonly ImageList imageList = new() { ColorDepth = ColorDepth.Depth32Bit };
        private string rootDir;
        /// <summary>
        /// Bumped by each LoadFolderAsync call; an in-flight load compares its captured value after
        /// every await and stops once a newer load has started.
        /// </summary>
        private int generation;
        /// <summary>
        /// Bumped by each preview request and by StopPreview, so a decode that finishes after a
        /// newer request or a stop is dropped instead of played.
        /// </summary>
        private int previewGeneration;
        /// <summary>
        /// The single item whose icon shows live preview frames; null while no preview is shown.
        /// </summary>
        private ListViewItem hoveredItem;
        /// <summary>
        /// Reused by RenderFrame for every frame and reallocated only when the frame size changes;
        /// freed by the Disposed handler added in Bind.
        /// </summary>
        private Bitmap previewBitmap;
        private System.ComponentModel.IContainer components;

        public frmLibrary()
        {
            InitializeComponent();
            Dpi.ScaleDesigned(this);
            imageList.ImageSize = new(ThumbPx, ThumbPx);

            var pad = Dpi.Dp(this, 5);
            // Row height grows with the font: a 22 px font gives max(26, 28) = 28 at 100% scale.
            var rowH = Math.Max(Dpi.Dp(this, 26), Font.Height + Dpi.Dp(this, 6));
            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = rowH + pad * 2,
                BackColor = ControlTheme.ToolStripBackColor,
            };
            var browseW = Dpi.Dp(this, 30);
            combo = new()
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new(pad, pad), Height = rowH,
                Width = top.Width - (pad * 2 + browseW + Dpi.Dp(this, 6)),
            };
            combo.SelectedIndexChanged += (_, _) => LoadFolderAsync();
            btnBrowse = new()
            {
                Text = "…", Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Size = new(browseW, rowH), Location = new(top.Width - browseW - pad, pad),
                FlatStyle = FlatStyle.Flat, BackColor = ControlTheme.ToolStripBackColor, ForeColor = ControlTheme.TextColor, UseVisualStyleBackColor = false,
            };
            btnBrowse.FlatAppearance.BorderColor = ControlTheme.SeparatorColor; btnBrowse.FlatAppearance.MouseOverBackColor = Color.FromArgb(62, 62, 66);
            btnBrowse.Click += (_, _) => ChooseRoot();
            // Shares the dropdown's bounds and anchor so that, when shown, it covers the dropdown
            // exactly during a folder load.
            loadBar = new()
            {
                Anchor = combo.Anchor, Bounds = combo.Bounds, Visible = false,
            };
            top.Controls.Add(loadBar);
            top.Controls.Add(combo);
            top.Controls.Add(btnBrowse);
            loadBar.BringToFront();

            list = new() { Dock = DockStyle.Fill, MultiSelect = false };
            list.View = View.LargeIcon;
            list.LargeImageList = imageList;
            list.ShowItemToolTips = true;
            list.DoubleClick += (_, _) => LoadFocused();
            list.SelectedIndexChanged += (_, _) => LoadSelectedPreviewAsync();
            ControlTheme.ApplyControlTheme(list);
            // With OwnerDraw on, DrawPreviewItem paints every icon area, including plain
            // thumbnails.
            list.OwnerDraw = true;
            list.DrawItem += DrawPreviewItem;
            list.LostFocus += (_, _) =>
            {
                // Deferred with BeginInvoke so the check runs after focus has moved; the preview
                // stops only when focus left the whole panel, not when it moved to the dropdown or
                // button.
                if (IsHandleCreated) BeginInvoke(new Action(() => { if (!ContainsFocus) StopPreview(); }));
            };

            var contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ControlTheme.PanelBackColor,
            };
            var scroll = new MacScrollBar
            {
                Dock = DockStyle.Right,
                BackColor = ControlTheme.PanelBackColor,
            };
            contentHost.Controls.Add(list);
            contentHost.Controls.Add(scroll);
            scroll.Attach(list);
            // The Fill-docked list must sit in front so it takes only the area left beside the
            // right-docked scroll bar.
            list.BringToFront();

            Controls.Add(contentHost); Controls.Add(top);
            Load += (_, _) =>
            {
                var root = AppSettings.ResolveLibraryRoot(out var updateSettings);
                // No configured root leaves the panel empty; the flag from settings decides
                // whether BindRoot writes the root back.
                if (root is null) return;
                BindRoot(root, updateSettings);
            };
        }

        /// <summary>
        /// Every preview frame change repaints the highlighted icon; the Disposed handler
        /// unsubscribes and frees the reused bitmap.
        /// </summary>
        public override void Bind(EditorSession session)
        {
            base.Bind(session);
            session.Preview.FrameChanged += OnPreviewFrameChanged;
            Disposed += (_, _) =>
            {
                session.Preview.FrameChanged -= OnPreviewFrameChanged;
                previewBitmap?.Dispose();
            };
        }

        private void LoadFocused()
        {
            if (Session is null) return;
            // Falls back to the first selected item when nothing has focus.
            var item = list.FocusedItem ?? (list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null);
            if (item?.Tag is not string file) return;
            StopPreview();
            Session.RequestEffect(file);
        }

        private async void LoadSelectedPreviewAsync()
        {
            if (Session is null) return;
            var item = list.FocusedItem ?? (list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null);
            // A selection with no file, such as a cleared selection, stops any running preview.
            if (item?.Tag is not string file) { StopPreview(); return; }
            // Selecting A (generation 1) and then B (generation 2) before A decodes means A's
            // result sees 1 != 2 and is dropped.
            var preview = ++previewGeneration;
            EffectFrames frames;
            try
            {
                frames = await Task.Run(() => EffectDecoder.DecodeNoCache(file, 150));
            }
            catch { return; }
            if (preview != previewGeneration) return;
            // The highlight moves only once frames are ready, so the previous item keeps animating
            // until then.
            SetHoveredItem(item);
            Session.Preview.Play(frames);
        }

        private void SetHoveredItem(ListViewItem item)
        {
            // Both the old and new icons are repainted so the old one reverts to its thumbnail.
            if (ReferenceEquals(hoveredItem, item)) return;
            var oldItem = hoveredItem;
            hoveredItem = item;
            if (oldItem is not null) InvalidateItem(oldItem);
            if (item is not null) InvalidateItem(item);
        }

        private void InvalidateItem(ListViewItem item)
        {
            // GetItemRect needs a handle; the index check skips items already removed from the
            // list.
            if (!list.IsHandleCreated) return;
            var index = item.Index;
            if (index < 0 || index >= list.Items.Count) return;
            list.Invalidate(list.GetItemRect(index, ItemBoundsPortion.Icon));
        }

        private void StopPreview()
        {
            ++previewGeneration;
            Session?.Preview.Stop();
            SetHoveredItem(null);
        }

        private void OnPreviewFrameChanged()
        {
            var item = hoveredItem;
            if (item is not null) InvalidateItem(item);
        }

        private void DrawPreviewItem(object sender, DrawListViewItemEventArgs e)
        {
            var g = e.Graphics;
            var rect = list.GetItemRect(e.ItemIndex, ItemBoundsPortion.Icon);
            using (var clear = new SolidBrush(ControlTheme.PanelBackColor))
                g.FillRectangle(clear, rect);

            // Only the highlighted item draws the live frame; every other item uses its thumbnail.
            var frame = ReferenceEquals(e.Item, hoveredItem) ? Session?.Preview.Current : null;
            if (frame is not null && frame.Width > 0 && frame.Height > 0)
            {
                var bitmap = RenderFrame(frame);
                // Cover fit: the larger ratio fills the icon and crops the overflow around the
                // centre. For a 52×52 icon and a 200×100 frame, scale = max(0.26, 0.52) = 0.52,
                // giving a 100×100 source at (50, 0), the middle square.
                var scale = Math.Max(rect.Width / (float)bitmap.Width, rect.Height / (float)bitmap.Height);
                float sw = rect.Width / scale, sh = rect.Height / scale;
                float sx = (bitmap.Width - sw) / 2f, sy = (bitmap.Height - sh) / 2f;
                // Restored afterwards so later drawing with this Graphics keeps its own mode.
                var oldMode = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(bitmap, new RectangleF(rect.X, rect.Y, rect.Width, rect.Height), new RectangleF(sx, sy, sw, sh), GraphicsUnit.Pixel);
                g.InterpolationMode = oldMode;
            }
            else
            {
                // ImageKey is the file path, the same key used when the thumbnail was added.
                var image = imageList.Images[e.Item.ImageKey];
                if (image is not null) g.DrawImage(image, rect);
            }

            // The selection border is drawn 1 dp short so its right and bottom edges stay inside
            // the icon rect.
            if (e.Item.Selected)
                using (var pen = new Pen(ControlTheme.AccentColor, Dpi.DpF(this, 2f)))
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - Dpi.Dp(this, 1), rect.Height - Dpi.Dp(this, 1));
        }

        /// <summary>
        /// Copies the frame's BGRA bytes into the shared bitmap and returns it, so callers must not
        /// dispose the result.
        /// </summary>
        private Bitmap RenderFrame(EffectFrame frame)
        {
            if (previewBitmap is null || previewBitmap.Width != frame.Width || previewBitmap.Height != frame.Height)
            {
                previewBitmap?.Dispose();
                previewBitmap = new(frame.Width, frame.Height, PixelFormat.Format32bppArgb);
            }

            var bounds = new Rectangle(0, 0, frame.Width, frame.Height);
            var data = previewBitmap.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Format32bppArgb stores bytes in B, G, R, A order, matching the array; the length
                // is capped by both the array and stride × height so neither buffer is overrun.
                Marshal.Copy(frame.Bgra, 0, data.Scan0, Math.Min(frame.Bgra.Length, data.Stride * frame.Height));
            }
            finally
            {
                previewBitmap.UnlockBits(data);
            }

            return previewBitmap;
        }

        private void ChooseRoot()
        {
            using var dialog = new FolderBrowserDialog { Description = "Chọn thư mục thư viện", ShowNewFolderButton = false };
            if (rootDir is not null && Directory.Exists(rootDir)) dialog.SelectedPath = rootDir;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            BindRoot(dialog.SelectedPath);
        }

        /// <summary>
        /// Lists only immediate subfolders by name; FindMedia later recurses inside the chosen one.
        /// If listing fails, the dropdown stays cleared and rootDir and settings keep their old
        /// values.
        /// </summary>
        private void BindRoot(string path, bool updateSettings = true)
        {
            combo.Items.Clear();
            try
            {
                foreach (var directory in Directory.GetDirectories(path))
                    combo.Items.Add(Path.GetFileName(directory));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Không đọc được thư mục:\n{ex.Message}", "Library", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            rootDir = path;
            if (updateSettings) AppSettings.LibraryRoot = path;
            // Setting SelectedIndex raises SelectedIndexChanged, which starts the load; with no
            // subfolders the direct call just empties the list, since SelectedItem is null.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            else LoadFolderAsync();
        }

        private async void LoadFolderAsync()
        {
            var run = ++generation;
            StopPreview();
            list.BeginUpdate();
            list.Items.Clear();
            imageList.Images.Clear();
            list.EndUpdate();
            // Clearing comes before this check so an empty selection still leaves an empty view.
            if (rootDir is null || combo.SelectedItem is not string folder) return;
            var dir = Path.Combine(rootDir, folder);
            SetLoading(true);
            loadBar.Value = 0;
            try
            {
                var files = await Task.Run(() => FindMedia(dir));
                if (run != generation) return;
                loadBar.Maximum = Math.Max(1, files.Count);
                // Spacing of thumbnail plus 1 dp tiles icons almost edge to edge with no label
                // room.
                list.SetIconSpacing(ThumbPx + Dpi.Dp(this, 1), ThumbPx + Dpi.Dp(this, 1));
                int loaded = 0;
                foreach (var file in files)
                {
                    var path = file;
                    var size = ThumbPx;
                    var bitmap = await Task.Run(() => MediaThumbnailer.CreateCached(path, size));
                    // A superseded run disposes the bitmap it just made, since it never reaches
                    // the image list.
                    if (run != generation) { bitmap.Dispose(); return; }
                    imageList.Images.Add(path, bitmap);
                    // ImageList của Mono giữ chính ảnh này (không sao chép): không Dispose ở đây
                    list.Items.Add(new ListViewItem(string.Empty) { ImageKey = path, Tag = path, ToolTipText = path });
                    // Min keeps Value within Maximum, which is at least 1 even for an empty
                    // folder.
                    loadBar.Value = Math.Min(loadBar.Maximum, ++loaded);
                }
            }
            finally { if (run == generation) SetLoading(false); }
        }

        private void SetLoading(bool on)
        {
            if (on)
            {
                // Bounds are refreshed because anchoring may have resized the dropdown since
                // construction.
                loadBar.Bounds = combo.Bounds;
                loadBar.BringToFront();
            }
            loadBar.Visible = on;
        }

        /// <summary>
        /// Iterative depth-first walk with an explicit stack: each directory's files are added in
        /// enumeration order, and its subdirectories are pushed, so the last one enumerated is
        /// visited next. An unreadable directory is skipped, keeping any files already added from
        /// it.
        /// </summary>
        private static List<string> FindMedia(string root)
        {
            var result = new List<string>();
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(current))
                        if (MediaExt.Contains(Path.GetExtension(file))) result.Add(file);
                    foreach (var subDir in Directory.EnumerateDirectories(current))
                        pending.Push(subDir);
                }
                catch { }
            }
            return result;
        }
        /// <summary>
        /// The image list is not in components, so it is disposed here explicitly.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { components?.Dispose(); imageList.Dispose(); } base.Dispose(disposing); }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            BackColor = System.Drawing.Color.FromArgb(45, 45, 48);
            ClientSize = new System.Drawing.Size(280, 360);
            Name = "frmLibrary";
            Text = "Library";
            ResumeLayout(false);
        }
    }
}
