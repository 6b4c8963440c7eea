/*
 * Saves and restores the editor session as indented JSON by copying it into private data classes
 * (scenes, then layers, then clips) and rebuilding it from them. Save and Restore use a fixed file
 * in the system temp folder and swallow all exceptions, while the path overloads and Load let
 * errors reach the caller. ReadFile rejects newer format versions before Apply touches the
 * session. Apply then replaces all scenes, clamps out-of-range values and selects the current
 * scene last. LED masks are packed as base64 bit strings, and palettes are stored per key, with a
 * single palette string from older files copied onto a fixed key list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaFen.App.Controls;

namespace SeldaFen.App.Services;

/// <summary>
/// Lưu project để tiếp tục sau (đổi config giữa công việc). Định dạng JSON.
///
/// ── LƯU Ý KHI CẬP NHẬT VERSION ──
/// Mọi trường đều được cấp mặc định khi đọc, nên THÊM trường mới là an toàn với project cũ.
/// CHỈ được đổi nghĩa/đơn vị của trường có sẵn sau khi tăng <see cref="CurrentFormatVersion"/>.
/// </summary>
public static class SessionPersistence
{
    /// <summary>Đuôi file project của ứng dụng.</summary>
    public const string ProjectExtension = "fxprj";

    /// <summary>Phiên bản định dạng file project hiện tại. Tăng khi đổi nghĩa trường có sẵn.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// The same options are used for writing and reading; no naming policy is set, so JSON property
    /// names match the DTO property names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    /// <summary>File tạm theo dõi (tự lưu/khôi phục khi thoát app).</summary>
    public static string TempPath => Path.Combine(
        Path.GetTempPath(), "SeldaFen", "session.json");

    /// <summary>Lưu phiên hiện tại vào file tạm.</summary>
    public static void Save(EditorSession session)
    {
        // Any failure during autosave is dropped so closing the app is not blocked; only the
        // two-argument overload throws.
        try { Save(session, TempPath); }
        catch { /* tự lưu không chặn đóng app */ }
    }

    /// <summary>Lưu phiên hiện tại ra file tùy ý (xuất project).</summary>
    public static void Save(EditorSession session, string path)
    {
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName gives an empty string for a bare file name, so nothing is created and
        // the file lands in the current directory; CreateDirectory does nothing if the folder
        // already exists.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(ToData(session), _json);
        // WriteAllText replaces any existing file in full.
        File.WriteAllText(path, json);
    }

    /// <summary>Khôi phục phiên từ file tạm (nếu có).</summary>
    public static void Restore(EditorSession session)
    {
        try
        {
            // No temp file leaves the session exactly as it was.
            if (!File.Exists(TempPath)) return;
            Apply(session, ReadFile(TempPath));
        }
        catch { /* file hỏng → bắt đầu phiên mới, không chặn khởi động */ }
    }

    /// <summary>Mở project người dùng chọn (thay toàn bộ phiên hiện tại).</summary>
    public static void Load(EditorSession session, string path)
    {
        // There is no catch here, so a missing, malformed or too-new file reaches the caller;
        // errors raised in ReadFile happen before the session is changed.
        Apply(session, ReadFile(path));
    }

    /// <summary>
    /// Repeat and Volume are clamped on write (1–30 and 1–10) with the same ranges Apply uses on
    /// read, so a Repeat of 0 is saved as 1; enums are stored as ints, and FxParams is copied into
    /// a new dictionary.
    /// </summary>
    private static SessionData ToData(EditorSession s)
    {
        return new SessionData
        {
            FormatVersion      = CurrentFormatVersion,
            AppVersion         = AppVersion.Display,
            SavedAtUtc         = DateTime.UtcNow,
            ShowGrid           = s.ShowGrid,
            FillPixels         = s.FillPixels,
            RoundPixels        = s.RoundPixels,
            CurrentScene       = s.CurrentSceneIndex,
            Scenes             = s.Scenes.ConvertAll(static s => new SceneData
            {
                Name = s.Name, MapPath = s.MapPath, MapName = s.MapName, Repeat = Math.Clamp(s.Repeat, 1, 30),
                Music = s.Music, MusicKind = (int)s.MusicKind, Volume = Math.Clamp(s.Volume, 1, 10),
                ShowMapImage = s.ShowMapImage, MapImageAlpha = s.MapImageAlpha, SelectedLayer = s.SelectedLayer,
                Layers = s.Layers.ConvertAll(l => new LayerData
                {
                    Name = l.Name, X = l.Bounds.X, Y = l.Bounds.Y, W = l.Bounds.Width, H = l.Bounds.Height,
                    Rotation = l.Rotation, Alpha = l.Alpha, BlackKeyEnabled = l.BlackKeyEnabled,
                    BlackKeyThreshold = l.BlackKeyThreshold, BlackKeySoftness = l.BlackKeySoftness,
                    LedMaskCount = l.LedMask?.Length ?? 0, LedMask = EncodeMask(l.LedMask),
                    Clips = l.Clips.ConvertAll(c => new ClipData
                    {
                        Name = c.Name, SourcePath = c.SourcePath, Type = (int)c.Type,
                        Start = c.Start, Length = c.Length, Enabled = c.Enabled, Loop = c.Loop,
                        Brightness = c.Brightness, Alpha = c.Alpha, Speed = c.Speed,
                        VideoStartFrame = c.VideoStartFrame, Blend = (int)c.Blend, Direction = (int)c.Direction,
                        Palettes = SerializePalettes(c.Palettes),
                        TintSel = c.TintSel.HasValue ? c.TintSel.Value.ToString() : null,
                        TileX = c.TileX, TileY = c.TileY,
                        MirrorX = c.MirrorX, MirrorY = c.MirrorY, FlipX = c.FlipX, FlipY = c.FlipY,
                        KeepAspect = c.KeepAspect,
                        FxKind = (int)c.FxKind,
                        FxParams = new Dictionary<string, string>(c.FxParams),
                    }),
                }),
            }),
        };
    }

    /// <summary>Nén mask LED (0/1, mỗi pixel một phần tử) thành base64 để project gọn; null nếu chưa có.</summary>
    private static string? EncodeMask(bool[]? mask)
    {
        // Null and empty masks are both stored as null with LedMaskCount 0, so DecodeMask returns
        // null for either.
        if (mask is null || mask.Length == 0) return null;
        // The length rounds up to whole bytes: 10 LEDs give (10 + 7) / 8 = 2 bytes.
        var bytes = new byte[(mask.Length + 7) / 8];
        // Element i goes to byte i / 8 at bit i % 8, lowest bit first; index 9 sets bit 1 of byte
        // 1.
        for (var i = 0; i < mask.Length; i++)
            if (mask[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Giải mask từ base64 đúng số phần tử; mask hỏng → null.</summary>
    private static bool[]? DecodeMask(string? encoded, int count)
    {
        // The count comes from LedMaskCount rather than the byte length, because the last byte can
        // hold unused padding bits.
        if (string.IsNullOrEmpty(encoded) || count <= 0) return null;
        byte[] bytes;
        // Invalid base64 drops just this mask instead of failing the whole load.
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { return null; }
        var mask = new bool[count];
        for (var i = 0; i < count; i++)
        {
            var b = i >> 3;
            // This uses the same bit layout as EncodeMask; bits past the end of a short byte array
            // read as false. With count 10 and one byte, indices 8 and 9 are false.
            mask[i] = b < bytes.Length && (bytes[b] & (1 << (i & 7))) != 0;
        }
        return mask;
    }

    /// <summary>Đổi từng palette thành chuỗi đã serialize, giữ nguyên khóa.</summary>
    private static Dictionary<string, string> SerializePalettes(Dictionary<string, ColorPalette> src)
    {
        // Keys are kept unchanged, and each palette is turned into its own Serialize string.
        var dict = new Dictionary<string, string>();
        foreach (var kv in src)
            dict[kv.Key] = kv.Value.Serialize();
        return dict;
    }

    private static SessionData ReadFile(string path)
    {
        var json = File.ReadAllText(path);
        // Deserialize returns null for a JSON null literal, which is turned into an error here;
        // malformed JSON throws JsonException. Properties missing from the file keep the DTO
        // initializer defaults.
        var data = JsonSerializer.Deserialize<SessionData>(json, _json)
                   ?? throw new InvalidDataException("Project file is empty or invalid.");
        // Older and equal versions are accepted. A file without FormatVersion reads as 1 from the
        // DTO default.
        if (data.FormatVersion > CurrentFormatVersion)
            throw new InvalidDataException(
                $"File được tạo bởi phiên bản mới hơn (định dạng v{data.FormatVersion}, " +
                $"phần mềm hỗ trợ tối đa v{CurrentFormatVersion}). Hãy cập nhật phần mềm.");
        return data;
    }

    private static void Apply(EditorSession s, SessionData d)
    {
        // The display flags are set first. Clear then drops every existing scene, so loading
        // replaces the session rather than merging into it.
        s.ShowGrid = d.ShowGrid;
        s.FillPixels = d.FillPixels;
        s.RoundPixels = d.RoundPixels;
        s.Scenes.Clear();
        foreach (var sd in d.Scenes)
        {
            // An explicit JSON null for Name, MapPath or MapName passes through as null despite
            // the null-forgiving operator. MapImageAlpha is clamped to −1..100 only on read.
            var sc = new Scene
            {
                Name = sd.Name!, MapPath = sd.MapPath!, MapName = sd.MapName!, Repeat = Math.Clamp(sd.Repeat, 1, 30),
                Music = sd.Music, MusicKind = (MusicKind)sd.MusicKind, Volume = Math.Clamp(sd.Volume, 1, 10),
                ShowMapImage = sd.ShowMapImage, MapImageAlpha = Math.Clamp(sd.MapImageAlpha, -1, 100),
                Layers = [],
            };
            // Layers and clips are rebuilt in file order, so their order is kept.
            foreach (var ld in sd.Layers)
            {
                // Bounds are rebuilt from the four stored floats. A missing mask decodes to null.
                var layer = new EffectLayer
                {
                    Name = ld.Name!,
                    Bounds = new RectangleF(ld.X, ld.Y, ld.W, ld.H),
                    Rotation = ld.Rotation,
                    Alpha = ld.Alpha,
                    BlackKeyEnabled = ld.BlackKeyEnabled,
                    BlackKeyThreshold = ld.BlackKeyThreshold,
                    BlackKeySoftness = ld.BlackKeySoftness,
                    LedMask = DecodeMask(ld.LedMask, ld.LedMaskCount),
                };
                foreach (var cd in ld.Clips)
                {
                    var clip = new EffectClip
                    {
                        Name = cd.Name!, SourcePath = cd.SourcePath!, Type = (EffectType)cd.Type,
                        Start = cd.Start, Length = cd.Length, Enabled = cd.Enabled, Loop = cd.Loop,
                        Brightness = cd.Brightness, Alpha = cd.Alpha, Speed = cd.Speed,
                        VideoStartFrame = cd.VideoStartFrame, Blend = (EffectBlend)cd.Blend, Direction = (EffectDirection)cd.Direction,
                        TintSel = string.IsNullOrEmpty(cd.TintSel) ? null : ColorSel.Parse(cd.TintSel),
                        TileX = cd.TileX, TileY = cd.TileY,
                        MirrorX = cd.MirrorX, MirrorY = cd.MirrorY, FlipX = cd.FlipX, FlipY = cd.FlipY,
                        KeepAspect = cd.KeepAspect,
                        FxKind = (MagicFxKind)cd.FxKind,
                        FxParams = cd.FxParams ?? [],
                    };
                    // Format mới: map Palettes theo khóa.
                    if (cd.Palettes is { Count: > 0 })
                    {
                        // Each stored key is passed to PaletteFor, and the palette it returns is
                        // filled from that key's string.
                        foreach (var kv in cd.Palettes)
                            clip.PaletteFor(kv.Key).Deserialize(kv.Value);
                    }
                    // Migrate từ format cũ: Palette chung rải vào MỌI khóa.
                    else if (!string.IsNullOrEmpty(cd.Palette))
                    {
                        // The per-key Palettes dictionary takes priority; the single older palette
                        // is only applied, once per key, when that dictionary is missing or empty.
                        string[] keys = ["color", "color2", "head", "bg", "snow", "@tint"];
                        foreach (var key in keys)
                            clip.PaletteFor(key).Deserialize(cd.Palette);
                    }
                    layer.Clips.Add(clip);
                }
                sc.Layers.Add(layer);
            }
            // The selection is clamped only from above. A scene with no layers gets −1, and a
            // stored 5 with 3 layers becomes 2.
            sc.SelectedLayer = Math.Min(sd.SelectedLayer, sc.Layers.Count - 1);
            s.Scenes.Add(sc);
        }
        var current = d.CurrentScene;
        // With no scenes the index is −1; an out-of-range index falls back to the first scene, so
        // a stored 4 with 2 scenes becomes 0.
        if (s.Scenes.Count == 0) current = -1;          // project rỗng
        else if (current < 0 || current >= s.Scenes.Count) current = 0;
        // This runs only after every scene has been added.
        s.InitCurrentScene(current);
    }

    // ---------- DTO ----------

    private sealed class SessionData
    {
        /// <summary>
        /// Files written without this field read as version 1 and pass the version check.
        /// </summary>
        public int FormatVersion { get; set; } = 1;       // mọi field đều cấp default → thêm field mới an toàn
        public string? AppVersion { get; set; }            // chỉ để chẩn đoán file, không ảnh hưởng đọc
        /// <summary>
        /// SavedAtUtc is written for information only; Apply never reads it.
        /// </summary>
        public DateTime SavedAtUtc { get; set; }
        public bool ShowGrid { get; set; }
        /// <summary>
        /// These defaults apply only when the property is absent from the file.
        /// </summary>
        public bool FillPixels { get; set; } = true;
        public bool RoundPixels { get; set; } = true;
        /// <summary>
        /// The default of −1 becomes 0 in Apply whenever at least one scene exists.
        /// </summary>
        public int CurrentScene { get; set; } = -1;
        public List<SceneData> Scenes { get; set; } = [];
    }

    private sealed class SceneData
    {
        public string? Name { get; set; } = "";
        public string? MapPath { get; set; }
        public string? MapName { get; set; } = "";
        public int Repeat { get; set; } = 1;
        public bool Music { get; set; }
        public int MusicKind { get; set; }
        public int Volume { get; set; } = 5;
        public bool ShowMapImage { get; set; } = true;
        /// <summary>
        /// A value of −1 is the lower bound of the clamp in Apply.
        /// </summary>
        public int MapImageAlpha { get; set; } = -1;
        public int SelectedLayer { get; set; } = -1;
        public List<LayerData> Layers { get; set; } = [];
    }

    private sealed class LayerData
    {
        public string? Name { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float W { get; set; }
        public float H { get; set; }
        public float Rotation { get; set; }
        public int Alpha { get; set; } = 100;
        public bool BlackKeyEnabled { get; set; } = true;
        public int BlackKeyThreshold { get; set; } = 16;
        public int BlackKeySoftness { get; set; } = 16;
        /// <summary>
        /// The count is stored separately because the packed bytes cannot tell real LEDs from
        /// padding bits.
        /// </summary>
        public int LedMaskCount { get; set; }
        public string? LedMask { get; set; }
        public List<ClipData> Clips { get; set; } = [];
    }

    private sealed class ClipData
    {
        public string? Name { get; set; } = "";
        public string? SourcePath { get; set; } = "";
        public int Type { get; set; }
        public double Start { get; set; }
        public double Length { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Loop { get; set; } = true;
        public int Brightness { get; set; } = 100;
        public int Alpha { get; set; } = 100;
        public int Speed { get; set; } = 100;
        public int VideoStartFrame { get; set; }
        public int Blend { get; set; }                   // EffectBlend int
        public int Direction { get; set; }               // EffectDirection int
        public string? Palette { get; set; }             // format cũ (chỉ đọc, để migrate project cũ)
        /// <summary>
        /// This is absent in older files, which is what sends Apply to the single Palette string.
        /// </summary>
        public Dictionary<string, string>? Palettes { get; set; }   // format mới: palette theo khóa
        public string? TintSel { get; set; }             // ColorSel toàn cục; null = không có
        public int TileX { get; set; } = 1;
        public int TileY { get; set; } = 1;
        public bool MirrorX { get; set; }
        public bool MirrorY { get; set; }
        public bool FlipX { get; set; }
        public bool FlipY { get; set; }
        public bool KeepAspect { get; set; }
        public int FxKind { get; set; }
        /// <summary>
        /// An explicit JSON null still overrides this initializer, which is why Apply falls back to
        /// an empty dictionary.
        /// </summary>
        public Dictionary<string, string> FxParams { get; set; } = [];
    }

}
