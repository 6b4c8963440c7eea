using Icons;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SeldaFen.App.Services;

/// <summary>
/// Viền LED riêng: danh sách LED chọn, đọc file viền (.oem/.oef) và tính màu cho từng LED.
/// </summary>
public static class BorderLedFx
{
	public const string LedsKey = "leds"; // danh sách LED đã chọn (lưu kèm preset)
	public const string FileKey = "file"; // tên file viền khi nguồn là "Theo file"

	/// <summary>CSV chỉ số LED → mảng số (bỏ rác, giữ thứ tự).</summary>
	public static List<int> ParseLeds(string s)
	{
		var list = new List<int>();
		if (string.IsNullOrEmpty(s))
			return list;
		foreach (string part in s.Split(',', StringSplitOptions.RemoveEmptyEntries))
			if (int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) && n >= 0)
				list.Add(n);
		return list;
	}

	public static string FormatLeds(IEnumerable<int> leds) => string.Join(",", leds);

	public static List<int> StoredLeds(IReadOnlyDictionary<string, string> values) =>
		values.TryGetValue(LedsKey, out string? s) ? ParseLeds(s) : new List<int>();

	public static string StoredFile(IReadOnlyDictionary<string, string> values) =>
		values.TryGetValue(FileKey, out string? s) ? s : "";

	private const string OemKey = "ĐMCS"; // khoá XOR cố định của định dạng file

	/// <summary>Dữ liệu viền đọc từ một file (.oem/.oef): chiều trong + viền ngoài, mỗi bên 1 hiệu ứng.</summary>
	public sealed class OefData
	{
		public int Effect, Dir, BackEffect, BackDir;
		public Color[] Colors = Array.Empty<Color>();
		public Color[] BackColors = Array.Empty<Color>();
		public int Speed, Repeat;
	}

	public static string BorderDir => Path.Combine(AppContext.BaseDirectory, "Border");

	// Cache theo đường dẫn + mốc sửa — không đọc đĩa lại mỗi lần tính.
	private static readonly object OefCacheLock = new();
	private static readonly Dictionary<string, (DateTime Stamp, OefData? Data)> OefCache = new();

	/// <summary>Đọc file viền theo tên tương đối trong Border/ — null nếu thiếu/lỗi.</summary>
	public static OefData? LoadOef(string? relPath)
	{
		if (string.IsNullOrEmpty(relPath))
			return null;
		string full = Path.Combine(BorderDir, relPath);
		try
		{
			if (!File.Exists(full))
				return null;
			DateTime stamp = File.GetLastWriteTimeUtc(full);
			lock (OefCacheLock)
				if (OefCache.TryGetValue(full, out (DateTime Stamp, OefData? Data) c) && c.Stamp == stamp)
					return c.Data;
			byte[] inp = File.ReadAllBytes(full);
			for (int i = 0; i < inp.Length; ++i)
				inp[i] ^= (byte)OemKey[i % OemKey.Length];
			OefData? data = ParseOefText(Encoding.Unicode.GetString(inp));
			if (data != null)
				lock (OefCacheLock)
				{
					if (OefCache.Count > 64)
						OefCache.Clear();
					OefCache[full] = (stamp, data);
				}
			return data;
		}
		catch { return null; }
	}

	private static OefData? ParseOefText(string json) // JSON của .oem/.oef
	{
		using JsonDocument doc = JsonDocument.Parse(json);
		JsonElement root = doc.RootElement;
		if (!root.TryGetProperty("Main", out JsonElement main))
			return null;
		var data = new OefData {
			Speed = root.TryGetProperty("Speed", out JsonElement sp) ? sp.GetInt32() : 5,
			Repeat = root.TryGetProperty("Repeat", out JsonElement rp) ? rp.GetInt32() : 1,
		};
		(data.Colors, data.Effect, data.Dir) = ParseOefSide(main);
		if (root.TryGetProperty("Background", out JsonElement bg)) // viền ngoài
			(data.BackColors, data.BackEffect, data.BackDir) = ParseOefSide(bg);
		return data;
	}

	private static (Color[] Colors, int Effect, int Dir) ParseOefSide(JsonElement o)
	{
		int eff = o.TryGetProperty("Effect", out JsonElement e) ? e.GetInt32() : 0;
		int dir = o.TryGetProperty("Dir", out JsonElement d) ? d.GetInt32() : 0;
		Color[] list = Array.Empty<Color>();
		if (o.TryGetProperty("Colors", out JsonElement cs) && cs.ValueKind == JsonValueKind.Array)
		{
			var tmp = new List<Color>(cs.GetArrayLength());
			foreach (JsonElement s in cs.EnumerateArray())
				tmp.Add(ParseOefColor(s.GetString()));
			list = tmp.ToArray();
		}
		return (list, eff, dir);
	}

	/// <summary>Chuỗi màu: "a,r,g,b" / "r,g,b" hoặc tên màu.</summary>
	private static Color ParseOefColor(string? s)
	{
		if (string.IsNullOrWhiteSpace(s))
			return Color.Black;
		string[] p = s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
		if (p.Length is 3 or 4)
		{
			var n = new int[p.Length];
			bool ok = true;
			for (int i = 0; i < p.Length && ok; ++i)
				ok = int.TryParse(p[i], out n[i]);
			if (ok && p.Length == 3)
				return Color.FromArgb(255, Clamp(n[0]), Clamp(n[1]), Clamp(n[2]));
			if (ok)
				return Color.FromArgb(Clamp(n[0]), Clamp(n[1]), Clamp(n[2]), Clamp(n[3]));
		}
		try { return Color.FromName(s.Trim()); } catch { return Color.Black; } // tên màu; không khớp → màu rỗng
	}

	private static int Clamp(int c) => Math.Clamp(c, 0, 255);

	/// <summary>Nhân màu với hệ số sáng.</summary>
	private static Color Scale(Color c, double k) => Color.FromArgb(
		Byte(c.R / 255f * (float)k), Byte(c.G / 255f * (float)k), Byte(c.B / 255f * (float)k));

	/// <summary>Kênh màu 0..1 → 0..255 (làm tròn).</summary>
	private static byte Byte(float c) => (byte)Math.Clamp((int)(c * 255f + 0.5f), 0, 255);

	/// <summary>Tính màu cho từng LED: trả <c>chỉ số LED → màu</c>.
	/// Tham số lấy từ <see cref="MagicFxRegistry.Parameters(MagicFxKind)"/> với <see cref="MagicFxKind.Border"/>.
	/// <para>Nguồn ("src"): 0 = tự vẽ mẫu; 1 = <b>Theo file</b> (<c>Border/&lt;file&gt;</c>).</para></summary>
	public static Dictionary<int, Color> Evaluate(IReadOnlyList<int> leds,
		IReadOnlyDictionary<string, string> values, Func<string, ColorPalette> palettes, double t, double brightness = 1.0)
	{
		var res = new Dictionary<int, Color>();
		int n = leds.Count;
		if (n == 0)
			return res;
		IReadOnlyList<FxParam> ps = MagicFxRegistry.Parameters(MagicFxKind.Border);
		var fill = new FxValues(values, ps, palettes);
		long slot = (long)Math.Round(t);
		double dir = fill.Index("dir") == 0 ? 1.0 : -1.0; // hướng chạy chung cho mọi kiểu
		double op = Math.Clamp(fill.Num("opacity") / 100.0, 0, 1) * Math.Clamp(brightness, 0, 1);
		if (fill.Index("src") == 1) // Theo file
		{
			string? path = StoredFile(values);
			OefData? oef = LoadOef(path);
			if (oef == null || oef.Colors.Length == 0)
				return res;
			int style = Math.Clamp(fill.Index("runstyle"), 0, 9);
			int emptyDir = fill.Index("dir") == 0 ? 2 : 1;
			int emptyStep = (int)Math.Floor(t * Math.Max(0, fill.Num("speed")) * 0.1);
			Color[] cols = PatternBuilder.BuildFrame(path!, oef, style, emptyDir, emptyStep);
			int cl = cols.Length;
			if (cl == 0)
				return res;
			for (int i = 0; i < n; i++)
				res[leds[i]] = Scale(cols[i % cl], op);
			return res;
		}
		ColorSel sel = fill.GetColorSel("color"), head = fill.GetColorSel("head");
		int pattern = fill.Index("pattern");
		bool rainbow = fill.Flag("rainbow");
		bool neg = dir < 0;
		double hl = n > 0 ? Math.Clamp(fill.Num("headlen") / n, 0, 1) : 0; // chiều dài đầu, quy đổi theo số LED
		double cycle = t * fill.Num("speed") * 0.005;
		float op2 = (float)op;
		for (int i = 0; i < n; i++)
		{
			double u = (neg ? (n - 1 - i) : i) / (double)n;
			(bool on, bool head) lit = PatternMath.IsLit(pattern, u, cycle, hl);
			if (!lit.on)
				continue;
			Color cc;
			if (lit.head)
				cc = fill.GetPalette("head").Resolve(head, slot); // phần đầu — dùng lựa chọn màu riêng
			else if (rainbow)
			{
				(float hr, float hg, float hb) = FxCanvas.Hsv((float)((double)i / n * 360.0 + slot * 2.0), 1f, 1f);
				cc = Color.FromArgb(Byte(hr), Byte(hg), Byte(hb));
			}
			else
				cc = fill.GetPalette("color").ResolveObject(sel, i, slot);
			res[leds[i]] = Color.FromArgb(Byte(cc.R / 255f * op2), Byte(cc.G / 255f * op2), Byte(cc.B / 255f * op2));
		}
		return res;
	}
}
