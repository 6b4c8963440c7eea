using SeldaFen.App.Services;

namespace SeldaFen.App.Panels
{
    /// <summary>Panel "Effect" (PanelIcon.Effect), cùng dạng frmMask; luôn ẩn khi khởi động.</summary>
    public sealed class frmEffect : ToolWindow
    {
        public frmEffect()
        {
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(45, 45, 48);
            ClientSize = new Size(280, 360);
            Name = "frmEffect";
            Text = "Effect";
            // This runs after ClientSize is set so the designed 280×360 gets scaled. AutoScaleMode
            // is None so WinForms does not scale it a second time.
            Dpi.ScaleDesigned(this);
        }
    }
}
