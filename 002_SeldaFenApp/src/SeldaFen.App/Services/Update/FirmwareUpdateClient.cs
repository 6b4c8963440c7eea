using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaFen.App.Services.Usb;

namespace SeldaFen.App.Services.Update;

/// <summary>
/// Client cập nhật FW qua OTA. Hỏi backend "FW mới nhất của mã thiết bị"
/// rồi tải file firmware về JIT (kèm kiểm tra SHA-256) cho lần nạp sau.
/// Toàn bộ là giao dịch mạng.
/// </summary>
public static class FirmwareUpdateClient
{
    /// <summary>Gốc OTA backend.</summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("SELDAFEN_OTA_URL") ?? "https://ota.example";

    /// <summary>File firmware gắn liền một phiên bản (1:1).</summary>
    public sealed class FirmwareFile
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
        [JsonPropertyName("sizeBytes")] public long SizeBytes { get; set; }
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>Một dòng phiên bản trên server (bộ 4 quad + pre-release + ghi chú).</summary>
    public sealed class LatestFirmware
    {
        [JsonPropertyName("hardwareCode")] public string HardwareCode { get; set; } = "";
        [JsonPropertyName("hardwareName")] public string HardwareName { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("versionMajor")] public int VersionMajor { get; set; }
        [JsonPropertyName("versionMinor")] public int VersionMinor { get; set; }
        [JsonPropertyName("versionPatch")] public int VersionPatch { get; set; }
        [JsonPropertyName("versionPreRelease")] public string VersionPreRelease { get; set; } = "";
        [JsonPropertyName("releaseDate")] public DateTimeOffset ReleaseDate { get; set; }
        [JsonPropertyName("releaseNotes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("file")] public FirmwareFile File { get; set; } = new();

        /// <summary>Chuỗi hiển thị thống nhất: "V<Major>.<Minor> + <Patch>[-<PreRelease>]".</summary>
        public string Display =>
            $"V{VersionMajor}.{VersionMinor} + {VersionPatch}" +
            (string.IsNullOrEmpty(VersionPreRelease) ? "" : "-" + VersionPreRelease);
    }

    // HttpClient dùng chung: timeout riêng cho giao dịch mạng cụm nhỏ; file firmware tải về
    // phải dùng client không timeout ngắn → xem DownloadAsync.
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web); // camelCase khớp API

    /// <summary>
    /// NẠP MANIFEST — hỏi bản build mới nhất của <paramref name="hwCode"/> trên server OTA.
    /// Trả null nếu server chưa có bản nào cho mã thiết bị này (HTTP 404 — coi như "không có cập nhật",
    /// không phải lỗi). Lỗi mạng / HTTP khác / JSON hỏng → ném, để nơi gọi báo dễ hiểu.
    /// </summary>
    public static async Task<LatestFirmware?> GetLatestAsync(string hwCode, CancellationToken ct)
    {
        // The code is trimmed and escaped so it stays a single URL path segment even if it
        // contains spaces or slashes.
        string url = $"{BaseUrl}/api/v1/updates/hardware/{Uri.EscapeDataString(hwCode.Trim())}/latest";
        using var resp = await SharedHttp.GetAsync(url, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null; // chưa có bản cho mã này — an toàn, không phải lỗi
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Máy chủ cập nhật trả lỗi {(int)resp.StatusCode} ({resp.ReasonPhrase}).");
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var fw = await JsonSerializer.DeserializeAsync<LatestFirmware>(stream, JsonOptions, ct).ConfigureAwait(false);
        // DownloadAsync relies on these checks. It needs SizeBytes above zero as its byte limit,
        // and a 64-character hash, which is the hex length of a 32-byte SHA-256 digest.
        if (fw is null || fw.File.Id == Guid.Empty || fw.File.SizeBytes <= 0 || fw.File.Sha256.Length != 64)
            throw new InvalidDataException("Dữ liệu cập nhật từ máy chủ không hợp lệ.");
        return fw;
    }

    /// <summary>
    /// QUYẾT ĐỊNH "CẦN CẬP NHẬT" — so sánh NUMERIC từng số (không parse "1.10+0" thành
    /// số thực để so). Đúng thứ tự: Major → Minor → Patch. Pre-release không tham gia so sánh.
    /// Thiết bị ĐANG ở bootloader HOẶC chưa có version → LUÔN cần nạp.
    /// </summary>
    public static bool IsNewer(LatestFirmware fw, DeviceInfo device)
    {
        if (device.IsBootloader || !device.HasFwVersion)
            return true; // chưa có version / đang ở bootloader → luôn cần nạp

        // Each part is compared as a number, so server 1.10+0 beats device 1.9+7 because Minor 10
        // is greater than 9. Equal parts fall through to the next part.
        int cmp = fw.VersionMajor.CompareTo(device.FwMajor);
        if (cmp == 0) cmp = fw.VersionMinor.CompareTo(device.FwMinor);
        if (cmp == 0) cmp = ((long)fw.VersionPatch).CompareTo((long)device.FwBuild);
        return cmp > 0;
    }

    /// <summary>
    /// TẢI FILE FIRMWARE VỀ JIT — lưu vào <c>%TEMP%\MiniQuick\firmware\</c>.
    /// Kiểm SHA-256 + kích thước khi tải xong; sai thì ném, không trả file.
    /// File tải lỗi/băm hỏng → xoá luôn (không để rác trên đĩa).
    /// <paramref name="progress"/>(đã tải, tổng) — có thể null. Trả về đường file local đã xác thực.
    /// </summary>
    public static async Task<string> DownloadAsync(LatestFirmware fw, Action<long, long>? progress, CancellationToken ct)
    {
        // Tạo thư mục cache JIT (chỉ 1 tầng — KHÔNG đụng gốc %TEMP% hay user profile).
        string dir = Path.Combine(Path.GetTempPath(), "SeldaFen", "firmware");
        Directory.CreateDirectory(dir);
        // Tên cache = HW + VERSION + id file (giữ đuôi .bin) — xem được file cache TRỰC TIẾP bằng Explorer.
        string ext = Path.GetExtension(fw.File.FileName);
        if (string.IsNullOrEmpty(ext)) ext = ".bin";
        // Id:N gives 32 hex digits with no dashes. For example, code "AB", version "1.2 rc" and
        // ".bin" give "AB_1.2_rc_<32 hex>.bin".
        string local = Path.Combine(dir, ToFileName($"{fw.HardwareCode}_{fw.Version}_{fw.File.Id:N}{ext}".Replace(' ', '_')));
        string url = $"{BaseUrl}/api/v1/updates/files/{fw.File.Id}/download";

        // This uses its own client with a 10-minute timeout because the shared 30-second timeout
        // would cut off a large firmware download.
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead streams the body instead of buffering it, which lets the loop
        // enforce the size cap and report progress while it reads.
        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Không tải được firmware: máy chủ trả lỗi {(int)resp.StatusCode} ({resp.ReasonPhrase}).");

        long total = fw.File.SizeBytes;
        long got = 0;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            // The await using blocks close the file before the catch runs, so the delete there is
            // not blocked by this handle, including on cancellation.
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    sha.AppendData(buf, 0, n);
                    got += n;
                    // An toàn: nếu server gửi dư (lớn hơn SizeBytes công bố) → dừng (file hỏng rồi)
                    if (got > total)
                        throw new InvalidDataException("File tải về lớn hơn kích thước máy chủ công bố.");
                    // Progress is reported only after the size check, so it never shows more than
                    // total.
                    progress?.Invoke(got, total);
                }
            }
            // The stream ended before the declared size was reached, so the file is incomplete.
            if (got != total)
                throw new InvalidDataException($"File tải về thiếu dữ liệu ({got:N0}/{total:N0} byte).");

            string actual = Convert.ToHexString(sha.GetHashAndReset());
            // Convert.ToHexString returns uppercase hex, so the comparison ignores case and a
            // lowercase hash from the server still matches.
            if (!string.Equals(actual, fw.File.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("File tải về bị sai mã kiểm tra SHA-256 (hỏng khi tải). Đã huỷ, không nạp.");

            return local;
        }
        catch
        {
            // File tải dở/SHA sai → xoá: lần sau tải lại sạch, không sử dụng cache hỏng.
            try { File.Delete(local); } catch { /* best-effort */ }
            // A bare throw rethrows the original exception, so the caller sees the real cause.
            throw;
        }
    }

    // Tên cache là một tầng duy nhất: ký tự không hợp lệ cho tên file (kể cả dấu phân cách thư mục) → '_'.
    private static string ToFileName(string name)
    {
        // The invalid characters include the directory separators, so the result cannot leave the
        // cache folder.
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        return new string(chars);
    }
}
