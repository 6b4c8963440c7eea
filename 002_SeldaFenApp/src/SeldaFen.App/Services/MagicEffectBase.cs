using System.Collections.Generic;

namespace SeldaFen.App.Services;

// Static builder for FxParam specs
public abstract class MagicEffectBase : IMagicEffect {
	public abstract MagicFxKind Kind { get; }
	public abstract IReadOnlyList<FxParam> Parameters { get; }
	public abstract void Render(EffectFrame f, double t, FxValues v);

	/// <summary>Slider float param (suffix hiển thị nếu có, ví dụ "%").</summary>
	protected static FxParam SliderParam(string k, string l, double mn, double mx, double d, string suf = "") => new(k, l, FxControl.Slider, mn, mx, d, null, "", suf);
	protected static FxParam SwitchParam(string k, string l, bool d) => new(k, l, FxControl.Switch, 0, 1, d ? 1 : 0, null, "", "");
	/// <summary>
	/// Max is the last option index and Default is an option index. An empty options array gives
	/// Max -1.
	/// </summary>
	protected static FxParam DropdownParam(string k, string l, string[] o, int d) => new(k, l, FxControl.Dropdown, 0, o.Length - 1, d, o, "", "");
	protected static FxParam RadioParam(string k, string l, string[] o, int d) => new(k, l, FxControl.Radio, 0, o.Length - 1, d, o, "", "");
	protected static FxParam TextParam(string k, string l, string d) => new(k, l, FxControl.Text, 0, 0, 0, null, d, "");
	/// <summary>
	/// The default label is stored in TextDefault and read back through Text / ColorSel.Parse.
	/// </summary>
	protected static FxParam Col(string k, string l, string defLabel) => new(k, l, FxControl.Color, 0, 0, 0, null, defLabel, "");
	// Tên ngắn mà EffectLibrary.cs / ColorFxs.cs gọi.
	protected static FxParam Sld(string k, string l, double mn, double mx, double d, string suf = "") => SliderParam(k, l, mn, mx, d, suf);
	protected static FxParam Sw(string k, string l, bool d) => SwitchParam(k, l, d);
	protected static FxParam Dd(string k, string l, string[] o, int d) => DropdownParam(k, l, o, d);
}

public static class MagicFxRegistry {
    /// <summary>
    /// Keyed by Kind: two effects with the same Kind make ToDictionary throw during type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<MagicFxKind, IMagicEffect> Map = System.Linq.Enumerable.ToDictionary(
            new IMagicEffect[] {
				new MagicEffects.ColorCycleEffect(), new MagicEffects.GradientSweepEffect(), new MagicEffects.RainbowScrollEffect(), new MagicEffects.PlasmaEffect(),
				new MagicEffects.StripesEffect(), new MagicEffects.RadialPulseEffect(), new MagicEffects.StarfieldEffect(), new MagicEffects.WaveBarsEffect(),
				new MagicEffects.FireEffect(), new MagicEffects.RainEffect(), new MagicEffects.SnowEffect(), new MagicEffects.SpiralEffect(),
				new MagicEffects.TextEffect(), new Effects.SwirlEffect(), new Effects.BeamsEffect(), new Effects.BlowEffect(),
				new Effects.FireworksEffect(), new Effects.MetaballsEffect(), new Effects.ScanEffect(), new Effects.StarEffect(),
				new WaveFx(), new GridFx(), new FillFx(), new BubblesFx(),
				new Effects.RippleEffect(), new Effects.ConfettiEffect(), new Effects.MeteorEffect(), new Effects.BorderEffect()
				}, e => e.Kind);
				
	/// <summary>Effect hiện thực. Kind chưa có trả về Fill để không văng.</summary>
    public static IMagicEffect Get(MagicFxKind kind) => Map.TryGetValue(kind, out var e) ? e : Map[MagicFxKind.Fill];

    /// <summary>Tham số điều khiển của 1 effect (panel đọc danh sách này).</summary>
    public static IReadOnlyList<FxParam> Parameters(MagicFxKind kind) => Get(kind).Parameters;

    /// <summary>
    /// Dựng khung hình nền 1 frame cho effect theo tham số đã lưu.
    /// values: tên tham số → chuỗi giá trị (slider = số, switch/dropdown = số, text = chuỗi).
    /// palettes: tên palette → palette user. layerW/H: kích thước layer, khung dựng bằng 1/10 kích thước đó;
    /// tỉ lệ ngang-dọc được giữ khi khung bị chặn ở 512.
    /// </summary>
    public static EffectFrame Render(MagicFxKind kind, IReadOnlyDictionary<string, string> values,
        System.Func<string, ColorPalette?> palettes, double t, double layerW, double layerH) {
        var effect = Get(kind);
        // Example: 1920×1080 gives 192×108 at scale 1. 8000×2000 gives 800×200, scaled by 0.64 to
        // 512×128. The lower bound of 8 can change the ratio: 30×200 gives 3×20, then 8×20.
        double areaW = System.Math.Max(1d, System.Math.Abs(layerW) * 0.1);
        double areaH = System.Math.Max(1d, System.Math.Abs(layerH) * 0.1);
        double areaScale = System.Math.Min(1d, 512d / System.Math.Max(areaW, areaH));
        int w = System.Math.Clamp((int)System.Math.Round(areaW * areaScale), 8, 512);
        int h = System.Math.Clamp((int)System.Math.Round(areaH * areaScale), 8, 512);
        var frame = new EffectFrame { Width = w, Height = h, Bgra = new byte[w * h * 4] };
        // LayerHeight receives the frame height in pixels, not layerH.
        effect.Render(frame, t, new FxValues(values, effect.Parameters, palettes) { Aspect = h > 0 ? (double)w / h : 1, LayerHeight = h });
        return frame;
    }
}
