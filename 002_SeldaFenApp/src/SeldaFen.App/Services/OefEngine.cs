using static SeldaFen.App.Services.BorderLedFx;
using System.Drawing;

namespace SeldaFen.App.Services;

/// <summary>
/// Dựng và cache các frame của hiệu ứng OEF: main và back là 2 mảng cycle riêng
/// theo hiệu ứng con và hướng, sau đó hợp nhất từng frame.
/// </summary>
internal static class OefEngine
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keys hold the file key, layer, effect and direction but no colours, so one fileKey must
    /// always come with the same colours. Cached lists and their arrays are shared, so callers must
    /// not modify them.
    /// </summary>
    private static readonly Dictionary<string, List<Color[]>> Cache = new();

    /// <summary>
    /// Frame hợp nhất tại step (mod count): merge element-wise, main ≈ tối
    /// (sum &lt; 5) thì lấy back.
    /// </summary>
    public static Color[] MergedFrame(string fileKey, OefData oef, int mainEffect, int mainDir, int step)
    {
        // Main and back use separate keys ("|M|" and "|B|"), so the same effect and direction on
        // both layers never share an entry.
        var mainF = Frames(fileKey + "|M|" + mainEffect + "|" + mainDir, oef.Colors, mainEffect, mainDir);
        var backF = Frames(fileKey + "|B|" + oef.BackEffect + "|" + oef.BackDir, oef.BackColors, oef.BackEffect, oef.BackDir);
        if (mainF.Count == 0) return Array.Empty<Color>();
        Color[] main = mainF[Mod(step, mainF.Count)];
        // Back is ignored unless its LED count matches main. Every frame of one build has the same
        // length, so checking the first is enough. When back is skipped, the cached array itself
        // is returned.
        if (backF.Count == 0 || backF[0].Length != main.Length) return main;
        // Both layers use the same step with their own frame counts, so they drift: with 10 main
        // and 4 back frames, step 13 shows main frame 3 and back frame 1.
        return Merge(main, backF[Mod(step, backF.Count)]);
    }

    /// <summary>
    /// C# % keeps the sign of a, so the extra + n brings negative steps into range: Mod(-1, 5) = 4.
    /// </summary>
    private static int Mod(int a, int n) => ((a % n) + n) % n;

    /// <summary>Danh sách frame theo key, lấy từ cache hoặc dựng mới (cache tối đa ~256 mục).</summary>
    private static List<Color[]> Frames(string key, Color[] colors, int effect, int dir)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
        }
        // Build runs outside the lock, so two threads may build the same key; the later one
        // overwrites an equal list.
        List<Color[]> built = Build(colors, effect, dir);
        lock (Gate)
        {
            // The check runs before inserting, so the cache holds at most 257 entries and then
            // starts over empty.
            if (Cache.Count > 256) Cache.Clear();
            Cache[key] = built;
        }
        return built;
    }

    private static Color[] Merge(Color[] main, Color[] back)
    {
        Color[] c = new Color[main.Length];
        for (int k = 0; k < main.Length; k++)
        {
            // Near-black main pixels count as transparent: (1, 1, 2) sums to 4 and shows back,
            // while (0, 0, 5) keeps main.
            c[k] = main[k].R + main[k].G + main[k].B < 5 ? back[k] : main[k];
        }
        return c;
    }

    private static Color[] Black(int n)
    {
        Color[] c = new Color[n];
        Array.Fill(c, Color.Black);
        return c;
    }

    private static List<Color[]> Build(Color[] c, int effect, int dir)
    {
        int n = c.Length;
        var frames = new List<Color[]>();
        // An empty strip still yields one empty frame, so Build never returns an empty list.
        if (n == 0) { frames.Add(Array.Empty<Color>()); return frames; }
        // Direction 0 gives a single static frame for every effect.
        if (dir == 0) { frames.Add((Color[])c.Clone()); return frames; }
        // Effect 9 blinks between the colours and black for any nonzero direction.
        if (effect == 9) { frames.Add((Color[])c.Clone()); frames.Add(Black(n)); return frames; }
        // Any nonzero direction other than 1 runs the right-hand variant.
        bool left = dir == 1;
        switch (effect)
        {
            case 0: return left ? RollLeft(c) : RollRight(c);
            case 1: return left ? GoLeftOn(c) : GoRightOn(c);
            case 2: return left ? GoLeftOff(c) : GoRightOff(c);
            case 3: return left ? GoLeftOnOff(c) : GoRightOnOff(c);
            case 4: return left ? ChangeColorLeft(c) : ChangeColorRight(c);
            case 5: return left ? MergeLeft(c) : MergeRight(c);
            case 6: return left ? OverLeft(c) : OverRight(c);
            case 7: return left ? MergeOverLeft(c) : MergeOverRight(c);
            // For effect 8 the direction chooses lighting up or darkening from the centre, not a
            // side.
            case 8: return left ? CenterOn(c) : CenterOff(c);
        }
        // Unknown effect numbers fall back to the static frame.
        return new List<Color[]> { (Color[])c.Clone() };
    }

    /// <summary>Cuộn phải: mỗi bước LED i lấy LED i-1, LED cuối quay về LED 0.</summary>
    private static List<Color[]> RollRight(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]> { (Color[])cin.Clone() };
        // Only n - 1 shifts are added because the n-th would equal the first frame: [A,B,C] gives
        // [A,B,C], [C,A,B], [B,C,A].
        for (int i = 0; i < n - 1; i++)
        {
            Color[] matrix = (Color[])f[f.Count - 1].Clone();
            Color tmp = matrix[n - 1];
            // Copying from the end backwards reads each element before it is overwritten.
            for (int k = n; k > 1; k--) matrix[k - 1] = matrix[k - 2];
            matrix[0] = tmp;
            f.Add(matrix);
        }
        return f;
    }

    /// <summary>Cuộn trái: mỗi bước LED i lấy LED i+1, LED 0 quay về LED cuối.</summary>
    private static List<Color[]> RollLeft(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]> { (Color[])cin.Clone() };
        // [A,B,C] gives [A,B,C], [B,C,A], [C,A,B].
        for (int i = 0; i < n - 1; i++)
        {
            Color[] matrix = (Color[])f[f.Count - 1].Clone();
            Color tmp = matrix[0];
            for (int k = 0; k < n - 1; k++) matrix[k] = matrix[k + 1];
            matrix[n - 1] = tmp;
            f.Add(matrix);
        }
        return f;
    }

    /// <summary>Dải màu trượt vào từ trái, phần chưa tới giữ BLACK.</summary>
    private static List<Color[]> GoRightOn(Color[] cin)
    {
        int n = cin.Length;
        int end = n - 1;
        var f = new List<Color[]>();
        for (int cnt = 0; cnt < n; cnt++)
        {
            Color[] m = new Color[n];
            int x = 0;
            // Frame cnt shows the last cnt + 1 colours at the start, with K for black: [A,B,C]
            // gives [C,K,K], [B,C,K], [A,B,C].
            for (int k = 0; k < cnt + 1; k++) m[x++] = cin[end - cnt + k];
            for (int k = cnt + 1; k < n; k++) m[x++] = Color.Black;
            f.Add(m);
        }
        return f;
    }

    /// <summary>Dải màu trượt vào từ phải, phần chưa tới giữ BLACK; frame cuối = màu gốc.</summary>
    private static List<Color[]> GoLeftOn(Color[] cin)
    {
        int n = cin.Length;
        int top = n - 1;
        var f = new List<Color[]>();
        // [A,B,C] gives [K,K,A], [K,A,B], [A,B,C].
        for (int i = top; i >= 0; i--)
        {
            Color[] m = new Color[n];
            int x = 0;
            for (int k = 0; k < i; k++) m[x++] = Color.Black;
            for (int k = i; k < n; k++) m[x++] = cin[k - i];
            f.Add(m);
        }
        return f;
    }

    /// <summary>Đẩy phải, LED 0 nhận BLACK; frame cuối toàn BLACK.</summary>
    private static List<Color[]> GoRightOff(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]> { (Color[])cin.Clone() };
        for (int step = 0; step < n - 1; step++)
        {
            Color[] m = (Color[])f[f.Count - 1].Clone();
            for (int k = n; k > 1; k--) m[k - 1] = m[k - 2];
            m[0] = Color.Black;
            f.Add(m);
        }
        // The shifts end with only cin[0] lit at the far end, so this extra frame makes n + 1
        // frames ending dark: [A,B,C], [K,A,B], [K,K,A], [K,K,K].
        f.Add(Black(n));
        return f;
    }

    /// <summary>Đẩy trái, LED cuối nhận BLACK; frame cuối toàn BLACK.</summary>
    private static List<Color[]> GoLeftOff(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]> { (Color[])cin.Clone() };
        for (int step = 0; step < n - 1; step++)
        {
            Color[] m = (Color[])f[f.Count - 1].Clone();
            for (int k = 0; k < n - 1; k++) m[k] = m[k + 1];
            m[n - 1] = Color.Black;
            f.Add(m);
        }
        // [A,B,C] gives [A,B,C], [B,C,K], [C,K,K], [K,K,K].
        f.Add(Black(n));
        return f;
    }

    private static List<Color[]> GoRightOnOff(Color[] cin)
    {
        int n = cin.Length;
        var f = GoRightOn(cin);
        // Pushing starts from the last "on" frame, which equals the input, and adds no all-black
        // frame. For n = 3 this gives 5 frames ending [K,K,A].
        for (int step = 0; step < n - 1; step++)
        {
            Color[] m = (Color[])f[f.Count - 1].Clone();
            for (int k = n; k > 1; k--) m[k - 1] = m[k - 2];
            m[0] = Color.Black;
            f.Add(m);
        }
        return f;
    }

    private static List<Color[]> GoLeftOnOff(Color[] cin)
    {
        int n = cin.Length;
        // For n = 3 this gives 5 frames ending [C,K,K].
        var f = GoLeftOn(cin);
        for (int step = 0; step < n - 1; step++)
        {
            Color[] m = (Color[])f[f.Count - 1].Clone();
            for (int k = 0; k < n - 1; k++) m[k] = m[k + 1];
            m[n - 1] = Color.Black;
            f.Add(m);
        }
        return f;
    }

    private static List<Color[]> ChangeColorLeft(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]>();
        // There is one solid frame per colour, starting with cin[0]; the right-hand variant starts
        // from the last colour.
        for (int col = 0; col < n; col++)
        {
            Color[] m = new Color[n];
            for (int k = 0; k < n; k++) m[k] = cin[col];
            f.Add(m);
        }
        return f;
    }

    private static List<Color[]> ChangeColorRight(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]>();
        for (int col = n - 1; col >= 0; col--)
        {
            Color[] m = new Color[n];
            for (int k = 0; k < n; k++) m[k] = cin[col];
            f.Add(m);
        }
        return f;
    }

    /// <summary>
    /// Gộp sang trái: phần đầu BLACK, phần sau giữ màu gốc; một LED màu chạy
    /// qua vùng BLACK rồi dừng ở cuối vùng đó.
    /// </summary>
    private static List<Color[]> MergeLeft(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]>();
        // This makes n(n+1)/2 frames, and each travelling LED stops on its own position: [A,B,C]
        // gives [C,K,K], [K,C,K], [K,K,C], [B,K,C], [K,B,C], [A,B,C].
        for (int cnt = 0; cnt < n; cnt++)
        {
            int black = n - cnt;
            for (int pos = 0; pos < black; pos++)
            {
                Color[] m = new Color[n];
                for (int k = 0; k < black; k++) m[k] = Color.Black;
                for (int k = black; k < n; k++) m[k] = cin[k];
                m[pos] = cin[black - 1];
                f.Add(m);
            }
        }
        return f;
    }

    /// <summary>
    /// Gộp sang phải: phần đầu giữ màu gốc, phần sau BLACK; một LED màu chạy
    /// từ cuối dải về đầu vùng BLACK.
    /// </summary>
    private static List<Color[]> MergeRight(Color[] cin)
    {
        int n = cin.Length;
        int top = n - 1;
        var f = new List<Color[]>();
        int notblack = 0;
        // notblack always equals top - cnt: [A,B,C] gives [K,K,A], [K,A,K], [A,K,K], [A,K,B],
        // [A,B,K], [A,B,C].
        for (int cnt = top; cnt >= 0; cnt--)
        {
            for (int pos = top; pos >= top - cnt; pos--)
            {
                Color[] m = new Color[n];
                int x = 0;
                for (int k = 0; k < notblack; k++) m[x++] = cin[k];
                for (int k = top; k >= notblack; k--) m[x++] = Color.Black;
                m[pos] = cin[notblack];
                f.Add(m);
            }
            notblack++;
        }
        return f;
    }

    /// <summary>
    /// Xếp chồng sang phải: cột nguồn từ phải (left = n-1-cnt), phần trước
    /// left giữ màu gốc, phần sau BLACK; LED nguồn chạy từ left về cuối dải.
    /// </summary>
    private static List<Color[]> OverRight(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]>();
        // This is filling in reverse over n(n+1)/2 frames: [A,B,C] gives [A,B,C], [A,B,K],
        // [A,K,B], [A,K,K], [K,A,K], [K,K,A].
        for (int cnt = 0; cnt < n; cnt++)
        {
            int left = (n - 1) - cnt;
            for (int nrow = 0; nrow <= cnt; nrow++)
            {
                int cut = left + nrow;
                Color[] m = new Color[n];
                int x = 0;
                for (int k = 0; k < left; k++) m[x++] = cin[k];
                for (int k = left; k < n; k++) m[x++] = Color.Black;
                m[cut] = cin[left];
                f.Add(m);
            }
        }
        return f;
    }

    /// <summary>
    /// Xếp chồng sang trái: cột nguồn từ trái (left tăng), phần đến left là
    /// BLACK; LED nguồn chạy từ left về LED 0.
    /// </summary>
    private static List<Color[]> OverLeft(Color[] cin)
    {
        int n = cin.Length;
        var f = new List<Color[]>();
        // [A,B,C] gives [A,B,C], [K,B,C], [B,K,C], [K,K,C], [K,C,K], [C,K,K].
        for (int cnt = 0; cnt < n; cnt++)
        {
            int left = cnt;
            for (int nrow = cnt; nrow >= 0; nrow--)
            {
                int cut = nrow;
                Color[] m = new Color[n];
                int x = 0;
                for (int k = 0; k <= cnt; k++) m[x++] = Color.Black;
                for (int k = cnt + 1; k < n; k++) m[x++] = cin[k];
                m[cut] = cin[left];
                f.Add(m);
            }
        }
        return f;
    }

    private static List<Color[]> MergeOverRight(Color[] cin)
    {
        // Fill then empty, giving n(n+1) frames per cycle.
        var f = MergeRight(cin);
        f.AddRange(OverRight(cin));
        return f;
    }

    private static List<Color[]> MergeOverLeft(Color[] cin)
    {
        var f = MergeLeft(cin);
        f.AddRange(OverLeft(cin));
        return f;
    }

    private static List<Color[]> CenterOn(Color[] cin)
    {
        int n = cin.Length;
        int mid = n / 2;
        bool even = n % 2 == 0;
        // The sequence opens on black, and for even n the cnt = 0 frame is black too. n = 4 lights
        // LEDs 1–2, then all; n = 5 lights LED 2, then 1–3, then all. That is mid + 2 frames in
        // total.
        var f = new List<Color[]> { Black(n) };
        for (int cnt = 0; cnt <= mid; cnt++)
        {
            Color[] m = Black(n);
            if (even)
            {
                for (int k = 0; k < cnt; k++)
                {
                    Put(m, cin, k + mid);
                    Put(m, cin, mid - k - 1);
                }
            }
            else
            {
                for (int k = 0; k < cnt + 1; k++)
                {
                    Put(m, cin, k + mid);
                    Put(m, cin, mid - k);
                }
            }
            f.Add(m);
        }
        return f;
    }

    private static List<Color[]> CenterOff(Color[] cin)
    {
        int n = cin.Length;
        int mid = n / 2;
        bool even = n % 2 == 0;
        // The sequence starts on black, shows full colours, then darkens from both ends. For odd n
        // the first step already turns off both ends: n = 5 gives black, LEDs 0 and 4 off, only
        // LED 2 lit, then all off.
        var f = new List<Color[]> { Black(n) };
        for (int cnt = 0; cnt <= mid; cnt++)
        {
            Color[] m = (Color[])cin.Clone();
            if (even)
            {
                for (int k = 0; k < cnt; k++)
                {
                    Off(m, k);
                    Off(m, n - k - 1);
                }
            }
            else
            {
                for (int k = 0; k < cnt + 1; k++)
                {
                    Off(m, k);
                    Off(m, n - k - 1);
                }
            }
            f.Add(m);
        }
        return f;
    }

    /// <summary>
    /// Indexes outside the strip are ignored instead of throwing.
    /// </summary>
    private static void Put(Color[] dst, Color[] src, int i) { if ((uint)i < (uint)dst.Length) dst[i] = src[i]; }
    private static void Off(Color[] dst, int i) { if ((uint)i < (uint)dst.Length) dst[i] = Color.Black; }
}
