using System;
using System.Windows.Forms;

namespace SeldaFen.App.Services
{
    /// <summary>
    /// Phát lại một <see cref="EffectFrames"/> (một hiệu ứng trên một scene) bằng một
    /// System.Windows.Forms.Timer chạy trên UI thread. Bên hiển thị gọi <see cref="Current"/>
    /// để lấy frame hiện tại rồi vẽ lại. Hoàn toàn độc lập với output.
    /// </summary>
    public sealed class PreviewPlayer
    {
        /// <summary>
        /// This 41 ms is only a starting value; Play replaces it using the clip's Fps.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 41 };
        private EffectFrames frames;
        private int index;
        private event Action frameChanged;

        public PreviewPlayer()
        {
            timer.Tick += OnTick;
        }

        /// <summary>Frame đang hiển thị (null nếu chưa Play hoặc frames rỗng).</summary>
        public EffectFrame Current
        {
            get
            {
                // Reading the field once means the check and the indexing use the same reference.
                EffectFrames f = frames;
                if (f == null || f.Count <= 0) return null;
                // Clamp keeps the index inside the frame count.
                return f.Frames[Math.Clamp(index, 0, f.Count - 1)];
            }
        }

        public bool IsPlaying => timer.Enabled;

        public event Action FrameChanged
        {
            add => frameChanged += value;
            remove => frameChanged -= value;
        }

        public void Play(EffectFrames frames)
        {
            this.frames = frames;
            this.index = 0;
            // An empty clip stops the timer but still raises FrameChanged so the view redraws.
            if (frames.IsEmpty)
            {
                timer.Stop();
                frameChanged?.Invoke();
                return;
            }
            // The interval is 1000 / Fps ms with a floor of 10. For example, 24 fps gives 41 ms,
            // and 200 fps is held at 10 ms. An Fps of 0 or less is treated as 1, giving 1000 ms.
            timer.Interval = Math.Max(10, 1000 / Math.Max(1, frames.Fps));
            timer.Start();
            frameChanged?.Invoke();
        }

        public void Stop()
        {
            // Stopping when already stopped raises no extra event.
            if (frames == null && !timer.Enabled) return;
            timer.Stop();
            frames = null;
            frameChanged?.Invoke();
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (frames == null || frames.Count == 0) return;
            // Wraps to the first frame, so playback loops until Stop.
            index = (index + 1) % frames.Count;
            frameChanged?.Invoke();
        }
    }
}
