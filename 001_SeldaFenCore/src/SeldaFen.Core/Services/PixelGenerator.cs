using System.Numerics;

namespace SeldaFen.Core.Services;

/// <summary>
/// Pure geometry for "Generate Pixels". Each generator returns the ordered list
/// of element positions; ordered geometry is what makes a continuous stream.
/// All positions are pixel/world units.
/// </summary>
public static class PixelGenerator
{
    /// <summary>Pixels along a line from start to end (endpoints inclusive).</summary>
    public static List<Vector2> Line(Vector2 start, Vector2 end, float spacing)
    {
        var result = new List<Vector2>();
        // Clamping keeps spacing positive, so length / spacing never divides by zero or turns
        // negative.
        spacing = MathF.Max(spacing, 0.001f);
        float length = Vector2.Distance(start, end);
        // A zero-length line gives one pixel rather than two pixels in the same spot.
        if (length <= float.Epsilon) { result.Add(start); return result; }

        // The step count is rounded, so real spacing stretches to fit. Length 100 at spacing 35
        // gives 3 steps: 4 pixels about 33.3 apart.
        int steps = Math.Max(1, (int)MathF.Round(length / spacing));
        for (int i = 0; i <= steps; i++)
            result.Add(Vector2.Lerp(start, end, i / (float)steps));
        return result;
    }

    /// <summary>Pixels around a rectangle's perimeter, each edge including its
    /// start corner, traversed clockwise starting from corner1's top edge.</summary>
    public static List<Vector2> RectanglePerimeter(Vector2 corner1, Vector2 corner2, float spacing)
    {
        // Corner names assume corner1 is up-left of corner2. A drag mirrored on one axis still
        // closes the loop, but runs the other way round.
        var tl = corner1;
        var tr = new Vector2(corner2.X, corner1.Y);
        var br = corner2;
        var bl = new Vector2(corner1.X, corner2.Y);

        var result = new List<Vector2>();
        // includeEnd is false on every edge, so each corner appears once, as the next edge's
        // start. Each edge rounds on its own: 100×70 at spacing 35 gives 3+2+3+2 = 10 pixels. A
        // zero-size rectangle yields 4 stacked pixels.
        AppendEdge(result, tl, tr, spacing, includeEnd: false);
        AppendEdge(result, tr, br, spacing, includeEnd: false);
        AppendEdge(result, br, bl, spacing, includeEnd: false);
        AppendEdge(result, bl, tl, spacing, includeEnd: false);
        return result;
    }

    /// <summary>Pixels on a grid filling a rectangle, snaking row by row so the
    /// wired sequence is continuous. <paramref name="origin"/> is one corner.</summary>
    public static List<Vector2> RectangleGrid(Vector2 origin, float width, float height, float spacing)
    {
        var result = new List<Vector2>();
        spacing = MathF.Max(spacing, 0.001f);
        // The +1 counts both ends: width 100 at spacing 35 gives 4 columns, the last at 105. A
        // negative width clamps to 1 column.
        int cols = Math.Max(1, (int)MathF.Round(width / spacing) + 1);
        int rows = Math.Max(1, (int)MathF.Round(height / spacing) + 1);

        for (int r = 0; r < rows; r++)
        {
            float y = origin.Y + r * spacing;
            for (int c = 0; c < cols; c++)
            {
                int col = r % 2 == 0 ? c : cols - 1 - c; // serpentine
                result.Add(new Vector2(origin.X + col * spacing, y));
            }
        }
        return result;
    }

    /// <summary>Pixels around a circle, starting on the +X side.</summary>
    public static List<Vector2> Circle(Vector2 center, float radius, float spacing)
    {
        var result = new List<Vector2>();
        radius = MathF.Max(radius, 0.001f);
        spacing = MathF.Max(spacing, 0.001f);

        float circumference = MathF.PI * 2f * radius;
        // A minimum of 3 keeps tiny circles from collapsing. Radius 50 at spacing 35: 314.2 / 35 ≈
        // 8.98, rounded to 9 pixels.
        int count = Math.Max(3, (int)MathF.Round(circumference / spacing));

        for (int i = 0; i < count; i++)
        {
            // i / count never reaches 1, so the start point is not repeated at the end.
            float angle = (i / (float)count) * 2f * MathF.PI;
            result.Add(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius);
        }
        return result;
    }

    // -- Complex patterns -----------------------------------------------------

    /// <summary>
    /// A "radial burst": <paramref name="rays"/> straight lines of pixels that all
    /// radiate out from <paramref name="center"/>, each starting
    /// <paramref name="innerRadius"/> from the centre and ending at
    /// <paramref name="outerRadius"/>. Rays are spaced evenly around the centre,
    /// first ray straight up (90°), and each is its own continuous strand of pixels
    /// — handy for hanging bulbs from a single hub. The grouped form keeps each
    /// strand intact (the flat <see cref="Line"/> would chain them into one path).
    /// </summary>
    public static List<List<Vector2>> RadialBurst(Vector2 center, float innerRadius,
                                                  float outerRadius, int rays, float spacing)
    {
        // Rays are raised to at least 3, innerRadius stays positive, and outerRadius is never
        // below innerRadius.
        rays = Math.Max(3, rays);
        innerRadius = MathF.Max(innerRadius, 0.001f);
        if (outerRadius < innerRadius) outerRadius = innerRadius;

        var groups = new List<List<Vector2>>(rays);
        for (int i = 0; i < rays; i++)
        {
            // Starts at π/2 and subtracts. With 4 rays the angles are 90°, 0°, −90° and −180°.
            float angle = MathF.PI / 2f - i / (float)rays * 2f * MathF.PI;
            var dir = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            // Each ray goes through Line, so both ends get a pixel and spacing stretches
            // separately per ray.
            groups.Add(Line(center + dir * innerRadius, center + dir * outerRadius, spacing));
        }
        return groups;
    }

    /// <summary>Helper: how many pixels a <see cref="RadialBurst"/> lays per ray
    /// for the given radii & spacing (useful for showing the port net count).</summary>
    public static int RadialBulbsPerRay(float innerRadius, float outerRadius, float spacing)
    {
        innerRadius = MathF.Max(innerRadius, 0.001f);
        if (outerRadius < innerRadius) outerRadius = innerRadius;
        spacing = MathF.Max(spacing, 0.001f);
        if (outerRadius - innerRadius <= float.Epsilon) return 1;   // zero-length ray: Line lays a single pixel
        // Must match Line's count. Inner 10, outer 80, spacing 35 gives 2 steps, so 3 pixels.
        return Math.Max(1, (int)MathF.Round((outerRadius - innerRadius) / spacing)) + 1;
    }

    /// <summary>
    /// A grid filling the rectangle between two opposite corners, where BOTH
    /// opposite corners always get a pixel (so drags to the left / up still count
    /// correctly — the grid steps in the negative direction when needed), wired in
    /// the chosen serpentine <paramref name="wiring"/> order.
    /// </summary>
    public static List<Vector2> Fill(Vector2 startCorner, Vector2 oppositeCorner,
                                     float spacing, FillWiring wiring)
    {
        spacing = MathF.Max(spacing, 0.001f);
        float dx = oppositeCorner.X - startCorner.X;
        float dy = oppositeCorner.Y - startCorner.Y;
        // Size comes from absolute extents, so any drag direction gives the same counts. The sign
        // goes into sx/sy instead.
        int cols = Math.Max(1, (int)MathF.Round(MathF.Abs(dx) / spacing) + 1);
        int rows = Math.Max(1, (int)MathF.Round(MathF.Abs(dy) / spacing) + 1);
        // A zero extent steps positive. That axis then has one cell, so the sign has no effect.
        float sx = dx >= 0 ? spacing : -spacing;
        float sy = dy >= 0 ? spacing : -spacing;

        // Cells sit at exact multiples of spacing from startCorner. dx 100 at spacing 35 puts the
        // last column at 105.
        Vector2 At(int row, int col) => new(startCorner.X + col * sx, startCorner.Y + row * sy);

        var result = new List<Vector2>(rows * cols);
        // A wiring value with no matching case returns an empty list.
        switch (wiring)
        {
            case FillWiring.SnakeRows:       // row-major, alternate direction
                for (int r = 0; r < rows; r++)
                {
                    if (r % 2 == 0) for (int c = 0; c < cols; c++) result.Add(At(r, c));
                    else            for (int c = cols - 1; c >= 0; c--) result.Add(At(r, c));
                }
                break;

            case FillWiring.RasterRows:      // always left→right, top→bottom
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++) result.Add(At(r, c));
                break;

            case FillWiring.SnakeColumns:    // column-major, alternate direction
                for (int c = 0; c < cols; c++)
                {
                    if (c % 2 == 0) for (int r = 0; r < rows; r++) result.Add(At(r, c));
                    else            for (int r = rows - 1; r >= 0; r--) result.Add(At(r, c));
                }
                break;

            case FillWiring.RasterColumns:   // always down, left→right
                for (int c = 0; c < cols; c++)
                    for (int r = 0; r < rows; r++) result.Add(At(r, c));
                break;
        }
        return result;
    }

    /// <summary>How many pixels the fill grid holds on each axis (for the UI).</summary>
    public static (int cols, int rows) FillGridSize(Vector2 a, Vector2 b, float spacing)
    {
        spacing = MathF.Max(spacing, 0.001f);
        // Uses the same rounding as Fill, so the counts shown match what Fill lays out.
        int cols = Math.Max(1, (int)MathF.Round(MathF.Abs(b.X - a.X) / spacing) + 1);
        int rows = Math.Max(1, (int)MathF.Round(MathF.Abs(b.Y - a.Y) / spacing) + 1);
        return (cols, rows);
    }

    private static void AppendEdge(List<Vector2> into, Vector2 a, Vector2 b, float spacing, bool includeEnd)
    {
        spacing = MathF.Max(spacing, 0.001f);
        float length = Vector2.Distance(a, b);
        int steps = Math.Max(1, (int)MathF.Round(length / spacing));
        // With includeEnd false, b is left for the next edge. steps ≥ 1 keeps at least the start
        // point.
        for (int i = 0; i <= (includeEnd ? steps : steps - 1); i++)
            into.Add(Vector2.Lerp(a, b, i / (float)steps));
    }
}
