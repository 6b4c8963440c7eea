/*
 * Declares effect parameters and reads their values. FxParam describes one parameter and its
 * defaults, and FxValues looks up the raw string for a key, falling back to that parameter's
 * default when the value is missing or does not parse, or to 0 or "" when the key is unknown.
 * Palettes come from an optional provider or from a per-instance set created on demand. FxCanvas
 * writes single pixels, discs and rings into an EffectFrame's BGRA buffer and supplies hash,
 * value-noise and interpolation helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldaFen.App.Services
{
	/// <summary>
	/// Default serves Num and Flag; TextDefault serves Text.
	/// </summary>
	public sealed record FxParam(string Key, string Label, FxControl Control,
			double Min = 0, double Max = 100,
			double Default = 0,
			string[]? Options = null,
			string TextDefault = "",
			string Suffix = "");
    public sealed class FxValues
    {
        
        private readonly IReadOnlyDictionary<string, string> _values;

        private readonly Dictionary<string, FxParam> _defs;
        
        private readonly Dictionary<string, ColorPalette> _palettes = new();

        private readonly Func<string, ColorPalette>? _paletteProvider;

        public double Aspect
        {
            get => _aspect;
            init => _aspect = value;
        }

        public double LayerHeight
        {
            get => _layerHeight;
            init => _layerHeight = value;
        }

        /// <summary>
        /// When not set by an initializer, Aspect is 1 and LayerHeight is 256.
        /// </summary>
        readonly double _aspect = 1, _layerHeight = 256;

        /// <param name="palettes">Supplies the palette for a key; when null,
        /// each key gets a palette of its own.</param>
        public FxValues(
			IReadOnlyDictionary<string, string> values,
			IReadOnlyList<FxParam> defs,
            Func<string, ColorPalette>? palettes = null)
		{
			_values = values;
			
			// ToDictionary throws if two definitions share a key.
			_defs = defs.ToDictionary(d => d.Key);
			
			_paletteProvider = palettes;
		}

        public ColorPalette GetPalette(string key)
        {
            if (_paletteProvider != null) return _paletteProvider(key);
            // The first request for a key creates its palette, and later requests return that same
            // instance.
            if (!_palettes.TryGetValue(key, out var p)) _palettes[key] = p = new ColorPalette();
            return p;
        }

		public ColorPalette Palette => GetPalette("color");

		public double Num(string key)
		{
			// Parsing uses the invariant culture, so "1.5" reads as 1.5; text that fails to parse
			// falls back to the declared default.
			if (_values.TryGetValue(key, out var s) && double.TryParse(s,
				System.Globalization.NumberStyles.Any,
				System.Globalization.CultureInfo.InvariantCulture,
				out var v)) return v;
			return _defs.TryGetValue(key, out var d) ? d.Default : 0;
		}
		
		/// <summary>
		/// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
		/// </summary>
		public int Int(string key) => (int)Math.Round(Num(key));
		
		public int Index(string key) => Int(key);

		public bool Flag(string key)
		{
			// A stored value counts as true only if it is "1" or "true" in any letter case; "yes"
			// reads as false.
			if (_values.TryGetValue(key, out var s))
				return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
			return _defs.TryGetValue(key, out var d) && d.Default != 0;
		}

		public string Text(string key)
		{
			// A stored value wins even when it is empty.
			if (_values.TryGetValue(key, out var s)) return s;
			return _defs.TryGetValue(key, out var d) ? d.TextDefault : "";
		}
		
		public ColorSel GetColorSel(string key) => ColorSel.Parse(Text(key));
		public ColorSel Sel(string key) => GetColorSel(key);
		public ColorPalette Pal(string key) => GetPalette(key);
    }

    public static class FxCanvas
    {
        public static void Set(EffectFrame f, int x, int y, float r, float g, float b)
        {
            // Casting to uint turns negative coordinates into large values, so one comparison per
            // axis rejects both sides; pixels outside the frame are ignored.
            if ((uint)x >= (uint)f.Width || (uint)y >= (uint)f.Height) return;
            var i = (y * f.Width + x) * 4;
            // Channels are written in B,G,R order to match the frame layout, with alpha always
            // opaque.
            f.Bgra[i] = ToByte(b); f.Bgra[i + 1] = ToByte(g); f.Bgra[i + 2] = ToByte(r); f.Bgra[i + 3] = 255;
        }
        /// <summary>
        /// Values scale to 0..255 with rounding, so 0.5 gives 128, and values outside 0..1 are
        /// clamped.
        /// </summary>
        static byte ToByte(float a) => (byte)Math.Clamp((int)(a * 255 + .5f), 0, 255);

        public static void Set(EffectFrame f, int x, int y,
            System.Drawing.Color c) => Set(f, x, y, c.R / 255f, c.G / 255f, c.B / 255f);

        // scale multiplies each channel, e.g. to darken the color.
        public static void Set(EffectFrame f, int x, int y,
            System.Drawing.Color c, float scale) => Set(f, x, y, c.R / 255f * scale, c.G / 255f * scale, c.B / 255f * scale);

        public static void Disc(EffectFrame f, float cx, float cy, float rad, float r, float g, float b)
        {
            // The loop covers the bounding square of the disc and keeps pixels whose integer
            // coordinates lie within rad of the center.
            for (var y = (int)MathF.Floor(cy - rad); y <= (int)MathF.Ceiling(cy + rad); y++)
            {
                for (var x = (int)MathF.Floor(cx - rad); x <= (int)MathF.Ceiling(cx + rad); x++)
                {
                    var dx = x - cx;
                    var dy = y - cy;
                    if (dx * dx + dy * dy <= rad * rad) Set(f, x, y, r, g, b);
                }
            }
        }

        public static void Disc(EffectFrame f, float cx, float cy, float rad,
            System.Drawing.Color c) => Disc(f, cx, cy, rad, c.R / 255f, c.G / 255f, c.B / 255f);

        public static void Ring(EffectFrame f, float cx, float cy, float rad, float r, float g, float b)
        {
            // The ring is plotted as separate points, at least 12 and about six per pixel of
            // radius (rad 10 gives 60).
            var n = Math.Max(12, (int)(rad * 6));
            for (var i = 0; i < n; i++)
            {
                var a = i / (float)n * MathF.PI * 2;
                Set(f, (int)MathF.Round(cx + MathF.Cos(a) * rad), (int)MathF.Round(cy + MathF.Sin(a) * rad), r, g, b);
            }
        }

        public static void Ring(EffectFrame f, float cx, float cy, float rad,
            System.Drawing.Color c) => Ring(f, cx, cy, rad, c.R / 255f, c.G / 255f, c.B / 255f);

        public static (float r, float g, float b) Hsv(float h, float s, float v)
        {
            var c = ColorPalette.Hsv(h, s, v);
            return (c.R / 255f, c.G / 255f, c.B / 255f);
        }
        
        /// <summary>
        /// Frac returns the distance above the floor, so -0.25 gives 0.75.
        /// </summary>
        public static float Frac(double x) => (float)(x - Math.Floor(x));

        public static float Hash(float n)
        {
            // Only the fractional part is kept, so the result lies in [0, 1).
            n = MathF.Sin(n) * 43758.5453f;
            return n - MathF.Floor(n);
        }

        public static float Hash(int i) => Hash(i * 12.9898f + 7.233f);

        public static float Noise2(float x, float y)
        {
            var ix = (int)MathF.Floor(x);
            var iy = (int)MathF.Floor(y);
            var fx = x - ix;
            var fy = y - iy;
            // Smoothstep weights ease the blend between the four corner hashes, so the noise is
            // continuous across cell edges; at integer points it equals that corner's hash.
            var u = fx * fx * (3 - 2 * fx);
            var v = fy * fy * (3 - 2 * fy);
            var a = Hash(ix * 127.1f + iy * 311.7f);
            var b = Hash((ix + 1) * 127.1f + iy * 311.7f);
            var c = Hash(ix * 127.1f + (iy + 1) * 311.7f);
            var d = Hash((ix + 1) * 127.1f + (iy + 1) * 311.7f);
            return Lerp(Lerp(a, b, u), Lerp(c, d, u), v);
        }

        /// <summary>
        /// A t of 0 returns a and a t of 1 returns b; other values of t are not clamped.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
