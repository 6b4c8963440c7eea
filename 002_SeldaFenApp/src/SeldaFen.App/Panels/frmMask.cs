/*
 * A Mask tool window with no content of its own. The designer step sets only its dark background,
 * size, name and title, and the constructor then runs Dpi.ScaleDesigned on that layout.
 */
using SeldaFen.App.Services;

namespace SeldaFen.App.Panels
{
    public sealed class frmMask : ToolWindow
    {
        private System.ComponentModel.IContainer components;

        public frmMask()
        {
            InitializeComponent();

            Dpi.ScaleDesigned(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(45, 45, 48);
            ClientSize = new Size(280, 360);
            Name = "frmMask";
            Text = "Mask";
            ResumeLayout(false);
        }
    }
}
