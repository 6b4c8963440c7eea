using SeldaFen.App.Services;

namespace SeldaFen.App.Forms;

/// <summary>
/// Cài đặt chung: hình vẽ LED (tròn/vuông → AppSettings.RoundLeds) và độ trễ khung khi xuất
/// (AppSettings.ExportDelayMs). OK thì lưu, Huỷ thì giữ nguyên. VID/PID USB cố định, chỉ hiển thị.
/// </summary>
public sealed class frmSettings : Form
{
    private RadioButton _rbRound = null!;
    private RadioButton _rbSquare = null!;
    private NumericUpDown _numDelay = null!;
    private Label _lblShape = null!;
    private Label _lblDelay = null!;
    private Label _lblUsb = null!;
    private Button _btnOk = null!;
    private Button _btnCancel = null!;

    public frmSettings()
    {
        InitializeComponent();
        Dpi.ScaleDesigned(this);
        _rbRound.Checked = AppSettings.RoundLeds;
        _rbSquare.Checked = !AppSettings.RoundLeds;
        // NumericUpDown.Value throws outside Minimum..Maximum (1..1000), so a stored 0 shows as 1
        // and a stored 5000 shows as 1000.
        _numDelay.Value = Math.Clamp(AppSettings.ExportDelayMs, (int)_numDelay.Minimum, (int)_numDelay.Maximum);
        _lblUsb.Text = $"VID/PID USB: {AppSettings.UsbVid:X4} / {AppSettings.UsbPid:X4} (cố định)";
        // AppSettings is written only here. Cancel closes through its DialogResult and leaves
        // every setting as it was.
        _btnOk.Click += (_, _) =>
        {
            AppSettings.RoundLeds = _rbRound.Checked;
            AppSettings.ExportDelayMs = (int)_numDelay.Value;
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    private void InitializeComponent()
    {
        _lblShape = new Label { Text = "Hình vẽ LED", Location = new Point(18, 20), Size = new Size(110, 20) };
        _rbRound = new RadioButton { Name = "_rbRound", Text = "Tròn", Location = new Point(140, 18), Size = new Size(70, 22) };
        _rbSquare = new RadioButton { Name = "_rbSquare", Text = "Vuông", Location = new Point(214, 18), Size = new Size(70, 22) };
        _lblDelay = new Label { Text = "Độ trễ khung khi xuất (ms)", Location = new Point(18, 56), Size = new Size(160, 20) };
        _numDelay = new NumericUpDown { Name = "_numDelay", Minimum = 1, Maximum = 1000, Location = new Point(190, 53), Size = new Size(94, 22) };
        _lblUsb = new Label { Location = new Point(18, 92), Size = new Size(266, 20), ForeColor = Color.DimGray };
        _btnOk = new Button { Name = "_btnOk", Text = "OK", Location = new Point(204, 130), Size = new Size(80, 28) };
        _btnCancel = new Button { Name = "_btnCancel", Text = "Huỷ", DialogResult = DialogResult.Cancel, Location = new Point(118, 130), Size = new Size(80, 28) };
        SuspendLayout();
        AcceptButton = _btnOk;
        CancelButton = _btnCancel;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(302, 172);
        Controls.AddRange(new Control[] { _lblShape, _rbRound, _rbSquare, _lblDelay, _numDelay, _lblUsb, _btnOk, _btnCancel });
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "frmSettings";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Cài đặt";
        ResumeLayout(false);
    }
}
