/*
 * Looks up a JSON manifest for a newer app version and, if the user agrees, hands the download
 * link to a separate updater executable and then ends the process. CheckAsync drives the whole
 * path: it fetches and parses the manifest, compares versions through IsNewer and Clean, adds the
 * version as a query parameter with AppendVersion, probes the link with VerifyDownloadUrlAsync,
 * asks the user, and finds the updater through ExtractUpdater. The silent flag hides messages for
 * outcomes before the confirmation prompt, but errors after the user accepts are always shown.
 * Each request builds its own HttpClient, and no state is kept between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldaFen.App.Services.Update;

public static class AutoUpdater
{
    /// <summary>
    /// When the environment variable is set it replaces the built-in manifest address; the value is
    /// read once, when the class is first initialized.
    /// </summary>
    public static readonly string ManifestUrl = Environment.GetEnvironmentVariable("SELDAFEN_UPDATE_MANIFEST") ?? "https://download.vendor.example/files/Led/SeldaFen/mq.json";
    private const string UpdateExeName = "update.exe";

    /// <summary>
    /// Maps the manifest JSON: CheckAsync requires version and url, while notes is optional text
    /// added to the prompt.
    /// </summary>
    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("notes")] public string Notes { get; set; }
    }

    public static async Task CheckAsync(IWin32Window owner, bool silent, Action beforeExit = null)
    {
        UpdateManifest info = null;
        string dl = null;
        try
        {
            using HttpClient http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            http.DefaultRequestHeaders.Pragma.ParseAdd("no-cache");
            HttpResponseMessage res = await http.GetAsync(ManifestUrl);
            using (res)
            {
                if (!res.IsSuccessStatusCode)
                {
                    if (!silent)
                    {
                        string reason = res.StatusCode == HttpStatusCode.NotFound
                            ? "Không tìm thấy tệp cập nhật trên máy chủ (404):\n"
                              + "https://download.vendor.example/files/Led/SeldaFen/mq.json"
                            : $"Máy chủ trả lỗi {(int)res.StatusCode} ({res.ReasonPhrase}) khi tải:\n{ManifestUrl}";
                        ShowTip(owner, reason);
                    }
                    return;
                }
                // Đọc bytes, giải mã UTF-8, bỏ BOM nếu có rồi mới parse.
                var bytes = await res.Content.ReadAsByteArrayAsync();
                // GetString keeps a leading byte-order mark as the character U+FEFF, so it is
                // trimmed along with leading whitespace before parsing.
                string json = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                // Malformed JSON throws inside the try, so it reaches the same catch and message
                // as a connection failure; missing properties stay null and are rejected below.
                info = JsonSerializer.Deserialize<UpdateManifest>(json);
            }
        }
        catch (Exception ex)
        {
            if (!silent) ShowTip(owner, "Không kết nối được tới máy chủ cập nhật:\n" + ex.Message);
            return;
        }

        if (info == null || string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.Url))
        {
            if (!silent) ShowTip(owner, "Không kiểm tra được phiên bản từ máy chủ cập nhật.");
            return;
        }

        string cur = AppVersion.Value.ToString();
        if (!IsNewer(info.Version, cur))
        {
            if (!silent) ShowTip(owner, "Bạn đang dùng phiên bản mới nhất (" + AppVersion.Display + ").");
            return;
        }

        // For example, a url ending in file.zip with version 1.2.3 becomes file.zip?v=1.2.3. This
        // versioned link is both the one that is probed and the one passed to the updater.
        dl = AppendVersion(info.Url, "v", info.Version);

        if (!await VerifyDownloadUrlAsync(dl))
        {
            if (!silent)
                ShowTip(owner, "Tìm thấy bản mới nhưng link tải không truy cập được:\n" + info.Url);
            return;
        }

        string msg = $"Có phiên bản mới: v{info.Version} (hiện tại {AppVersion.Display}).";
        if (!string.IsNullOrWhiteSpace(info.Notes)) msg += "\n\n" + info.Notes.Trim();
        msg += "\n\nTải về và cập nhật ngay? Ứng dụng sẽ tự khởi động lại.";
        if (MessageBox.Show(owner, msg, "Cập nhật",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

        // update.exe được chạy sau khi lấy ra, rồi ứng dụng thoát.
        string updaterPath = ExtractUpdater();
        if (updaterPath == null)
        {
            ShowTip(owner, "Không tìm thấy trình giải nén cập nhật (update.exe) trong bản cài đặt.");
            return;
        }

        string appDir = AppContext.BaseDirectory;
        // ProcessPath can be null, so it falls back to the expected executable name inside the
        // application folder.
        string appExe = Environment.ProcessPath ?? Path.Combine(appDir, "SeldaFen.exe");
        try
        {
            // Runs before the updater starts; if it throws, the catch below reports the error and
            // the app keeps running instead of exiting.
            beforeExit?.Invoke();
            var start = new ProcessStartInfo(updaterPath)
            {
                UseShellExecute = true,
                WorkingDirectory = appDir
            };
            // The updater gets three arguments: the absolute download URI, the path of this
            // executable, and the current process id.
            start.Arguments = $"\"{new Uri(dl).AbsoluteUri}\" \"{appExe}\" {Process.GetCurrentProcess().Id}"; // Uri mã hoá dấu nháy/khoảng trắng: link không chèn thêm được tham số
            Process.Start(start);
        }
        catch (Exception ex)
        {
            ShowTip(owner, "Không khởi động được trình cập nhật:\n" + ex.Message);
            return;
        }

        Application.Exit();
        // Environment.Exit ends the process even if the message loop or other threads would
        // otherwise keep it alive.
        Environment.Exit(0);
    }

    /// <summary>
    /// update.exe được nhúng làm tài nguyên và giải nén ra thư mục tạm. Nếu không có,
    /// fallback sang tìm file cạnh ứng dụng, rồi tới thư mục phụ "updater".
    /// </summary>
    private static string ExtractUpdater()
    {
        try
        {
            using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream(UpdateExeName);
            // GetManifestResourceStream returns null when no resource has exactly this name, which
            // sends control to the file-system fallbacks.
            if (s is not null)
            {
                // Uses a fixed temp subfolder, and FileMode.Create overwrites any copy left there
                // by an earlier run.
                string outDir = Path.Combine(Path.GetTempPath(), "SeldaFen.Update");
                Directory.CreateDirectory(outDir);
                string outPath = Path.Combine(outDir, UpdateExeName);
                try
                {
                    using var o = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    s.CopyTo(o);
                }
                catch (IOException) { File.Delete(outPath); /* chép dở (đầy đĩa) hay bản cũ đang khoá: không dùng, xoá rồi theo fallback dưới */ }
                // If the copy failed and the delete succeeded, this check fails and the lookup
                // falls through; if File.Delete itself throws, the outer catch also leads to the
                // fallbacks.
                if (File.Exists(outPath)) return outPath;
            }
        }
        catch { /* fallback dưới */ }

        // The search order is the file next to the app, then the updater subfolder; null means
        // neither exists.
        string baseDir = AppContext.BaseDirectory;
        string direct = Path.Combine(baseDir, UpdateExeName);
        if (File.Exists(direct)) return direct;
        string sub = Path.Combine(baseDir, "updater", UpdateExeName);
        if (File.Exists(sub)) return sub;
        return null;
    }

    /// Kiểm tra URL tải bản cập nhật tồn tại thật sự (HTTP 2xx) trước khi hỏi/đồng ý.
    private static async Task<bool> VerifyDownloadUrlAsync(string url)
    {
        try
        {
            using HttpClient http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var head = new HttpRequestMessage(HttpMethod.Head, url);
            using HttpResponseMessage r = await http.SendAsync(head);
            if (r.IsSuccessStatusCode) return true;

            // Server không hỗ trợ HEAD (405/501): thăm dò bằng GET có Range.
            if (r.StatusCode == HttpStatusCode.MethodNotAllowed ||
                r.StatusCode == HttpStatusCode.NotImplemented)
            {
                using var get = new HttpRequestMessage(HttpMethod.Get, url);
                // A range of 0-0 asks for the first byte only, and ResponseHeadersRead avoids
                // buffering a body, so a 206 or 200 reply counts as reachable.
                get.Headers.Range = new RangeHeaderValue(0, 0);
                using HttpResponseMessage g = await http.SendAsync(get, HttpCompletionOption.ResponseHeadersRead);
                return g.IsSuccessStatusCode;
            }
            return false;
        }
        catch
        {
            // Timeouts, DNS failures and malformed URLs all count as unreachable.
            return false;
        }
    }

    /// Thêm cặp ?key=value (hoặc &) vào URL.
    private static string AppendVersion(string url, string key, string value)
    {
        string sep = url.Contains('?') ? "&" : "?";
        // Both parts are escaped, so a value of 1.2 beta becomes 1.2%20beta.
        return url + sep + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value);
    }

    private static bool IsNewer(string remote, string current)
    {
        if (Version.TryParse(Clean(remote), out var r) && Version.TryParse(Clean(current), out var c))
            return r > c;
        return string.CompareOrdinal(remote, current) > 0;
    }

    private static string Clean(string v)
    {
        // Only the leading run of digits and dots is kept: " 3 " becomes 3.0 because
        // Version.TryParse needs two parts, and "v1.2" becomes 0.0 because the v stops the scan at
        // its first character.
        v = new string(v.Trim().TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray());
        return v.Length == 0 ? "0.0" : v.Contains('.') ? v : v + ".0";
    }

    /// <summary>
    /// Every non-question message goes through this OK-only box, parented to the owner window.
    /// </summary>
    private static void ShowTip(IWin32Window owner, string text)
        => MessageBox.Show(owner, text, "Cập nhật", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
