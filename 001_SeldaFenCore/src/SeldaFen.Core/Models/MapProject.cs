using System.Numerics;

namespace SeldaFen.Core.Models;

/// <summary>
/// A project document: the pixel map plus metadata. Saved as a human-readable
/// <c>.mqmap</c> file; may also represent a not-yet-saved <c>Untitled</c> map.
/// </summary>
public sealed class MapProject
{
    /// <summary>
    /// A new project starts with an empty map and stays clean until the first edit.
    /// </summary>
    public MapProject() : this(new PixelMap()) { }

    /// <summary>
    /// Only map edits set IsDirty here. The project service's Save and Load clear it.
    /// </summary>
    public MapProject(PixelMap map)
    {
        Map = map;
        // Any edit to the map marks the project as dirty.
        Map.Changed += () => IsDirty = true;
    }

    /// <summary>File path on disk, or null when the map hasn't been saved yet.</summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Save and Load overwrite this with the file name, minus its extension.
    /// </summary>
    public string Name { get; set; } = "Untitled";

    public PixelMap Map { get; }

    public ProjectSettings Settings { get; set; } = new();

    /// <summary>Optional reference photo underlay (not required).</summary>
    public MapBackground? Background { get; set; }

    /// <summary>
    /// Set by any map Changed event. Cleared only by an explicit assignment, such as after saving
    /// or loading.
    /// </summary>
    public bool IsDirty { get; set; }

    /// <summary>True once the map has been written to a real file.</summary>
    public bool IsSavedToDisk => !string.IsNullOrEmpty(FilePath);
}

public sealed class ProjectSettings
{
    /// <summary>
    /// Both spacings default to 35, in the same map units as pixel X/Y.
    /// </summary>
    public float GridSpacing { get; set; } = 35f;
    public float DefaultPixelSpacing { get; set; } = 35f;

    /// <summary>Drawn diameter of a pixel/bulb marker, in pixel map units.</summary>
    public float PixelDiameter { get; set; } = 12;
}

/// <summary>An optional reference image placed in the map, drawn under the pixel
/// markers (a photo of the rows of LEDs). Purely visual — no effect on mapping/export.</summary>
public sealed class MapBackground
{
    public string Path { get; set; } = string.Empty;
    public float CenterX { get; set; }                 // pixel-map units (same as pixel X/Y)
    public float CenterY { get; set; }
    public float Width { get; set; }                   // map units
    public float Height { get; set; }                  // map units
    public float Rotation { get; set; }                // radians, clockwise
    public float Alpha { get; set; } = 1;              // 0..1
}
