using System;

namespace SeldaFen.App.Services;

/// <summary>A typed selector for one colour slot. <see cref="ToString"/>
/// and <see cref="Parse"/> round-trip the short tag format
/// <c>C{index:D2}</c> / <c>A{row}</c> / <c>R</c> / <c>M{row}</c>.</summary>
public readonly struct ColorSel : IEquatable<ColorSel>
{
    public ColorSelKind Kind { get; }
    public int Row { get; }
    public int Col { get; }

    public ColorSel(ColorSelKind kind, int row, int col = 0)
    {
        Kind = kind;
        Row = Math.Clamp(row, 0, ColorPalette.Rows - 1);
        Col = Math.Clamp(col, 0, ColorPalette.Cols - 1);
    }

    public override string ToString() => Kind switch
    {
        ColorSelKind.Solid  => $"C{Row * ColorPalette.Cols + Col:D2}",
        ColorSelKind.Auto   => $"A{Row}",
        ColorSelKind.Random => "R",
        _                   => $"M{Row}",
    };

    public static ColorSel Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Default;
        var tag = char.ToUpperInvariant(s![0]);
        if (tag == 'R') return new ColorSel(ColorSelKind.Random, 0, 0);
        if (s.Length < 2) return Default;

        if (tag == 'C' && int.TryParse(s.AsSpan(1), out var idx) && idx >= 0)
            return new ColorSel(ColorSelKind.Solid, idx / ColorPalette.Cols, idx % ColorPalette.Cols);

        var row = s[1] - '0';
        if (tag == 'A') return new ColorSel(ColorSelKind.Auto, row, 0);
        if (tag == 'M') return new ColorSel(ColorSelKind.Multi, row, 0);
        return Default;
    }

    /// <summary>Fallback when a stored tag can't be decoded — points at the
    /// first slot, <c>C00</c>.</summary>
    public static readonly ColorSel Default = new(ColorSelKind.Solid, 0, 0);

    // --- equality / hashing -------------------------------------------------
    // Random carries no row/col payload, so it compares through Kind alone;
    // the column only matters for solid slots.

    public bool Equals(ColorSel o) =>
        Kind == o.Kind &&
        (Kind == ColorSelKind.Random || Row == o.Row && (Kind != ColorSelKind.Solid || Col == o.Col));

    public override bool Equals(object? o) => o is ColorSel c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(
        Kind,
        Kind == ColorSelKind.Random ? 0 : Row,
        Kind == ColorSelKind.Solid ? Col : 0);
}
