namespace SeldaFen.App.Controls;

/// <summary>Jeden layer efektu. Má vlastní plochu zobrazení (x,y,w,h),
/// vlastní seznam klipů (time-lane) a průhlednost (vrstvení/mix přes alpha). Rámečky layerů
/// mohou volně přesahovat a překrývat se.</summary>
public sealed class EffectLayer
{
    public string Name = "";
    public System.Drawing.RectangleF Bounds = new(-150, -90, 300, 180);  // obdélník plochy zobrazení (dp)
    public int Alpha = 100;                                              // % průhlednosti layeru (mix přes alpha)
    public bool BlackKeyEnabled = true;   // přepínač černé klavesy
    public int BlackKeyThreshold = 16;    // práh černé klavesy
    public int BlackKeySoftness = 16;     // měkkost hrany černé klavesy
    public readonly List<EffectClip> Clips = new();
    public float Rotation;   // úhel vlastní rotace layeru (stupně)
    public bool[]? LedMask;  // null = celý layer (všechny LEDky)

    /// <summary>
    /// Indexes outside the mask count as selected; the unsigned cast also sends negative indexes
    /// there.
    /// </summary>
    public bool LedSelected(int i) => LedMask == null || (uint)i >= (uint)LedMask.Length || LedMask[i];
    /// <summary>
    /// With a mask of length 10 holding 3 true and ledCount 12, this returns 5, because LEDs 10 and
    /// 11 lie outside the mask.
    /// </summary>
    public int SelectedLedCount(int ledCount)
    {
        if (LedMask == null)
            return Math.Max(0, ledCount);
        int n = 0;
        for (int i = 0; i < ledCount; i++)
            if (LedSelected(i))
                n++;
        return n;
    }
    /// <summary>
    /// True only for a null mask; an array with every entry true still reports false.
    /// </summary>
    public bool AllLedsSelected => LedMask == null;

    public static List<EffectLayer> CreateDefaults()
    {
        var list = new List<EffectLayer>();
        // Six layers stepped by 18 dp; the last sits at (-60, 0, 300, 180).
        for (int i = 0; i < 6; i++)
            list.Add(new EffectLayer
            {
                Name = $"Layer {i + 1}",
                // rámečky posunuté o 18 dp, mírně se překrývající
                Bounds = new System.Drawing.RectangleF(-150 + i * 18, -90 + i * 18, 300, 180),
            });
        return list;
    }

    public static List<EffectLayer> CreateSingle() =>
        new() { new EffectLayer { Name = "Layer 1" } };
}
