/*
 * Declares option enums for an effect: its type, blend, color mode, playback direction and icon.
 */
namespace SeldaFen.App.Controls;

public enum EffectType { Media, MagicFx, Mask }
public enum EffectBlend { Normal, Add }
public enum EffectColorMode { Solid, Auto, Multi }
public enum EffectDirection { Forward, Reverse }
/// <summary>
/// Same names and order as MagicFxKind without None, plus Video and File, so numeric casts between
/// them are off by one.
/// </summary>
public enum MagicFxIcon
{
    ColorCycle, GradientSweep, RainbowScroll, Plasma, Stripes, RadialPulse,
    Starfield, WaveBars, Fire, Rain, Snow, Spiral, Text, Swirl, Beams, Blow, Fireworks, Metaballs,
    Scan, Star, Wave, Grid, Fill, Bubbles, Ripple, Confetti, Meteor, Border,
    Video, File
}
