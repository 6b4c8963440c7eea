/*
 * Presents a fixed catalogue of magic effects in a tool window and forwards the chosen entry to
 * the editor session. The constructor builds the designed layout and scales it. It then replaces
 * the designed label with a MagicEffectList filled from the static Items array. Nothing reaches
 * the session until Bind has run. From then on, media activations call RequestEffect, and every
 * other activation calls RequestMagicEffect with the entry's kind and name.
 */
using SeldaFen.App.Controls;
using SeldaFen.App.Services;

namespace SeldaFen.App.Panels
{
    public sealed class frmMagicFX : ToolWindow
    {
        private System.ComponentModel.IContainer components;
        private Label info;

        /// <summary>
        /// Created by the field initialiser before the constructor body runs, so it already exists
        /// when the constructor adds it and when Bind subscribes to it. Dock Fill makes it cover
        /// the whole client area.
        /// </summary>
        private readonly MagicEffectList list = new()
        {
            Dock = DockStyle.Fill
        };

        public frmMagicFX()
        {
            InitializeComponent();

            Dpi.ScaleDesigned(this);

            // Clearing removes the designer's info label, leaving the list as the only child. The
            // label object stays referenced by the info field but is no longer shown.
            Controls.Clear();
            Controls.Add(list);
            // Every instance is given the same static array, so each window lists the same
            // entries.
            list.SetItems(Items);
        }

        public override void Bind(EditorSession session)
        {
            base.Bind(session);
            // The handler captures the session passed to this call, so activations are routed to
            // that session.
            list.Activated += a =>
            {
                // Media activations take the RequestEffect path and return early, so they never
                // reach RequestMagicEffect.
                if (a.Media)
                {
                    session.RequestEffect("");

                    return;
                }
                session.RequestMagicEffect(a.Kind, a.Name);
            };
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
            info = new Label();
            SuspendLayout();
            info.Dock = DockStyle.Fill;
            info.ForeColor = Color.Gainsboro;
            info.Location = new Point(0, 0);
            info.Name = "info";
            info.Padding = new Padding(10);
            info.Size = new Size(280, 360);
            info.TabIndex = 0;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(45, 45, 48);
            ClientSize = new Size(280, 360);
            Controls.Add(info);
            Name = "frmMagicFX";
            Text = "Magic FX";
            ResumeLayout(false);
        }

        /// <summary>
        /// The first two entries use MagicFxKind.None and pass true as the last argument. Every
        /// later entry passes false and pairs an icon and a kind of matching name. Display names
        /// are kept as written, some of them in Vietnamese.
        /// </summary>
        private static readonly MagicEffect[] Items =
        [
            new MagicEffect("Video", MagicFxIcon.Video, Color.FromArgb(0, 122, 204), MagicFxKind.None, true),
            new MagicEffect("File", MagicFxIcon.File, Color.FromArgb(170, 200, 150), MagicFxKind.None, true),

            new MagicEffect("Viền chạy", MagicFxIcon.Border, Color.FromArgb(120, 200, 230), MagicFxKind.Border, false),
            new MagicEffect("Fill", MagicFxIcon.Fill, Color.FromArgb(90, 150, 230), MagicFxKind.Fill, false),
            new MagicEffect("Text", MagicFxIcon.Text, Color.FromArgb(190, 190, 196), MagicFxKind.Text, false),
            new MagicEffect("Gradient Sweep", MagicFxIcon.GradientSweep, Color.FromArgb(120, 200, 140), MagicFxKind.GradientSweep, false),
            new MagicEffect("Rainbow Scroll", MagicFxIcon.RainbowScroll, Color.FromArgb(200, 200, 200), MagicFxKind.RainbowScroll, false),
            new MagicEffect("Plasma", MagicFxIcon.Plasma, Color.FromArgb(90, 210, 200), MagicFxKind.Plasma, false),
            new MagicEffect("Stripes", MagicFxIcon.Stripes, Color.FromArgb(90, 150, 230), MagicFxKind.Stripes, false),
            new MagicEffect("Radial Pulse", MagicFxIcon.RadialPulse, Color.FromArgb(235, 150, 70), MagicFxKind.RadialPulse, false),
            new MagicEffect("Wave Bars", MagicFxIcon.WaveBars, Color.FromArgb(80, 200, 180), MagicFxKind.WaveBars, false),
            new MagicEffect("Fire", MagicFxIcon.Fire, Color.FromArgb(235, 120, 60), MagicFxKind.Fire, false),
            new MagicEffect("Spiral", MagicFxIcon.Spiral, Color.FromArgb(120, 150, 235), MagicFxKind.Spiral, false),
            new MagicEffect("Swirl", MagicFxIcon.Swirl, Color.FromArgb(170, 120, 220), MagicFxKind.Swirl, false),
            new MagicEffect("Beams", MagicFxIcon.Beams, Color.FromArgb(235, 210, 110), MagicFxKind.Beams, false),
            new MagicEffect("Blow", MagicFxIcon.Blow, Color.FromArgb(235, 160, 80), MagicFxKind.Blow, false),
            new MagicEffect("Fireworks", MagicFxIcon.Fireworks, Color.FromArgb(235, 120, 170), MagicFxKind.Fireworks, false),
            new MagicEffect("Metaballs", MagicFxIcon.Metaballs, Color.FromArgb(110, 210, 140), MagicFxKind.Metaballs, false),
            new MagicEffect("Scan", MagicFxIcon.Scan, Color.FromArgb(90, 160, 230), MagicFxKind.Scan, false),
            new MagicEffect("Star", MagicFxIcon.Star, Color.FromArgb(240, 210, 90), MagicFxKind.Star, false),
            new MagicEffect("Wave", MagicFxIcon.Wave, Color.FromArgb(90, 200, 210), MagicFxKind.Wave, false),
            new MagicEffect("Grid", MagicFxIcon.Grid, Color.FromArgb(170, 170, 176), MagicFxKind.Grid, false),
            new MagicEffect("Bong bóng", MagicFxIcon.Bubbles, Color.FromArgb(120, 200, 230), MagicFxKind.Bubbles, false),
            new MagicEffect("Hoa giấy", MagicFxIcon.Confetti, Color.FromArgb(235, 140, 180), MagicFxKind.Confetti, false),
            new MagicEffect("Sao băng", MagicFxIcon.Meteor, Color.FromArgb(235, 215, 120), MagicFxKind.Meteor, false)
        ];
    }
}
