namespace SeldaFen.App.Controls;

/// <summary>Volba barvy: režim, barva, řada palety a interval.</summary>
public readonly record struct ColorChoice(EffectColorMode Mode, Color Color, int Row, int Interval);
