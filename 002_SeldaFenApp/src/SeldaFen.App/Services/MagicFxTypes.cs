/*
 * Declares the option types and the contract for procedural effects, where each effect reports its
 * kind and parameter list and draws one frame for a given time value.
 */
namespace SeldaFen.App.Services;

public enum ColorSelKind { Solid, Auto, Multi, Random }
public enum FxControl { Switch, Slider, Dropdown, Radio, Text, Color }

public interface IMagicEffect
{
    MagicFxKind Kind { get; }
    IReadOnlyList<FxParam> Parameters { get; }
    void Render(EffectFrame f, double t, FxValues v);
}

/// <summary>
/// None takes value zero, so each kind's number is one above the matching MagicFxIcon.
/// </summary>
public enum MagicFxKind
{
    None, ColorCycle, GradientSweep, RainbowScroll, Plasma, Stripes, RadialPulse,
    Starfield, WaveBars, Fire, Rain, Snow, Spiral, Text, Swirl, Beams, Blow, Fireworks, Metaballs,
    Scan, Star, Wave, Grid, Fill, Bubbles, Ripple, Confetti, Meteor, Border
}

public enum MusicKind { NhacTre, NhacVang, Remix }
