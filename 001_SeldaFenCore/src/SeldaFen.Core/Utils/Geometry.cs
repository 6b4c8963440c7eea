/*
 * Axis-aligned bounding boxes on Vector2. Bounds.Empty starts inverted, so the first Encapsulate
 * snaps both corners onto that point, and BoundsOf builds a box from any sequence this way.
 */
using System.Numerics;

namespace SeldaFen.Core.Utils;

public static class Geometry
{
    public readonly record struct Bounds(Vector2 Min, Vector2 Max)
    {
        public bool IsEmpty => Max.X < Min.X || Max.Y < Min.Y;
        public Vector2 Center => (Min + Max) * 0.5f;
        public Vector2 Size => Max - Min;

        /// <summary>
        /// Max lies below Min here, so IsEmpty is true, and BoundsOf returns this value for an
        /// empty sequence.
        /// </summary>
        public static Bounds Empty => new(new Vector2(float.MaxValue), new Vector2(float.MinValue));

        public Bounds Encapsulate(Vector2 p) =>
            new(Vector2.Min(Min, p), Vector2.Max(Max, p));

        public bool Contains(Vector2 p) =>
            p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;

        public Bounds Expanded(float margin) =>
            new(Min - new Vector2(margin), Max + new Vector2(margin));
    }

    public static Bounds BoundsOf(IEnumerable<Vector2> points)
    {
        var b = Bounds.Empty;
        foreach (var p in points) b = b.Encapsulate(p);
        return b;
    }

    public static Bounds Rect(Vector2 a, Vector2 b) =>
        new(Vector2.Min(a, b), Vector2.Max(a, b));
}
