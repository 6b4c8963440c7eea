/*
 * Dialog for editing the export settings kept in AppSettings: colour-order mode, speed,
 * brightness, and the brightness-in-data flag. The constructor builds the controls, fills the
 * order dropdown, wires the handlers and then calls LoadValues, which copies the settings into the
 * controls clamped to their ranges. OK writes the controls back through Save and closes with
 * DialogResult.OK. Cancel carries DialogResult.Cancel, so it closes without saving.
 * EffectiveDelayMs is a static helper that scales a delay by a speed percent.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Services;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Forms;

/// <summary>
/// Cấu hình xuất — Thứ tự màu / Tốc độ / Độ sáng:
///   - Thứ tự màu: bật ⇒ một thứ tự chung (AppSettings.ExportUniformOrder), tắt ⇒ theo từng port.
///   - Tốc độ 40–200% và Độ sáng 10–100%: MẶC ĐỊNH = 100.
///   - Độ sáng theo dữ liệu thật: lưu vào AppSettings.ExportBrightnessInData.
/// </summary>
public sealed class frmExportSettings : Form
{
    /// <summary>Tốc độ MIN/MAX/mặc định.</summary>
    public const int SpeedMin = 40;

    public const int SpeedMax = 200;
    public const int SpeedNormal = 100;

    public const int BrightMin = 10;
    public const int BrightMax = 100;

    /// <summary>
    /// Delay hiệu dụng theo tốc độ: base * 100 / speed (speed kẹp 40–200%), làm tròn,
    /// kẹp [1, 65535]. Base hoặc speed ≤ 0 ⇒ max(base, 0).
    /// </summary>
    public static int EffectiveDelayMs(int baseDelayMs, int speedPercent)
    {
        if (baseDelayMs > 0 && speedPercent > 0)
        {
            // Speed is clamped to 40–200 first, so base 100 at 30% acts as 40% and gives 250. Base
            // 1 at 200% rounds 0.5 to 0, and the lower clamp raises that to 1.
            return (int)Math.Clamp(Math.Round(
                baseDelayMs * 100.0 / Math.Clamp(speedPercent, SpeedMin, SpeedMax)), 1.0, 65535.0);
        }
        // A base of zero or less returns 0, and a speed of zero or less returns the base
        // unchanged.
        return Math.Max(baseDelayMs, 0);
    }

    private IContainer components = null!;
    private CheckBox _useUniformOrder = null!;
    private MobileDropdown _uniformOrder = null!;
    private MobileSlider _tbSpeed = null!;
    private MobileSlider _tbBrightness = null!;
    private CheckBox _chkBrightInData = null!;
    private Button _btnOk = null!;
    private Button _btnCancel = null!;
    private ToolTip _tip = null!;

    public frmExportSettings()
    {
        InitializeComponent();
        Dpi.ScaleDesigned(this);
        _useUniformOrder.AutoSize = true; _chkBrightInData.AutoSize = true;   // tự dãn — tránh chữ cụt/đè
        _uniformOrder.Items.Clear();
        // The stored setting is an index, so dropdown positions must follow the order of
        // ColorOrders.All.
        foreach (var c in ColorOrders.All) _uniformOrder.Items.Add(c.ToString().ToUpperInvariant());
        _useUniformOrder.CheckedChanged += (_, __) => UpdateUniformEnabled();
        _btnOk.Click += btnOk_Click;
        LoadValues();
    }

    /// <summary>Nạp giá trị hiện tại từ settings.</summary>
    private void LoadValues()
    {
        _useUniformOrder.Checked = !AppSettings.ExportPerPortOrder;
        // Enabled is set directly because CheckedChanged only fires when the value actually
        // changes.
        _uniformOrder.Enabled = _useUniformOrder.Checked;
        if (_uniformOrder.Items.Count > 0)
        {
            // A stored index that is out of range falls to the nearest valid entry.
            _uniformOrder.SelectedIndex = Math.Clamp(AppSettings.ExportUniformOrder, 0, _uniformOrder.Items.Count - 1);
        }
        _tbSpeed.SetValueSilent(Math.Clamp(AppSettings.ExportSpeed, SpeedMin, SpeedMax));
        _tbBrightness.SetValueSilent(Math.Clamp(AppSettings.ExportBrightness, BrightMin, BrightMax));
        _chkBrightInData.Checked = AppSettings.ExportBrightnessInData;
    }

    private void Save()
    {
        AppSettings.ExportPerPortOrder = !_useUniformOrder.Checked;
        // When nothing is selected, SelectedIndex of -1 is stored as 0.
        AppSettings.ExportUniformOrder = Math.Max(0, _uniformOrder.SelectedIndex);
        AppSettings.ExportSpeed = _tbSpeed.Value;
        AppSettings.ExportBrightness = _tbBrightness.Value;
        AppSettings.ExportBrightnessInData = _chkBrightInData.Checked;
    }

    private void InitializeComponent()
    {
        components = new Container();
        _useUniformOrder = new CheckBox();
        _uniformOrder = new MobileDropdown();
        _tbSpeed = new MobileSlider();
        _tbBrightness = new MobileSlider();
        _chkBrightInData = new CheckBox();
        _btnOk = new Button();
        _btnCancel = new Button();
        _tip = new ToolTip(components);
        SuspendLayout();
        // 
        // _useUniformOrder
        // 
        _useUniformOrder.Cursor = Cursors.Hand;
        _useUniformOrder.Location = new Point(18, 18);
        _useUniformOrder.Name = "_useUniformOrder";
        _useUniformOrder.Size = new Size(102, 22);
        _useUniformOrder.TabIndex = 0;
        _useUniformOrder.Text = "Thứ tự màu";
        _useUniformOrder.UseVisualStyleBackColor = false;
        _tip.SetToolTip(_useUniformOrder, "Bật: dùng MỘT thứ tự màu cho mọi port. Tắt: mỗi port theo thứ tự màu trong MAP.");
        // 
        // _uniformOrder
        // 
        _uniformOrder.AccentColor = Color.FromArgb(0, 122, 204);
        _uniformOrder.BackColor = Color.Transparent;
        _uniformOrder.BorderColor = Color.FromArgb(196, 196, 202);
        _uniformOrder.DisplaySelector = null;
        _uniformOrder.Enabled = false;
        _uniformOrder.FieldColor = Color.White;
        _uniformOrder.ForeColor = Color.FromArgb(32, 32, 36);
        _uniformOrder.HoverColor = Color.FromArgb(233, 234, 238);
        _uniformOrder.Location = new Point(182, 16);
        _uniformOrder.Name = "_uniformOrder";
        _uniformOrder.PopupColor = Color.White;
        _uniformOrder.Size = new Size(98, 25);
        _uniformOrder.TabIndex = 1;
        // 
        // _tbSpeed
        // 
        _tbSpeed.AccessibleName = "Tốc độ chạy";
        _tbSpeed.Caption = "Tốc độ";
        _tbSpeed.DefaultValue = SpeedNormal;
        _tbSpeed.Glyph = "\uE916";
        _tbSpeed.Location = new Point(18, 82);
        _tbSpeed.Maximum = SpeedMax;
        _tbSpeed.Minimum = SpeedMin;
        _tbSpeed.Name = "tbSpeed";
        _tbSpeed.Size = new Size(262, 44);
        _tbSpeed.Suffix = "%";
        _tbSpeed.TabIndex = 3;
        _tbSpeed.Value = SpeedNormal;
        _tbSpeed.WheelStep = 5;
        // 
        // _tbBrightness
        // 
        _tbBrightness.AccessibleName = "Độ sáng";
        _tbBrightness.Caption = "Độ sáng";
        _tbBrightness.DefaultValue = 100;
        _tbBrightness.Glyph = "\uE706";
        _tbBrightness.Location = new Point(18, 132);
        _tbBrightness.Maximum = BrightMax;
        _tbBrightness.Minimum = BrightMin;
        _tbBrightness.Name = "tbBrightness";
        _tbBrightness.Size = new Size(262, 44);
        _tbBrightness.Suffix = "%";
        _tbBrightness.TabIndex = 4;
        _tbBrightness.Value = 100;
        _tbBrightness.WheelStep = 5;
        // 
        // _chkBrightInData
        // 
        _chkBrightInData.Cursor = Cursors.Hand;
        _chkBrightInData.Location = new Point(18, 46);
        _chkBrightInData.Name = "chkBrightInData";
        _chkBrightInData.Size = new Size(190, 22);
        _chkBrightInData.TabIndex = 2;
        _chkBrightInData.Text = "Độ sáng theo dữ liệu thật";
        _chkBrightInData.UseVisualStyleBackColor = false;
        // 
        // _btnOk
        // 
        _btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnOk.BackColor = Color.FromArgb(0, 122, 204);
        _btnOk.Cursor = Cursors.Hand;
        _btnOk.FlatAppearance.BorderSize = 0;
        _btnOk.FlatStyle = FlatStyle.Flat;
        _btnOk.ForeColor = Color.White;
        _btnOk.Location = new Point(200, 190);
        _btnOk.Name = "_btnOk";
        _btnOk.Size = new Size(80, 28);
        _btnOk.TabIndex = 5;
        _btnOk.Text = "OK";
        _btnOk.UseVisualStyleBackColor = false;
        // 
        // _btnCancel
        // 
        _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        _btnCancel.BackColor = Color.FromArgb(225, 225, 230);
        _btnCancel.Cursor = Cursors.Hand;
        _btnCancel.DialogResult = DialogResult.Cancel;
        _btnCancel.FlatAppearance.BorderSize = 0;
        _btnCancel.FlatStyle = FlatStyle.Flat;
        _btnCancel.ForeColor = Color.FromArgb(32, 32, 36);
        _btnCancel.Location = new Point(114, 190);
        _btnCancel.Name = "_btnCancel";
        _btnCancel.Size = new Size(80, 28);
        _btnCancel.TabIndex = 6;
        _btnCancel.Text = "Huỷ";
        _btnCancel.UseVisualStyleBackColor = false;
        // 
        // frmExportSettings
        // 
        AcceptButton = _btnOk;
        AutoScaleMode = AutoScaleMode.None;
        CancelButton = _btnCancel;
        ClientSize = new Size(298, 232);
        Controls.Add(_btnCancel);
        Controls.Add(_btnOk);
        Controls.Add(_chkBrightInData);
        Controls.Add(_tbBrightness);
        Controls.Add(_tbSpeed);
        Controls.Add(_uniformOrder);
        Controls.Add(_useUniformOrder);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "frmExportSettings";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Cấu hình xuất";
        ResumeLayout(false);
    }

    private void UpdateUniformEnabled() => _uniformOrder.Enabled = _useUniformOrder.Checked;

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // Settings are written before the result is set, since Close ends the dialog.
        Save();
        DialogResult = DialogResult.OK;
        Close();
    }
}
