/*
 * Holds the fixed RGBA colors used by the renderers and picks a pixel's color from its position on
 * its port. A pixel with no port gets Unassigned, the port's StartIndex gets Start, its EndIndex
 * gets End, and anything between gets Intermediate. GroupColor cycles through eight group colors
 * for any integer index.
 */
using System.Numerics;
using SeldaFen.Core.Models;

namespace SeldaFen.App.Rendering;

public static class PixelPalette
{
    public static readonly Vector4 Start = new Vector4(0.95f, 0.15f, 0.15f, 1f);

    public static readonly Vector4 End = new Vector4(0.2f, 0.85f, 0.3f, 1f);

    public static readonly Vector4 Intermediate = new Vector4(1f, 0.55f, 0.05f, 1f);

    public static readonly Vector4 Unassigned = new Vector4(0.55f, 0.55f, 0.6f, 1f);

    public static readonly Vector4 SelectedTint = new Vector4(1f, 1f, 1f, 1f);

    public static readonly Vector4 Connection = new Vector4(0.333f, 0.42f, 0.184f, 1f);

    public static readonly Vector4 Grid = new Vector4(0.22f, 0.22f, 0.26f, 1f);

    public static readonly Vector4 GridAxis = new Vector4(0.35f, 0.35f, 0.42f, 1f);

    /// <summary>
    /// An alpha below 1 makes these preview colors translucent over the scene.
    /// </summary>
    public static readonly Vector4 Preview = new Vector4(1f, 0.94f, 0.55f, 0.32f);

    public static readonly Vector4 PreviewLine = new Vector4(0.9f, 0.9f, 0.9f, 0.3f);

    public static readonly Vector4 WirePreview = new Vector4(0.25f, 0.95f, 1f, 1f);

    public static readonly Vector4 SelectionBox = new Vector4(0.3f, 0.65f, 1f, 0.9f);

    public static readonly Vector4 CrossingBox = new Vector4(0.4f, 0.95f, 0.4f, 0.9f);

    public static readonly Vector4 GizmoFrame = new Vector4(0.3f, 0.75f, 1f, 0.9f);

    public static readonly Vector4 GizmoHandle = new Vector4(1f, 1f, 1f, 1f);

    public static readonly Vector4 GizmoRotate = new Vector4(0.4f, 0.95f, 0.4f, 1f);

    public static readonly Vector4[] GroupColors = new Vector4[8]
    {
        new Vector4(1f, 0.3f, 0.3f, 1f),
        new Vector4(0.3f, 0.8f, 1f, 1f),
        new Vector4(0.55f, 1f, 0.35f, 1f),
        new Vector4(1f, 0.8f, 0.2f, 1f),
        new Vector4(0.85f, 0.45f, 1f, 1f),
        new Vector4(0.2f, 1f, 0.75f, 1f),
        new Vector4(1f, 0.55f, 0.85f, 1f),
        new Vector4(0.95f, 0.95f, 0.45f, 1f)
    };

    public static readonly Vector3 Background = new Vector3(0.1f, 0.1f, 0.12f);

    /// <summary>
    /// Uses 65/255 on each channel, a dark gray.
    /// </summary>
    public static readonly Vector4 SceneOutline = new Vector4(65 / 255f, 65 / 255f, 65 / 255f, 1f);

    public static Vector4 ColorFor(Pixel pixel, PixelMap map)
    {
        if (!pixel.HasPort)
        {
            return Unassigned;
        }
        Port port = map.GetPort(pixel.PortId);
        // A missing port, or one with at most one pixel, is colored as a start, so a single-pixel
        // port shows Start rather than End.
        if (port == null || port.PixelCount <= 1)
        {
            return Start;
        }
        // Start is checked before End, so if both indexes are equal the pixel gets Start.
        if (pixel.Index == port.StartIndex)
        {
            return Start;
        }
        if (pixel.Index == port.EndIndex)
        {
            return End;
        }
        return Intermediate;
    }

    /// <summary>
    /// Blends toward white; with the default 0.55, a red channel of 0.2 becomes 0.2 + 0.55 × 0.8 =
    /// 0.64.
    /// </summary>
    public static Vector4 Highlight(Vector4 baseColor, float amount = 0.55f)
    {
        return Vector4.Lerp(baseColor, SelectedTint, amount);
    }

    public static Vector4 GroupColor(int index)
    {
        // The double modulo also wraps negative indexes: −1 gives (−1 % 8 + 8) % 8 = 7, and 9
        // gives 1.
        return GroupColors[(index % GroupColors.Length + GroupColors.Length) % GroupColors.Length];
    }
}
