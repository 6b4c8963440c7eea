/*
 * Holds the transient editor overlay state that a renderer reads each frame. This covers pixel and
 * segment previews, a selection rectangle, wire and split hints, a mirror axis, gizmo visibility,
 * and a measurement label with its world position. Every property just stores and returns its
 * field, with no validation or change notification. The nullable members use null to mean there is
 * nothing to show.
 */
using System.Collections.Generic;
using System.Numerics;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.App.Rendering;

public sealed class RenderOverlay
{
    private IReadOnlyList<Vector2> previewPixels;

    /// <summary>
    /// Defaults to true until a caller sets otherwise.
    /// </summary>
    private bool previewConnected = true;

    private IReadOnlyList<(Vector2 From, Vector2 To)> previewSegments;

    private Bounds? selectionRect;

    private (Vector2 From, Vector2 To)? wirePreview;

    private (Vector2 From, Vector2 To)? splitHint;

    private (float X, bool Vertical)? mirrorAxis;

    private bool selectionRectIsCrossing;

    private bool gizmoHidden;

    private string measureText;

    private Vector2 measureWorld;

    /// <summary>
    /// The list reference is kept as given, so later changes to the caller's list show up here.
    /// </summary>
    public IReadOnlyList<Vector2> PreviewPixels
    {
        get
        {
            return previewPixels;
        }
        set
        {
            previewPixels = value;
        }
    }

    public bool PreviewConnected
    {
        get
        {
            return previewConnected;
        }
        set
        {
            previewConnected = value;
        }
    }

    public IReadOnlyList<(Vector2 From, Vector2 To)> PreviewSegments
    {
        get
        {
            return previewSegments;
        }
        set
        {
            previewSegments = value;
        }
    }

    /// <summary>
    /// Null means there is no selection rectangle.
    /// </summary>
    public Bounds? SelectionRect
    {
        get
        {
            return selectionRect;
        }
        set
        {
            selectionRect = value;
        }
    }

    /// <summary>
    /// Null means no wire preview; otherwise it holds the two end points as given.
    /// </summary>
    public (Vector2 From, Vector2 To)? WirePreview
    {
        get
        {
            return wirePreview;
        }
        set
        {
            wirePreview = value;
        }
    }

    public (Vector2 From, Vector2 To)? SplitHint
    {
        get
        {
            return splitHint;
        }
        set
        {
            splitHint = value;
        }
    }

    public (float X, bool Vertical)? MirrorAxis
    {
        get
        {
            return mirrorAxis;
        }
        set
        {
            mirrorAxis = value;
        }
    }

    public bool SelectionRectIsCrossing
    {
        get
        {
            return selectionRectIsCrossing;
        }
        set
        {
            selectionRectIsCrossing = value;
        }
    }

    public bool GizmoHidden
    {
        get
        {
            return gizmoHidden;
        }
        set
        {
            gizmoHidden = value;
        }
    }

    public string MeasureText
    {
        get
        {
            return measureText;
        }
        set
        {
            measureText = value;
        }
    }

    public Vector2 MeasureWorld
    {
        get
        {
            return measureWorld;
        }
        set
        {
            measureWorld = value;
        }
    }
}
