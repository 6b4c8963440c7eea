namespace SeldaFen.App.Services.Export;

/// <summary>
/// Ảnh playlist "MQPL" để nạp thẳng vào chip nhớ SPI qua USB: dữ liệu khung hình ở địa chỉ 0,
/// header 32 byte + 12 byte mỗi hoạt cảnh ở <c>chip − 12288</c>. Cùng bố cục với
/// <see cref="MqdConverter.ToPlaylistImage"/> (dựng qua chính file .mqd).
/// </summary>
public static class PlaylistExporter
{
    /// <summary>Số hoạt cảnh tối đa của playlist.</summary>
    public const int MaxScenes = 1021;

    private const int HeaderLen = 32, SceneEntryLen = 12;

    public sealed class Image
    {
        public byte[] Data { get; set; } = [];
        public byte[] Header { get; set; } = [];

        /// <summary>Địa chỉ header trên chip nhớ (cũng là giới hạn vùng dữ liệu).</summary>
        public uint HeaderAddr { get; set; }

        public long DataUsed { get; set; }

        /// <summary>% sáng mạch tự áp dụng (0 = giữ nguyên).</summary>
        public byte HeaderBrightness { get; set; }
    }

    /// <summary>Đóng gói các hoạt cảnh (đã dựng frame) thành ảnh cho chip dung lượng <paramref name="chipSize"/>.</summary>
    public static Image Build(List<ExportScene> scenes, ExportOptions opt, long chipSize,
        Action<long>? onFrame, CancellationToken cancel)
    {
        if (scenes.Count > MaxScenes)
            throw new InvalidOperationException($"Có {scenes.Count} hoạt cảnh, vượt giới hạn {MaxScenes} của playlist.");
        using var mqd = new MemoryStream();
        SdCardExporter.Write(mqd, scenes, opt, onFrame, cancel);
        return MqdConverter.ToPlaylistImage(mqd.ToArray(), chipSize);
    }

    /// <summary>
    /// Header cho vùng header trong flash MCU: header MQPL với byte 30 = % sáng (0 = giữ nguyên).
    /// </summary>
    public static byte[] ToMcuHeader(byte[] header, byte brightness)
    {
        var mcu = (byte[])header.Clone();
        mcu[30] = brightness is > 0 and < 100 ? brightness : (byte)0;
        return mcu;
    }

    /// <summary>Số hoạt cảnh tối đa vừa vùng header MCU dài <paramref name="regionSize"/> byte.</summary>
    public static int MaxScenesMcu(uint regionSize) =>
        regionSize <= HeaderLen ? 0 : (int)Math.Min(MaxScenes, (regionSize - HeaderLen) / SceneEntryLen);

    /// <summary>Giảm sáng dữ liệu còn <paramref name="pct"/>% (cùng cách làm tròn với lúc xuất).</summary>
    public static void ScaleData(byte[] data, int pct)
    {
        if (pct >= 100) return;
        pct = Math.Max(0, pct);
        var lut = new byte[256];
        for (int v = 0; v < 256; v++) lut[v] = (byte)((v * pct + 50) / 100);
        for (int i = 0; i < data.Length; i++) data[i] = lut[data[i]];
    }
}
