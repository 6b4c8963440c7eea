using SeldaFen.App.Services;

namespace SeldaFen.App.Controls;

/// <summary>Paleta (a typ) efektového klipu podle jeho typu.</summary>
public static class EffectTypePalette
{
    /// <summary>
    /// Timeline colour of a clip; any type not listed falls back to blue.
    /// </summary>
    public static Color For(EffectType type) => type switch
    {
        EffectType.MagicFx => Color.FromArgb(170, 110, 220), // fialová
        EffectType.Mask    => Color.FromArgb(80, 180, 90),   // zelená
        _                  => Color.FromArgb(0, 122, 204)    // modrá (Media)
    };

    /// <summary>Výchozí typ klipu při přidání souboru (vždy Media — lze změnit).</summary>
    public static EffectType FromPath(string path) => EffectType.Media;
}

/// <summary>Jeden klip v časové ose efektu — clip (časové okno) obsahuje soubor a
/// vlastní zpracování: svítivost, průhlednost a rychlost.</summary>
public sealed class EffectClip
{
    public string Name = "";
    public string SourcePath = "";       // soubor
    public EffectType Type = EffectType.Media;
    public double Start;                 // v sekundách dílu
    public double Length;
    public bool Enabled = true;
    public bool Loop = true;             // opakovat video/gif dokud trvá clip
    public int Brightness = 100;         // % svítivosti obrazu
    public int Alpha = 100;              // % neprůhlednosti obrazu
    public int Speed = 100;              // % rychlosti přehrávání
    public int VideoStartFrame;          // přesné frame offsetování pro video klipy
    public Dictionary<string, ColorPalette> Palettes = new();  // palety podle klíče (role efektu)
    /// <summary>
    /// Creates and stores an empty palette on first request, so changes to the returned palette
    /// stay in the clip.
    /// </summary>
    public ColorPalette PaletteFor(string key)
    {
        if (!Palettes.TryGetValue(key, out var p))
            Palettes[key] = p = new ColorPalette();
        return p;
    }
    public EffectBlend Blend = EffectBlend.Normal;   // míchací režim
    public EffectDirection Direction = EffectDirection.Forward; // směr přehrávání klipu (Reverse / PingPong)
    public ColorSel? TintSel;
    public bool KeepAspect;              // zachovat poměr stran media při přenosu do obdélníků
    public int TileX = 1, TileY = 1;     // počet dlaždic ve směru X/Y
    public bool MirrorX, MirrorY;        // zrcadlit media vodorovně / svisle
    public bool FlipX, FlipY;            // převrátit media vodorovně / svisle (otočit)
    public MagicFxKind FxKind;           // druh magického efektu
    public Dictionary<string, string> FxParams = new();

    /// <summary>
    /// In seconds of the part like Start: a clip at Start 3 with Length 2 ends at 5.
    /// </summary>
    public double End => Start + Length;

    /// <summary>
    /// Copies every field by hand, so a new field must be added here or clones get its default.
    /// FxParams and Palettes get new containers, so editing the copy leaves the source intact.
    /// </summary>
    public EffectClip Clone()
    {
        var c = new EffectClip
        {
            Name = Name,
            SourcePath = SourcePath,
            Type = Type,
            Start = Start,
            Length = Length,
            Enabled = Enabled,
            Loop = Loop,
            Brightness = Brightness,
            Alpha = Alpha,
            Speed = Speed,
            VideoStartFrame = VideoStartFrame,
            Blend = Blend,
            Direction = Direction,
            TintSel = TintSel,
            KeepAspect = KeepAspect,
            TileX = TileX,
            TileY = TileY,
            MirrorX = MirrorX,
            MirrorY = MirrorY,
            FlipX = FlipX,
            FlipY = FlipY,
            FxKind = FxKind,
            FxParams = new Dictionary<string, string>(FxParams),
        };
        // The clone's dictionary starts empty; each palette is cloned into it rather than shared.
        foreach (var kv in Palettes)
            c.Palettes[kv.Key] = kv.Value.Clone();
        return c;
    }
}
