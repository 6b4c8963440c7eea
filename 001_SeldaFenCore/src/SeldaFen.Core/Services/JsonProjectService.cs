/*
 * Saves and loads a project as indented JSON by copying the model into private DTO classes and
 * back again. Save builds a ProjectDto from the model, writes it, then sets the project's path,
 * name (the file name without extension) and clean state. Load reads and deserializes the file,
 * rebuilds a new PixelMap through ToModel, and sets the same three values. Null properties are
 * left out when writing, so a project with no Background writes no Background entry.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaFen.Core.Models;

namespace SeldaFen.Core.Services;

/// <summary>The <c>.mqmap</c> project format — human-readable JSON.</summary>
public sealed class JsonProjectService : IProjectService
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        IncludeFields = true,   // Vector4 (màu nhóm) chỉ có field X/Y/Z/W
    };

    public string Extension => "mqmap";

    public void Save(MapProject project, string path)
    {
        var dto = ProjectDto.FromModel(project);
        // The project's FilePath, Name and IsDirty only change after this write returns; if it
        // throws, they keep their old values.
        File.WriteAllText(path, JsonSerializer.Serialize(dto, Options));

        project.FilePath = path;
        project.Name = Path.GetFileNameWithoutExtension(path);
        project.IsDirty = false;
    }

    public MapProject Load(string path)
    {
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null yields null here and becomes an
        // InvalidDataException; malformed JSON throws from the serializer itself.
        var dto = JsonSerializer.Deserialize<ProjectDto>(json, Options)
                  ?? throw new InvalidDataException("Project file is empty or invalid.");

        var model = dto.ToModel();
        model.FilePath = path;
        model.Name = Path.GetFileNameWithoutExtension(path);
        // Reset last so the loaded project starts clean, whatever happened while it was built.
        model.IsDirty = false;
        return model;
    }

    // -- DTOs ----------------------------------------------------------------

    private sealed class ProjectDto
    {
        /// <summary>
        /// Written as 1 with every save; a file without this field also reads back as 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Name { get; set; } = "Untitled";
        public ProjectSettings Settings { get; set; } = new();
        public List<PixelDto> Pixels { get; set; } = new();
        public List<PortDto> Ports { get; set; } = new();
        public List<GroupDto> Groups { get; set; } = new();
        public MapBackground? Background { get; set; }

        /// <summary>
        /// Settings and Background are passed by reference, while the pixel id lists of ports and
        /// groups are copied with ToList. Ports are sorted by Number, then Id, so the file lists
        /// them in port order whatever order the map holds them in.
        /// </summary>
        public static ProjectDto FromModel(MapProject p) => new()
        {
            Name = p.Name,
            Settings = p.Settings,
            Background = p.Background,
            Pixels = p.Map.Pixels.Select(px => new PixelDto
            {
                Id = px.Id, X = px.X, Y = px.Y, PortId = px.PortId, Index = px.Index,
                GroupId = px.GroupId,
            }).ToList(),
            Ports = p.Map.Ports.OrderBy(pt => pt.Number).ThenBy(pt => pt.Id).Select(pt => new PortDto
            {
                Id = pt.Id, Number = pt.Number, Name = pt.Name, LedType = pt.LedType,
                ColorOrder = pt.ColorOrder, PixelIds = pt.PixelIds.ToList(),
            }).ToList(),
            Groups = p.Map.Groups.Select(g => new GroupDto
            {
                Id = g.Id, Color = g.Color, PixelIds = g.PixelIds.ToList(),
            }).ToList(),
        };

        public MapProject ToModel()
        {
            var map = new PixelMap();

            // Register pixels first (preserving ids) so port references resolve.
            foreach (var px in Pixels)
            {
                map.AddExistingPixel(new Pixel
                {
                    Id = px.Id, X = px.X, Y = px.Y, PortId = px.PortId, Index = px.Index,
                    GroupId = px.GroupId,
                });
            }

            foreach (var pt in Ports)
            {
                // A port with no Number in the file takes its Id instead. For example, {Id: 3}
                // with no Number loads as Number 3.
                var port = new Port { Id = pt.Id, Number = pt.Number ?? pt.Id, Name = pt.Name,
                                      LedType = pt.LedType, ColorOrder = pt.ColorOrder };
                port.PixelIds.AddRange(pt.PixelIds);
                map.AddExistingPort(port);
            }

            foreach (var g in Groups)
            {
                var group = new LedGroup { Id = g.Id, Color = g.Color };
                group.PixelIds.AddRange(g.PixelIds);
                map.AddExistingGroup(group);
            }

            return new MapProject(map) { Name = Name, Settings = Settings, Background = Background };
        }
    }

    private sealed class PixelDto
    {
        public int Id { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public int PortId { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// Defaults to Unassigned, so a pixel with no GroupId in the file loads as ungrouped rather
        /// than as group 0.
        /// </summary>
        public int GroupId { get; set; } = Pixel.Unassigned;
    }

    private sealed class GroupDto
    {
        public int Id { get; set; }
        /// <summary>
        /// A group with no Color in the file loads as all zeros (alpha 0), not the white that
        /// LedGroup uses by default.
        /// </summary>
        public Vector4 Color { get; set; }
        public List<int> PixelIds { get; set; } = new();
    }

    private sealed class PortDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable so ToModel can tell a missing Number from a stored 0.
        /// </summary>
        public int? Number { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Ports with no LedType in the file load as L1903, and ports with no ColorOrder load as
        /// the enum's first value, Rgb.
        /// </summary>
        public LedTypes LedType { get; set; } = LedTypes.L1903;
        public ColorOrder ColorOrder { get; set; }
        public List<int> PixelIds { get; set; } = new();
    }
}
