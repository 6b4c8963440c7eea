using System.Collections.Generic;
using SeldaFen.App.Controls;

namespace SeldaFen.App.Services
{
    public sealed class Scene
    {
        public string Name = "";
        public string MapName = "";
        /// <summary>
        /// A null or empty path means the scene has no MAP, and MapConsistencyChecker skips it.
        /// </summary>
        public string MapPath;
        public int Repeat = 1;
        public int Volume = 5;
        /// <summary>Toggle hiển thị ảnh của map layer.</summary>
        public bool ShowMapImage = true;
        /// <summary>Alpha (độ trong suốt) của ảnh map layer. -1 = mặc định.</summary>
        public int MapImageAlpha = -1;
        // Âm thanh gắn với scene.
        public bool Music;
        public MusicKind MusicKind;
        /// <summary>
        /// Each scene gets its own default layer list.
        /// </summary>
        public List<EffectLayer> Layers = EffectLayer.CreateDefaults();
        public int SelectedLayer = -1;
    }
}
