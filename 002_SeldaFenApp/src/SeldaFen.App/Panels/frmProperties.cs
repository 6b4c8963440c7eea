/*
 * Builds a property panel for whichever target the editor session reports: an effect clip, an
 * effect layer or a scene. Session events reach ShowEffectClip, ShowEffectLayer or ShowScene
 * through RunOnPanel, which holds back redraw and layout of the root FlowLayoutPanel while rows
 * are built. Each Show method clears the panel with Rebuild, records the mode and target, then
 * appends rows through the Add helpers, whose callbacks write straight to the model and notify the
 * session. Row labels are registered so they share one measured width, which is applied when
 * redraw resumes and on resize. Edits that change which rows exist rebuild the panel later through
 * the Refresh methods, while canvas changes only push new values into cached sliders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Icons;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Services;
using SeldaFen.App.Services.Export;

namespace SeldaFen.App.Panels
{
    /// <summary>
    /// Properties — bảng thuộc tính. Hiển thị thông số của menu đang chọn (hiệu ứng /
    /// lớp / hoạt cảnh) và cho điều chỉnh từng tham số.
    /// </summary>
    public sealed partial class frmProperties : ToolWindow
    {
        /// <summary>
        /// Win32 WM_SETREDRAW: a wParam of 0 stops repainting of root and 1 turns it back on.
        /// </summary>
        private const int WmSetRedraw = 11;
        /// <summary>
        /// Smallest width of the label column in dp, which is also its starting width after each
        /// Rebuild and its floor in RegisterAndMeasure and EnsureFillsWidth.
        /// </summary>
        private const int MinFieldWidthDp = 90;

        /// <summary>
        /// One shared selection that is set when the tint switch is turned on, and is returned by
        /// the tint colour row whenever clip.TintSel is null.
        /// </summary>
        private static readonly ColorSel DefaultTint = new(ColorSelKind.Auto, 0, 0);

        /// <summary>
        /// Tells which target field is current; the Refresh methods and OnEffectLayersChanged check
        /// it, together with ReferenceEquals on the target, before acting.
        /// </summary>
        private PanelTarget mode;
        private EffectClip? effectClip;
        private Scene? sceneTarget;
        private EffectLayer? layerTarget;
        /// <summary>
        /// These slider references let OnEffectLayersChanged update values without rebuilding;
        /// Rebuild nulls them so disposed sliders from an earlier build are never touched.
        /// </summary>
        private DarkSlider? layerRotationSlider;
        private DarkSlider? layerWidthSlider;
        private DarkSlider? layerHeightSlider;
        private DarkSlider? layerXSlider;
        private DarkSlider? layerYSlider;
        private DarkSlider? lengthSlider;
        private DarkSlider? speedSlider;
        private Panel? auxPanel;
        private readonly ToolTip toolTip = new();
        /// <summary>
        /// Nesting depth of SuspendPanelRedraw calls; only the outermost suspend and resume pair
        /// touches the window, so a nested RunOnPanel does not turn redraw back on early.
        /// </summary>
        private int redrawSuspendCount;
        private System.ComponentModel.IContainer? components = null;
        /// <summary>
        /// Created on the first AddTitle or AddSection call, reused across rebuilds, and disposed
        /// in Dispose.
        /// </summary>
        private Font? titleFont, sectionFont;
        private FlowLayoutPanel root = null!;

        /// <summary>
        /// Used only to send WmSetRedraw to root.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

        public frmProperties()
        {
            InitializeComponent();
            // InitializeComponent sets AutoScaleMode to None, so DPI scaling of the designed
            // layout is left to this call.
            Dpi.ScaleDesigned(this);
            root.BackColor = ControlTheme.ToolStripBackColor;
            // DoubleBuffered is protected on Control, so it is set on root by reflection; the
            // null-conditional call skips the set if the property is not found.
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(root, true);
            // Each change in client size stretches the rows again and re-caps the shared field
            // width.
            root.ClientSizeChanged += (_, _) => EnsureFillsWidth();
            ShowEmpty();
        }

        /// <summary>
        /// Selection requests rebuild the whole panel, EffectLayersChanged only syncs slider
        /// values, and the two LED pick events re-show the clip or layer so its pick button text
        /// switches between "Chọn LED…" and "Xong".
        /// </summary>
        public override void Bind(EditorSession session)
        {
            base.Bind(session);
            session.EffectClipSelected += OnEffectClipSelected;
            session.LayerPropertiesRequested += OnLayerPropertiesRequested;
            session.ScenePropertiesRequested += OnScenePropertiesRequested;
            session.EffectLayersChanged += OnEffectLayersChanged;
            session.LedPickModeChanged += OnLedPickChanged;
            session.LayerLedPickModeChanged += OnLayerLedPickChanged;
        }

        /// <summary>Chọn một hiệu ứng → mở bảng Properties của nó.</summary>
        private void OnEffectClipSelected(EffectClip? clip) => RunOnPanel(() => ShowEffectClip(clip));

        /// <summary>
        /// Replaces whatever is shown; a null layer clears the panel.
        /// </summary>
        private void OnLayerPropertiesRequested(EffectLayer? layer) => RunOnPanel(() => ShowEffectLayer(layer));

        private void OnScenePropertiesRequested(Scene? scene) => RunOnPanel(() => ShowScene(scene));

        /// <summary>
        /// Used by callbacks of rows that are about to be destroyed by the rebuild.
        /// </summary>
        private void RefreshEffectClip(EffectClip clip)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                // Deferring the rebuild lets the current control event finish before its control
                // is disposed; when the deferred call runs, it is dropped if the panel has moved
                // to another target in the meantime.
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && mode == PanelTarget.Clip && ReferenceEquals(effectClip, clip))
                        RunOnPanel(() => ShowEffectClip(clip));
                }));
                return;
            }
            // Without a window handle BeginInvoke cannot post, so the rebuild runs at once.
            RunOnPanel(() => ShowEffectClip(clip));
        }

        /// <summary>Dựng lại bảng khi đã tắt vẽ lại của panel, tránh nhấp nháy.</summary>
        private void RunOnPanel(Action action)
        {
            SuspendPanelRedraw();
            // The finally block keeps redrawSuspendCount balanced even if building a row throws.
            try
            {
                action();
            }
            finally
            {
                ResumePanelRedraw();
            }
        }

        private void SuspendPanelRedraw()
        {
            // The post-increment means that only the step from 0 to 1 turns redraw off and
            // suspends layout.
            if (redrawSuspendCount++ == 0 && IsHandleCreated)
            {
                SendMessage(root.Handle, WmSetRedraw, 0, 0);
                root.SuspendLayout();
            }
        }

        private void ResumePanelRedraw()
        {
            // Guards against a resume call that has no matching suspend, which would make the
            // count negative.
            if (redrawSuspendCount == 0)
                return;
            if (--redrawSuspendCount == 0 && IsHandleCreated)
            {
                // Widths are applied before layout resumes, so layout is computed once with the
                // final widths; Invalidate(true) then repaints root and its children, because
                // painting was off while redraw was disabled.
                ApplyFieldWidths();
                root.ResumeLayout(true);
                SendMessage(root.Handle, WmSetRedraw, 1, 0);
                root.Invalidate(true);
            }
        }

        /// <summary>Properties của một hiệu ứng (clip): media, thời lượng, chiều chạy,
        /// tốc độ/độ sáng/alpha, màu phủ và tham số riêng của Magic FX.</summary>
        private void ShowEffectClip(EffectClip? clip)
        {
            // A null clip clears the mode and the target, leaving an empty panel.
            if (clip == null)
            {
                mode = PanelTarget.None;
                effectClip = null;
                ShowEmpty();
                return;
            }

            mode = PanelTarget.Clip;
            effectClip = clip;
            Rebuild();
            AddTitle(string.IsNullOrEmpty(clip.Name) ? "Hiệu ứng" : clip.Name);
            // Media rows appear only when FxKind is None; other kinds get the "Hiệu ứng" parameter
            // section further down instead.
            if (clip.FxKind == MagicFxKind.None)
            {
                AddSection("Media");
                AddMediaRow(clip);
                AddCapturedLength(clip, MediaFrameCount(clip));
                // The two switches share one row, each taking half of it.
                AddSwitch("Lặp lại", clip.Loop, v => { clip.Loop = v; RefreshAfterClipChange(); },
                    "Giữ tỉ lệ", clip.KeepAspect, v => { clip.KeepAspect = v; RefreshAfterClipChange(); });
            }
            AddSection("Thời gian");
            AddLengthSlider(clip);
            AddDirection(clip);
            AddSection("Hiển thị");
            // The value is clamped only for display, so a stored Speed of 500 shows as 400 and
            // stays 500 until the slider is moved.
            speedSlider = AddSlider("Tốc độ", 10, 400, Math.Clamp(clip.Speed, 10, 400), "%", v => { clip.Speed = v; RefreshAfterClipChange(); });
            AddSlider("Độ sáng", 0, 100, Math.Clamp(clip.Brightness, 0, 100), "%", v => { clip.Brightness = v; RefreshAfterClipChange(); });
            AddSlider("Alpha", 0, 100, Math.Clamp(clip.Alpha, 0, 100), "%", v => { clip.Alpha = v; RefreshAfterClipChange(); });
            // Turning the tint on or off decides whether the colour row exists, so besides
            // notifying the session this also schedules a rebuild of the panel.
            AddSwitch("Phủ màu", clip.TintSel.HasValue, on => { clip.TintSel = on ? DefaultTint : null; RefreshAfterClipChange(); RefreshEffectClip(clip); });
            if (clip.TintSel.HasValue)
                AddColorRow("Màu phủ", clip.PaletteFor("@tint"), () => clip.TintSel ?? DefaultTint, sel => { clip.TintSel = sel; RefreshAfterClipChange(); });
            if (clip.FxKind != MagicFxKind.None)
            {
                AddSection("Hiệu ứng");
                // values is built from clip.FxParams, the parameter list and the palette lookup;
                // AddItem reads the current value of each control from it.
                var parameters = MagicFxRegistry.Parameters(clip.FxKind);
                var values = new FxValues(clip.FxParams, parameters, clip.PaletteFor);
                // The Border kind gets a hand-ordered layout; every other kind lists its
                // parameters in registry order.
                if (clip.FxKind == MagicFxKind.Border)
                    AddFxParams(clip, values, parameters);
                else
                    foreach (var param in parameters)
                        AddItem(clip, param, values);
            }
            // Stretches the newly added rows to the current panel width.
            EnsureFillsWidth();
        }

        /// <summary>Chọn một layer động → mở Properties:
        /// Transform · Display · Black Key · LEDs của layer.</summary>
        private void ShowEffectLayer(EffectLayer? layer)
        {
            if (layer == null)
            {
                mode = PanelTarget.None;
                layerTarget = null;
                ShowEmpty();
                return;
            }

            mode = PanelTarget.Layer;
            layerTarget = layer;
            Rebuild();
            AddTitle(string.IsNullOrEmpty(layer.Name) ? "Layer" : layer.Name);
            AddSection("Biến đổi");
            // Rotation is a float shown in whole degrees from -180 to 180; width and height run
            // from 10 to 4000, and X and Y from -2000 to 2000.
            layerRotationSlider = AddSlider("Xoay", -180, 180, (int)Math.Round(layer.Rotation), "°", value =>
            {
                layer.Rotation = value;
                LayerChanged();
            });
            layerWidthSlider = AddSlider("Chiều rộng", 10, 4000, (int)Math.Round(layer.Bounds.Width), "", value =>
            {
                // SetLayerBounds replaces only the component passed in and keeps the other three.
                SetLayerBounds(layer, width: value);
                LayerChanged();
            });
            layerHeightSlider = AddSlider("Chiều cao", 10, 4000, (int)Math.Round(layer.Bounds.Height), "", value =>
            {
                SetLayerBounds(layer, height: value);
                LayerChanged();
            });
            layerXSlider = AddSlider("Vị trí X", -2000, 2000, (int)Math.Round(layer.Bounds.X), "", value =>
            {
                SetLayerBounds(layer, x: value);
                LayerChanged();
            });
            layerYSlider = AddSlider("Vị trí Y", -2000, 2000, (int)Math.Round(layer.Bounds.Y), "", value =>
            {
                SetLayerBounds(layer, y: value);
                LayerChanged();
            });
            AddSection("Hiển thị");
            AddSlider("Alpha", 0, 100, layer.Alpha, "%", v =>
            {
                layer.Alpha = v;
                LayerChanged();
            });
            AddSection("Nền đen xuyên");
            AddSwitch("Bật", layer.BlackKeyEnabled, v =>
            {
                layer.BlackKeyEnabled = v;
                LayerChanged();
            });
            // The threshold and softness of the black key are both on a 0–255 scale.
            AddSlider("Ngưỡng (threshold)", 0, 255, layer.BlackKeyThreshold, "", v =>
            {
                layer.BlackKeyThreshold = v;
                LayerChanged();
            });
            AddSlider("Độ mềm (softness)", 0, 255, layer.BlackKeySoftness, "", v =>
            {
                layer.BlackKeySoftness = v;
                LayerChanged();
            });
            AddSection("LED của layer");
            AddLayerLedGroup(layer);
            EnsureFillsWidth();
        }

        /// <summary>
        /// Shows how many LEDs of the scene preview belong to the layer, for example "30/120";
        /// while a pick is running for this layer the live pick count is shown instead, and with no
        /// preview the text is "chưa có MAP".
        /// </summary>
        private void AddLayerLedGroup(EffectLayer layer)
        {
            int total = Session?.ScenePreview?.Count ?? 0;
            bool active = (Session?.LayerLedPickActive ?? false) && ReferenceEquals(Session!.LayerLedPickLayer, layer);
            int chosen = active ? Session!.LayerLedPickCount : layer.SelectedLedCount(total);
            string text = total == 0 ? "chưa có MAP" : $"{chosen}/{total}";
            AddActionRow("Chọn LED", active ? "Xong" : "Chọn LED…", text, () =>
            {
                if (Session == null)
                    return;
                // Any active layer pick is ended, even one for another layer; a new pick starts
                // only when none is running.
                if (Session.LayerLedPickActive)
                {
                    Session.EndLayerLedPick();
                    return;
                }
                Session.BeginLayerLedPick(layer);
            });
        }

        /// <summary>
        /// Same deferred and checked rebuild as RefreshEffectClip, here for layer mode.
        /// </summary>
        private void RefreshEffectLayer(EffectLayer layer)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && mode == PanelTarget.Layer && ReferenceEquals(layerTarget, layer))
                        RunOnPanel(() => ShowEffectLayer(layer));
                }));
                return;
            }
            RunOnPanel(() => ShowEffectLayer(layer));
        }

        /// <summary>
        /// Bounds is rebuilt as a new RectangleF because editing one component of the copy that the
        /// getter returns would not reach the layer.
        /// </summary>
        private static void SetLayerBounds(EffectLayer layer, float? x = null, float? y = null, float? width = null, float? height = null)
        {
            var bounds = layer.Bounds;
            layer.Bounds = new RectangleF(x ?? bounds.X, y ?? bounds.Y, width ?? bounds.Width, height ?? bounds.Height);
        }

        /// <summary>Layer đổi (kéo/đổi kích thước/xoay trên canvas) → cập nhật giá trị
        /// ở ngay Properties, không dựng lại bảng.</summary>
        private void OnEffectLayersChanged()
        {
            // In clip mode only the length slider is synced; if the length has grown past the
            // slider maximum, the maximum is raised first, so 2500 against a maximum of 2000 makes
            // the maximum 2500.
            if (mode == PanelTarget.Clip && effectClip != null && lengthSlider != null)
            {
                var length = (int)Math.Round(effectClip.Length);
                if (length > lengthSlider.Maximum)
                    lengthSlider.Maximum = Math.Max(2000, length);
                lengthSlider.SetValueSilent(length);
                return;
            }
            // Scene mode, and layer mode without a target, have nothing to sync.
            if (mode != PanelTarget.Layer || layerTarget == null)
                return;
            // Pushes the current rotation and bounds into the cached sliders instead of rebuilding
            // the panel.
            var bounds = layerTarget.Bounds;
            if (layerRotationSlider != null) layerRotationSlider.SetValueSilent((int)Math.Round(layerTarget.Rotation));
            if (layerWidthSlider != null) layerWidthSlider.SetValueSilent((int)Math.Round(bounds.Width));
            if (layerHeightSlider != null) layerHeightSlider.SetValueSilent((int)Math.Round(bounds.Height));
            if (layerXSlider != null) layerXSlider.SetValueSilent((int)Math.Round(bounds.X));
            if (layerYSlider != null) layerYSlider.SetValueSilent((int)Math.Round(bounds.Y));
        }

        /// <summary>Properties của Hoạt cảnh: thông tin MAP, ảnh nền, lặp và nhạc.</summary>
        private void ShowScene(Scene? scene)
        {
            if (scene == null)
            {
                mode = PanelTarget.None;
                sceneTarget = null;
                ShowEmpty();
                return;
            }

            mode = PanelTarget.Scene;
            sceneTarget = scene;
            Rebuild();
            AddTitle(string.IsNullOrEmpty(scene.Name) ? "Hoạt cảnh" : scene.Name);
            AddSection("Thông tin MAP");
            AddInfo("Tên MAP", string.IsNullOrEmpty(scene.MapName) ? "(chưa chọn)" : scene.MapName);
            // MAP details are shown only when the scene has a map path and the session holds map
            // information.
            if (!string.IsNullOrEmpty(scene.MapPath) && Session?.CurrentMapInfo is { } map)
            {
                AddInfo("Số điểm LED", map.LedCount.ToString("N0"));
                AddInfo("Số cổng", map.PortCount.ToString());
                AddInfo("Kích thước", $"{Math.Round(map.Width)} × {Math.Round(map.Height)}");
                AddInfo("Loại LED", map.LedTypes);
            }
            // The background belongs to the session, so this section is shown only for the
            // session's current scene.
            if (ReferenceEquals(scene, Session?.CurrentScene) && Session?.SceneBackground is { } backgroundImage)
            {
                AddSection("Ảnh nền MAP");
                AddInfo("File ảnh", Path.GetFileName(backgroundImage.Path));
                // Declared before the switch so that the switch callback can enable or disable the
                // slider; the null check covers a callback that fires before the slider is
                // assigned.
                DarkSlider? alphaSlider = null;
                AddSwitch("Hiển thị", scene.ShowMapImage, enabled =>
                {
                    scene.ShowMapImage = enabled;
                    if (alphaSlider != null)
                        alphaSlider.Enabled = enabled;
                    Session?.RaiseSceneBackgroundChanged();
                });
                // The image alpha is multiplied by 100 for the percent slider, so 0.35 shows as
                // 35, and the slider writes the percent value to scene.MapImageAlpha.
                var backgroundOpacity = (int)MathF.Round(backgroundImage.Alpha * 100f);
                alphaSlider = AddSlider("Alpha", 0, 100, backgroundOpacity, "%", value =>
                {
                    scene.MapImageAlpha = value;
                    Session?.RaiseSceneBackgroundChanged();
                });
                alphaSlider.Enabled = scene.ShowMapImage;
            }
            AddSection("Hoạt cảnh");
            // Repeat is clamped to 1–30 both when it is shown and when it is stored.
            AddSlider("Repeat", 1, 30, Math.Clamp(scene.Repeat, 1, 30), "x", value =>
            {
                scene.Repeat = Math.Clamp(value, 1, 30);
                Session?.RaiseSceneMetaChanged();
            });
            // The music switch adds or removes the type and volume rows, so it rebuilds the panel.
            AddSwitch("Music", scene.Music, enabled =>
            {
                scene.Music = enabled;
                RefreshScene(scene);
            });
            if (scene.Music)
            {
                // These two rows write the model without raising a session event.
                AddEnum("Loại nhạc", ["Nhạc trẻ", "Nhạc vàng", "Remix"], (int)scene.MusicKind, value => scene.MusicKind = (MusicKind)value);
                AddSlider("Âm lượng", 1, 10, Math.Clamp(scene.Volume, 1, 10), "", value => scene.Volume = Math.Clamp(value, 1, 10));
            }
            // The counts are taken when the panel is built and are not updated by
            // OnEffectLayersChanged.
            AddInfo("Số layer", scene.Layers.Count.ToString());
            AddInfo("Hiệu ứng", scene.Layers.Sum(l => l.Clips.Count).ToString());
            AddInfo("Số frame", LedExporter.FrameCount(scene.Layers).ToString("N0"));
            EnsureFillsWidth();
        }

        /// <summary>
        /// Same deferred and checked rebuild as RefreshEffectClip, here for scene mode.
        /// </summary>
        private void RefreshScene(Scene scene)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && mode == PanelTarget.Scene && ReferenceEquals(sceneTarget, scene))
                        RunOnPanel(() => ShowScene(scene));
                }));
                return;
            }
            RunOnPanel(() => ShowScene(scene));
        }

        /// <summary>
        /// Clip edits refresh playback first and then raise EffectLayersChanged; LayerChanged below
        /// does the same two steps in the opposite order.
        /// </summary>
        private void RefreshAfterClipChange()
        {
            Session?.RefreshPlayback();
            Session?.RaiseEffectLayersChanged();
        }

        private void LayerChanged()
        {
            Session?.RaiseEffectLayersChanged();
            Session?.RefreshPlayback();
        }

        /// <summary>
        /// Clears the field registrations, resets the shared width to its minimum and drops the
        /// cached sliders before any new rows are added.
        /// </summary>
        private void Rebuild()
        {
            fieldControls.Clear();
            fieldWidth = Dpi.Dp(this, MinFieldWidthDp);
            auxPanel = null;
            speedSlider = null;
            layerRotationSlider = layerWidthSlider = layerHeightSlider = layerXSlider = layerYSlider = lengthSlider = null;

            // Each child is removed and disposed one at a time, because clearing the Controls
            // collection alone would not dispose the controls.
            while (root.Controls.Count > 0)
            {
                var scrolledControl = root.Controls[0];
                root.Controls.Remove(scrolledControl);
                scrolledControl.Dispose();
            }
        }

        /// <summary>Mọi hàng trong bảng đều kéo dài hết chiều rộng panel (trừ nhãn đã
        /// co theo chữ là ngoại lệ được chừa).</summary>
        private void EnsureFillsWidth()
        {
            // Usable width inside the padding; it is zero or negative before the first layout, and
            // then nothing is changed.
            var width = root.ClientSize.Width - root.Padding.Horizontal;
            if (width <= 0)
                return;
            // Mỗi lần có thể đổi chiều rộng thì tính lại ở mức an toàn: tối thiểu 90px,
            // còn đủ chỗ cho ô hiển thị — không cho phần chữ thừa ra ngoài panel.
            fieldWidth = Math.Min(fieldWidth, Math.Max(Dpi.Dp(this, MinFieldWidthDp), root.ClientSize.Width * 45 / 100));
            ApplyFieldWidths();
            foreach (Control control in root.Controls)
            {
                // AutoSize labels keep their own width; titles and section labels are not
                // AutoSize, so they are stretched like every other row.
                if (control is not Label { AutoSize: true })
                    control.Width = width;
            }
        }

        private void AddTitle(string text)
        {
            // The bold title font is derived from the panel font once and then reused.
            root.Controls.Add(new Label
            {
                Text = text,
                ForeColor = ControlTheme.TextColor,
                Font = titleFont ??= new Font(Font, FontStyle.Bold),
                AutoSize = false,
                Height = ControlHeight(22),
                Margin = Dpi.DpPad(this, 0, 0, 0, 6)
            });
        }

        /// <summary>Tiêu đề nhóm — chữ IN HOA màu xanh nhạt + vạch kẻ mờ ngay bên dưới.</summary>
        private void AddSection(string text)
        {
            // Section text is upper-cased with the invariant culture, and a one-dp divider panel
            // follows it.
            root.Controls.Add(new Label
            {
                Text = text.ToUpperInvariant(),
                ForeColor = Color.FromArgb(120, 170, 230),
                Font = sectionFont ??= new Font(Font.FontFamily, Font.Size - 0.5f, FontStyle.Bold),
                AutoSize = false,
                Height = ControlHeight(17),
                Margin = Dpi.DpPad(this, 0, 10, 0, 1)
            });
            root.Controls.Add(new Panel
            {
                Height = Dpi.Dp(this, 1),
                BackColor = Color.FromArgb(62, 62, 68),
                Margin = Dpi.DpPad(this, 0, 0, 0, 5)
            });
        }

        /// <summary>Chiều cao thực của hàng trong bảng: lấy mức tham chiếu đúng cho DPI của
        /// panel đang hiển thị, nhưng không cho nhỏ hơn chiều cao chữ → tránh TEXT
        /// dài bị cắt mất nửa dưới ở mật độ điểm ảnh cao.</summary>
        private int ControlHeight(int defaultDp)
        {
            // If Dp(22) gives 22 and Font.Height is 20 with Dp(6) giving 6, the row is 26 high, so
            // the text still fits.
            return Math.Max(Dpi.Dp(this, defaultDp), Font.Height + Dpi.Dp(this, 6));
        }

        /// <summary>
        /// Label controls of every AddRow since the last Rebuild; they all get fieldWidth, so the
        /// value columns line up.
        /// </summary>
        private readonly List<Control> fieldControls = new();
        private int fieldWidth;

        /// <summary>
        /// With Dp values of 90 and 4 and a 240px client area, the cap is max(90, 108) = 108, so a
        /// label whose text measures 120 gives 124, which is clamped to 108.
        /// </summary>
        private void RegisterAndMeasure(Control control, string text)
        {
            fieldControls.Add(control);
            var maxWidth = Math.Max(Dpi.Dp(this, MinFieldWidthDp), root.ClientSize.Width * 45 / 100);
            var measured = TextRenderer.MeasureText(text, Font).Width + Dpi.Dp(this, 4);
            fieldWidth = Math.Clamp(Math.Max(fieldWidth, measured), Dpi.Dp(this, MinFieldWidthDp), maxWidth);
        }

        private void ApplyFieldWidths()
        {
            // Skips labels that have already been disposed.
            foreach (var control in fieldControls)
            {
                if (!control.IsDisposed)
                    control.Width = fieldWidth;
            }
        }

        /// <summary>Hàng nhãn (bên trái) + điều khiển bên phải, bám đều chiều rộng panel.</summary>
        private void AddRow(string label, Control control, int height = 24)
        {
            var row = new Panel
            {
                Height = ControlHeight(height),
                Margin = Dpi.DpPad(this, 0, 0, 0, 5)
            };
            // The Fill control is added before the Left label so that the label is docked first
            // and the control takes the space that is left.
            control.Dock = DockStyle.Fill;
            row.Controls.Add(control);
            var rowLabel = new OneLineLabel
            {
                Text = label,
                Dock = DockStyle.Left,
                Width = Dpi.Dp(this, MinFieldWidthDp),
                ForeColor = Color.FromArgb(165, 165, 171)
            };
            row.Controls.Add(rowLabel);
            RegisterAndMeasure(rowLabel, label);
            root.Controls.Add(row);
        }

        private void AddInfo(string label, string value)
        {
            // The tooltip gives the full value when the label is too narrow to show all of it.
            var valueLabel = new OneLineLabel { Text = value, ForeColor = ControlTheme.TextColor };
            toolTip.SetToolTip(valueLabel, value);
            AddRow(label, valueLabel, 20);
        }

        private DarkSlider AddSlider(string label, int minimum, int maximum, int value, string suffix, Action<int> change)
        {
            var slider = new DarkSlider { Minimum = minimum, Maximum = maximum, Suffix = suffix };
            // The starting value is set before ValueChanged is subscribed, so it cannot reach
            // change.
            slider.SetValueSilent(value);
            slider.ValueChanged += value => change(value);
            AddRow(label, slider);
            return slider;
        }

        /// <summary>Nút chọn tệp media (ảnh, GIF, video hoặc efx) của hiệu ứng.</summary>
        private void AddMediaRow(EffectClip clip)
        {
            // The button fills its own row with no label column, so it is not registered in
            // fieldControls.
            var hasPath = !string.IsNullOrEmpty(clip.SourcePath);
            var browse = new MobileButton
            {
                Text = hasPath ? Path.GetFileName(clip.SourcePath!) : "Chọn file",
                Dock = DockStyle.Fill,
                AccentColor = ControlTheme.AccentColor
            };
            toolTip.SetToolTip(browse, hasPath ? clip.SourcePath! : "Chọn tệp media");
            browse.Click += (_, _) => BrowseMedia(clip);
            var row = new Panel { Height = Dpi.Dp(this, 28), Margin = Dpi.DpPad(this, 0, 0, 0, 5) };
            row.Controls.Add(browse);
            root.Controls.Add(row);
        }

        /// <summary>
        /// The frame count is read when the panel is built; null is shown as "(chưa đọc)" and keeps
        /// the button disabled.
        /// </summary>
        private void AddCapturedLength(EffectClip clip, int? frameCount)
        {
            var valueLabel = new Label
            {
                Text = frameCount.HasValue ? frameCount.Value.ToString("N0") : "(chưa đọc)",
                Dock = DockStyle.Fill,
                ForeColor = ControlTheme.TextColor,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false
            };
            var setButton = new MobileButton
            {
                Text = "Đặt độ dài",
                Dock = DockStyle.Right,
                Width = Dpi.Dp(this, 104),
                AccentColor = ControlTheme.AccentColor,
                Enabled = frameCount.HasValue && frameCount.Value > 0
            };
            setButton.Click += (_, _) =>
            {
                if (frameCount is not > 0)
                    return;
                // The length becomes the frames left after VideoStartFrame, at least 1: 300 frames
                // with a start of 50 give 250, a start of 400 gives 1, and a negative start counts
                // as 0.
                clip.Length = Math.Max(1, frameCount.Value - Math.Max(0, clip.VideoStartFrame));
                RefreshAfterClipChange();
                RefreshEffectClip(clip);
            };
            // The value label fills the row and the button is docked to the right of it.
            var row = new Panel();
            row.Controls.Add(valueLabel);
            row.Controls.Add(setButton);
            AddRow("Số frame", row, 26);
        }

        private void BrowseMedia(EffectClip clip)
        {
            using var openDialog = new OpenFileDialog
            {
                Title = "Chọn tệp media",
                Filter = "Media (video / ảnh / gif / efx)|*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.webm;*.flv;*.m4v;*.mpg;*.mpeg;*.gif;*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.efx|Video|*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.webm;*.flv;*.m4v;*.mpg;*.mpeg|Ảnh / GIF|*.gif;*.png;*.jpg;*.jpeg;*.bmp;*.webp|Hiệu ứng (*.efx)|*.efx|Tất cả (*.*)|*.*"
            };
            if (!string.IsNullOrEmpty(clip.SourcePath))
            {
                try
                {
                    // Mở đúng thư mục đang chứa tệp hiện tại thay vì luôn bắt đầu từ
                    // "Tài liệu".
                    openDialog.InitialDirectory = Path.GetDirectoryName(clip.SourcePath);
                }
                catch
                {
                }
            }
            if (openDialog.ShowDialog(FindForm()) == DialogResult.OK &&
                !string.IsNullOrEmpty(openDialog.FileName))
            {
                clip.SourcePath = openDialog.FileName;
                // The file name replaces the clip name only when the name is empty or still
                // "Video".
                if (string.IsNullOrEmpty(clip.Name) || clip.Name == "Video")
                    clip.Name = Path.GetFileNameWithoutExtension(openDialog.FileName);
                RefreshAfterClipChange();
                RefreshEffectClip(clip);
            }
        }

        /// <summary>
        /// Null means the frame count is unknown; video counts come from the cache and are capped
        /// at int.MaxValue, and any other file gives null unless its count is positive.
        /// </summary>
        private static int? MediaFrameCount(EffectClip clip)
        {
            if (string.IsNullOrEmpty(clip.SourcePath))
                return null;
            if (EffectDecoder.IsVideoFile(clip.SourcePath))
            {
                var frames = VideoStreamCache.FrameCount(clip);
                return frames.HasValue ? (int)Math.Min(int.MaxValue, frames.Value) : null;
            }
            var count = EffectDecoder.FrameCount(clip.SourcePath);
            return count > 0 ? count : null;
        }

        private void AddDirection(EffectClip clip)
        {
            // The EffectDirection value is used directly as the radio index.
            AddRadio("Chiều chạy", ["Xuôi", "Ngược"], (int)clip.Direction, v =>
            {
                clip.Direction = (EffectDirection)v;
                RefreshAfterClipChange();
            });
        }

        private void AddLengthSlider(EffectClip clip)
        {
            var length = (int)Math.Round(clip.Length);
            // The slider runs from 1 up to 2000, or up to the current length if that is larger.
            lengthSlider = AddSlider("Chiều dài", 1, Math.Max(2000, length), length, "", v =>
            {
                clip.Length = v;
                RefreshAfterClipChange();
            });
        }

        private void AddEnum(string label, string[] options, int value, Action<int> change)
        {
            var dropdown = new MobileDropdown();
            dropdown.Items.AddRange(options);
            // The stored index is clamped into the option range before it is selected.
            dropdown.SelectedIndex = Math.Clamp(value, 0, options.Length - 1);
            dropdown.SelectedIndexChanged += (_, _) => change(dropdown.SelectedIndex);
            AddRow(label, dropdown, 26);
        }

        private void AddRadio(string label, string[] options, int value, Action<int> change)
        {
            var radio = new DarkRadioGroup();
            radio.SetOptions(options, value);
            radio.SelectedChanged += index => change(index);
            AddRow(label, radio, 24);
        }

        private void AddSwitch(string label, bool value, Action<bool> change)
        {
            var switchControl = new DarkSwitch();
            // Set before CheckedChanged is subscribed, so the starting state does not call change.
            switchControl.SetCheckedSilent(value);
            switchControl.CheckedChanged += isChecked => change(isChecked);
            AddRow(label, switchControl, 22);
        }

        /// <summary>
        /// Two switches share a two-column table row with no label column, so neither is registered
        /// in fieldControls.
        /// </summary>
        private void AddSwitch(string label, bool value, Action<bool> change, string secondLabel, bool secondValue, Action<bool> secondChange)
        {
            var row = new TableLayoutPanel { Height = ControlHeight(22), Margin = Dpi.DpPad(this, 0, 0, 0, 5), ColumnCount = 2, RowCount = 1 };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var sw = AddSwitchPart(label, value, change);
            sw.Dock = DockStyle.Fill;
            sw.Margin = Padding.Empty;
            var secondSw = AddSwitchPart(secondLabel, secondValue, secondChange);
            secondSw.Dock = DockStyle.Fill;
            secondSw.Margin = Padding.Empty;
            row.Controls.Add(sw, 0, 0);
            row.Controls.Add(secondSw, 1, 0);
            root.Controls.Add(row);
        }

        private Panel AddSwitchPart(string label, bool value, Action<bool> change)
        {
            var holder = new Panel();
            // The switch, docked Left, is added after the Fill label, so it is laid out first and
            // the label takes the rest of the row.
            var text = new OneLineLabel { Text = label, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(165, 165, 171), Padding = Dpi.DpPad(this, 4, 0, 0, 0) };
            holder.Controls.Add(text);
            var switchControl = new DarkSwitch { Dock = DockStyle.Left, Width = Dpi.Dp(this, 46) };
            switchControl.SetCheckedSilent(value);
            switchControl.CheckedChanged += isChecked => change(isChecked);
            holder.Controls.Add(switchControl);
            return holder;
        }

        private void AddText(string label, string value, Action<string> change)
        {
            var textBox = new TextBox
            {
                Text = value,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(37, 37, 38),
                ForeColor = Color.Gainsboro
            };
            // Every keystroke writes the text to the model.
            textBox.TextChanged += (_, _) => change(textBox.Text);
            AddRow(label, textBox, 22);
        }

        /// <summary>Liệt kê các tham số FxParams của hiệu ứng.</summary>
        private void AddFxParams(EffectClip clip, FxValues values, IReadOnlyList<FxParam> parameters)
        {
            // Parameter keys must be unique, because ToDictionary throws on a duplicate.
            var byKey = parameters.ToDictionary(p => p.Key);
            // The source choice decides which rows follow, so changing it rebuilds the panel.
            if (byKey.TryGetValue("src", out var sourceParam))
                AddEnum(sourceParam.Label, sourceParam.Options ?? [], values.Index("src"), index => { clip.FxParams["src"] = index.ToString(); RefreshAfterClipChange(); RefreshEffectClip(clip); });

            // Source index 1 gives the pattern button with run style, direction, speed and
            // opacity; any other index gives pattern, colour, head, head length, direction, speed
            // and opacity; keys missing from the registry are skipped by ShowField.
            if (values.Index("src") == 1)
            {
                AddBorderPatternRow(clip);
                ShowField("runstyle");
                ShowField("dir");
                ShowField("speed");
                ShowField("opacity");
            }
            else
            {
                ShowField("pattern");
                AddColor(clip, values, byKey);
                ShowField("head");
                ShowField("headlen");
                ShowField("dir");
                ShowField("speed");
                ShowField("opacity");
            }
            // The LED row comes last in both layouts.
            AddBorderLedRow(clip);

            void ShowField(string key)
            {
                if (byKey.TryGetValue(key, out var param))
                    AddItem(clip, param, values);
            }
        }

        private void AddColor(EffectClip clip, FxValues values, IReadOnlyDictionary<string, FxParam> byKey)
        {
            // When rainbow is on, the colour row is disabled; toggling rainbow rebuilds the panel
            // so that state is shown again.
            var rainbow = values.Flag("rainbow");
            if (byKey.TryGetValue("rainbow", out var rainbowParam))
                AddSwitch(rainbowParam.Label, rainbow, value =>
                {
                    clip.FxParams["rainbow"] = value ? "1" : "0";
                    RefreshAfterClipChange();
                    RefreshEffectClip(clip);
                });
            if (byKey.TryGetValue("color", out var colorParam))
            {
                // A key absent from FxParams falls back to TextDefault; current is captured so
                // that reopening the dialog starts from the latest choice without a rebuild.
                var current = ColorSel.Parse(clip.FxParams.TryGetValue("color", out var s) ? s : colorParam.TextDefault);
                var color = AddColorRow(colorParam.Label, clip.PaletteFor("color"), () => current, sel =>
                {
                    current = sel;
                    clip.FxParams["color"] = sel.ToString();
                    RefreshAfterClipChange();
                });
                color.Enabled = !rainbow;
            }
        }

        private void AddBorderPatternRow(EffectClip clip)
        {
            AddActionRow("Mẫu viền", "Chọn mẫu viền…", "", () =>
            {
                var owner = FindForm();
                // The dialog opens only when the panel has a form and a session.
                if (owner is not null && Session is not null)
                    BorderPatternForm.ShowFor(owner, Session, clip);
            });
        }

        private void AddBorderLedRow(EffectClip clip)
        {
            // While an LED pick runs for this clip, the live selection count is shown; otherwise
            // the count of stored LEDs is shown.
            var active = (Session?.LedPickActive ?? false) && ReferenceEquals(Session!.LedPickClip, clip);
            int chosen = active ? Session!.LedPickSelection.Count : BorderLedFx.StoredLeds(clip.FxParams).Count;
            AddActionRow("LED viền", active ? "Xong" : "Chọn LED…", $"đã chọn {chosen} LED", () =>
            {
                if (Session == null)
                    return;
                // Any running pick is ended, even one for another clip; a new pick starts only
                // when none is running.
                if (Session.LedPickActive)
                    Session.EndLedPick();
                else
                    Session.BeginLedPick(clip);
            });
        }

        /// <summary>Hàng có nút thao tác bên trái và dòng chữ mô tả bên phải.</summary>
        private void AddActionRow(string label, string buttonText, string info, Action action)
        {
            var row = new Panel();
            row.Controls.Add(new OneLineLabel { Text = info, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(150, 150, 156), Padding = Dpi.DpPad(this, 8, 0, 0, 0) });
            var edit = new MobileButton { Text = buttonText, Dock = DockStyle.Left, AccentColor = ControlTheme.AccentColor };
            // The button is at least 96dp wide, or as wide as its text plus 36dp.
            edit.Width = Math.Max(Dpi.Dp(this, 96), TextRenderer.MeasureText(buttonText, edit.Font).Width + Dpi.Dp(this, 36));
            edit.Click += (_, _) => action();
            row.Controls.Add(edit);
            AddRow(label, row, 26);
        }

        private void AddItem(EffectClip clip, FxParam param, FxValues values)
        {
            // Values are stored in FxParams as strings: "1" or "0" for switches, the integer for
            // sliders, the index for dropdowns and radios, the raw text, or ColorSel.ToString()
            // for colours. Min and Max are cast to int and lose any fraction. A control kind not
            // listed here adds no row.
            switch (param.Control)
            {
                case FxControl.Switch:
                    AddSwitch(param.Label, values.Flag(param.Key), value => { clip.FxParams[param.Key] = value ? "1" : "0"; RefreshAfterClipChange(); });
                    break;
                case FxControl.Slider:
                    AddSlider(param.Label, (int)param.Min, (int)param.Max, values.Int(param.Key), param.Suffix, value => { clip.FxParams[param.Key] = value.ToString(); RefreshAfterClipChange(); });
                    break;
                case FxControl.Dropdown:
                    AddEnum(param.Label, param.Options ?? [], values.Index(param.Key), index => { clip.FxParams[param.Key] = index.ToString(); RefreshAfterClipChange(); });
                    break;
                case FxControl.Radio:
                    AddRadio(param.Label, param.Options ?? [], values.Index(param.Key), index => { clip.FxParams[param.Key] = index.ToString(); RefreshAfterClipChange(); });
                    break;
                case FxControl.Text:
                    AddText(param.Label, values.Text(param.Key), value => { clip.FxParams[param.Key] = value; RefreshAfterClipChange(); });
                    break;
                case FxControl.Color:
                    {
                        var current = ColorSel.Parse(clip.FxParams.TryGetValue(param.Key, out var s) ? s : param.TextDefault);
                        AddColorRow(param.Label, clip.PaletteFor(param.Key), () => current, sel => { current = sel; clip.FxParams[param.Key] = sel.ToString(); RefreshAfterClipChange(); });
                        break;
                    }
            }
        }

        /// <summary>Ô xem trước chữ nhật màu + mở Bảng Màu (ColorPaletteForm) khi bấm.</summary>
        private Panel AddColorRow(string label, ColorPalette palette, Func<ColorSel> current, Action<ColorSel> set)
        {
            // The swatch shows the current selection resolved through the palette at index 0.
            var preview = new Panel { BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand, BackColor = palette.Resolve(current(), 0) };
            preview.Click += (_, _) =>
            {
                using var dialog = new Forms.ColorPaletteForm(palette, current());
                // Cancelling leaves the palette, the selection and the swatch unchanged.
                if (dialog.ShowDialog(FindForm() ?? (IWin32Window)this) != DialogResult.OK)
                    return;
                // The edited palette is copied in before the choice is stored, so the Resolve call
                // for the swatch uses the updated palette.
                palette.CopyFrom(dialog.EditedPalette);
                set(dialog.Choice);
                if (!preview.IsDisposed)
                    preview.BackColor = palette.Resolve(dialog.Choice, 0);
            };
            AddRow(label, preview, 22);
            return preview;
        }

        private void ShowEmpty()
        {
            // Clears every row and adds no placeholder.
            Rebuild();
        }

        private void OnLedPickChanged()
        {
            // The refresh is dropped later unless the panel is still in clip mode on the same
            // clip.
            if (effectClip != null) RefreshEffectClip(effectClip);
        }

        private void OnLayerLedPickChanged()
        {
            if (mode == PanelTarget.Layer && layerTarget != null) RefreshEffectLayer(layerTarget);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
            // The fonts are disposed only when disposing, and after the base class has released
            // the controls that use them.
            if (disposing)
            {
                titleFont?.Dispose();
                sectionFont?.Dispose();
            }
        }

        private void InitializeComponent()
        {
            root = new FlowLayoutPanel();
            SuspendLayout();
            root.Dock = DockStyle.Fill;
            root.FlowDirection = FlowDirection.TopDown;
            root.Location = new Point(0, 0);
            root.Name = "root";
            root.Padding = new Padding(10);
            root.Size = new Size(240, 360);
            root.TabIndex = 0;
            root.WrapContents = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(45, 45, 48);
            ClientSize = new Size(240, 360);
            Controls.Add(root);
            Name = "frmProperties";
            Text = "Properties";
            ResumeLayout(false);
        }

        private enum PanelTarget
        {
            /// <summary>
            /// None is the empty panel shown before any selection and after a null selection.
            /// </summary>
            None = 0,
            Clip = 1,
            Layer = 2,
            Scene = 3
        }
    }
}
