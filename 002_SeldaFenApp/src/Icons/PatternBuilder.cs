/*
 * Turns a colour palette into a looping list of LED frames and picks the frame for a given tick.
 * BuildFrame asks GetFrames for two lists, one for the front effect and one for the back layer,
 * and lets near-black front LEDs show the back frame. GetFrames builds missing lists with
 * MakeFrames and keeps them in a cache that is shared and locked. MakeFrames picks one of the S_
 * generators by effect and direction, and those build their frames from the small helpers at the
 * end.
 */
using System.Drawing;
using SeldaFen.App.Services;

namespace Icons;

/// <summary>
/// Builds per-tick LED frames for a strip effect. Frame lists are cached
/// per key so repeated ticks reuse them.
/// </summary>
internal static class PatternBuilder
{
    private const int EffRotate = 0;
    private const int EffEnter = 1;
    private const int EffExit = 2;
    private const int EffPass = 3;
    private const int EffCycle = 4;
    private const int EffStack = 5;
    private const int EffUnstack = 6;
    private const int EffStackUnstack = 7;
    private const int EffCenter = 8;
    private const int EffIdle = 9;

    /// <summary>One LED frame for the given effect and tick. LEDs that are
    /// black in the effect frame show the back-layer effect instead.</summary>
    public static Color[] BuildFrame(
        string key, BorderLedFx.OefData fx, int effect, int dir, int tick)
    {
        // The layer tag, effect and direction are added to the caller's key, so the front and back
        // lists of one key are cached apart.
        var masks = GetFrames($"{key}|M|{effect}|{dir}", fx.Colors, effect, dir);
        var backs = GetFrames($"{key}|B|{fx.BackEffect}|{fx.BackDir}", fx.BackColors, fx.BackEffect, fx.BackDir);
        if (masks.Count == 0) return Array.Empty<Color>();
        // The tick wraps around the list length, so with 6 frames tick 7 shows frame 1 and tick -1
        // shows frame 5.
        var m = masks[Mod(tick, masks.Count)];
        // The back layer is merged only when its frames have the same LED count as the front
        // frame; otherwise the front frame is returned as it is.
        if (backs.Count == 0 || backs[0].Length != m.Length) return m;
        return MergeOverBlack(m, backs[Mod(tick, backs.Count)]);
    }

    /// <summary>
    /// Remainder kept in 0..n-1 even for negative a: Mod(-1, 4) = ((-1 % 4) + 4) % 4 = 3.
    /// </summary>
    private static int Mod(int a, int n) => ((a % n) + n) % n;

    // ------------------------------------------------------------------
    // Frame cache
    // ------------------------------------------------------------------
    private static readonly object _frameCacheLock = new();
    private static readonly Dictionary<string, List<Color[]>> _frameCache = new();

    /// <summary>All frames of the selected effect. <paramref name="key"/>
    /// already carries the effect and direction, so different effects never
    /// collide.</summary>
    private static List<Color[]> GetFrames(string key, Color[] colors, int effect, int dir)
    {
        // Frames are built outside the lock, so two threads missing the same key may both build
        // it; the later store replaces the earlier one.
        lock (_frameCacheLock)
            if (_frameCache.TryGetValue(key, out var hit)) return hit;

        var frames = MakeFrames(colors, effect, dir);
        lock (_frameCacheLock)
        {
            // The whole cache is dropped at once when it holds more than 256 lists.
            if (_frameCache.Count > 256) _frameCache.Clear();
            _frameCache[key] = frames;
        }
        return frames;
    }

    /// <summary>Blend a frame with its back-layer frame: a black LED lets
    /// the back layer show, anything not black keeps its own colour.</summary>
    private static Color[] MergeOverBlack(Color[] mask, Color[] back)
    {
        var result = new Color[mask.Length];
        for (int i = 0; i < mask.Length; i++)
            result[i] = mask[i].R + mask[i].G + mask[i].B < 5 ? back[i] : mask[i];
        return result;
    }

    /// <summary>Solid-black frame of <paramref name="len"/> LEDs.</summary>
    private static Color[] BlackFrame(int len)
    {
        var result = new Color[len];
        for (int i = 0; i < len; i++) result[i] = Color.Black;
        return result;
    }

    /// <summary>Frame list for one effect over the palette. Direction 0 is a
    /// still frame, direction 1 selects the first variant of each effect.</summary>
    private static List<Color[]> MakeFrames(Color[] palette, int effect, int dir)
    {
        int N = palette.Length;
        var result = new List<Color[]>();
        // An empty palette still yields one empty frame, so the list is never empty.
        if (N == 0) { result.Add(Array.Empty<Color>()); return result; }
        // Direction 0 gives one still copy of the palette whatever the effect is.
        if (dir == 0) { result.Add((Color[])palette.Clone()); return result; }
        // Idle blinks between the palette and all black for any non-zero direction.
        if (effect == EffIdle)
        { result.Add((Color[])palette.Clone()); result.Add(BlackFrame(N)); return result; }

        // Direction 1 picks the first variant in each case, and any other non-zero value picks the
        // second.
        bool sl = dir == 1;
        switch (effect)
        {
            case EffRotate:       result = sl ? S_RotL(palette)        : S_RotR(palette);        break;
            case EffEnter:        result = sl ? S_EnterLeft(palette)   : S_EnterRight(palette);  break;
            case EffExit:         result = sl ? S_ExitLeft(palette)    : S_ExitRight(palette);   break;
            case EffPass:         result = sl ? S_PassLeft(palette)    : S_PassRight(palette);   break;
            case EffCycle:        result = sl ? S_CycleUp(palette)     : S_CycleDown(palette);   break;
            case EffStack:        result = sl ? S_StackRight(palette)  : S_StackLeft(palette);   break;
            case EffUnstack:      result = sl ? S_UnstackLeft(palette) : S_UnstackRight(palette); break;
            case EffStackUnstack: result = sl ? S_StackRightUnstackLeft(palette) : S_StackLeftUnstackRight(palette); break;
            case EffCenter:       result = sl ? S_CenterIn(palette)    : S_CenterOut(palette);   break;
            default:              result.Add((Color[])palette.Clone()); break;
        }
        return result;
    }

    // ----- rotate ----------------------------------------------------------
    private static List<Color[]> S_RotL(Color[] p)
    { int N = p.Length; var f = new List<Color[]> { (Color[])p.Clone() };
      // Each frame is the previous one rotated left by one LED, giving N frames: [A,B,C], [B,C,A],
      // [C,A,B]. S_RotR gives [A,B,C], [C,A,B], [B,C,A].
      for (int i = 0; i < N - 1; i++) { var n = (Color[])f[^1].Clone(); var first = n[0]; for (int k = 0; k < N - 1; k++) n[k] = n[k + 1]; n[N - 1] = first; f.Add(n); }
      return f; }
    private static List<Color[]> S_RotR(Color[] p)
    { int N = p.Length; var f = new List<Color[]> { (Color[])p.Clone() };
      for (int i = 0; i < N - 1; i++) { var n = (Color[])f[^1].Clone(); var last = n[N - 1]; for (int k = N - 1; k > 0; k--) n[k] = n[k - 1]; n[0] = last; f.Add(n); }
      return f; }

    // ----- enter / exit / pass (palette slides over a black strip) ---------
    private static List<Color[]> S_EnterRight(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // Frame n shows the last n+1 palette colours at the left end: [C,_,_], [B,C,_], [A,B,C].
      for (int n = 0; n < N; n++) { var m = BlackFrame(N); for (int i = 0; i <= n; i++) m[i] = p[N - 1 - n + i]; f.Add(m); }
      return f; }
    private static List<Color[]> S_EnterLeft(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // The palette enters from the right end instead: [_,_,A], [_,A,B], [A,B,C].
      for (int s = N - 1; s >= 0; s--) { var m = BlackFrame(N); for (int i = s; i < N; i++) m[i] = p[i - s]; f.Add(m); }
      return f; }
    private static List<Color[]> S_ExitRight(Color[] p)
    { int N = p.Length; var f = new List<Color[]> { (Color[])p.Clone() };
      // Gives N+1 frames: the palette, then N-1 shifts, then black, as in [A,B,C], [_,A,B],
      // [_,_,A], [_,_,_].
      for (int i = 0; i < N - 1; i++) f.Add(ShiftRight(f[^1]));
      f.Add(BlackFrame(N)); return f; }
    private static List<Color[]> S_ExitLeft(Color[] p)
    { int N = p.Length; var f = new List<Color[]> { (Color[])p.Clone() };
      for (int i = 0; i < N - 1; i++) f.Add(ShiftLeft(f[^1]));
      f.Add(BlackFrame(N)); return f; }
    private static List<Color[]> S_PassRight(Color[] p)
    { var f = S_EnterRight(p);
      // Gives 2N-1 frames that end with one LED still lit ([_,_,A] for three colours); no
      // all-black frame is added.
      for (int i = 0; i < p.Length - 1; i++) f.Add(ShiftRight(f[^1]));
      return f; }
    private static List<Color[]> S_PassLeft(Color[] p)
    { var f = S_EnterLeft(p);
      for (int i = 0; i < p.Length - 1; i++) f.Add(ShiftLeft(f[^1]));
      return f; }

    // ----- cycle (whole strip takes one palette colour per frame) ----------
    private static List<Color[]> S_CycleUp(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      for (int i = 0; i < N; i++) f.Add(Fill(N, p[i]));
      return f; }
    private static List<Color[]> S_CycleDown(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      for (int i = N - 1; i >= 0; i--) f.Add(Fill(N, p[i]));
      return f; }

    // ----- stack / unstack (one LED travels at a time) ---------------------
    private static List<Color[]> S_StackRight(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // For each s, p[s-1] walks from LED 0 to slot s-1 beside the settled p[s..], giving N(N+1)/2
      // frames: [C,_,_], [_,C,_], [_,_,C], [B,_,C], [_,B,C], [A,B,C].
      for (int s = N; s > 0; s--) for (int pos = 0; pos < s; pos++)
      { var m = BlackFrame(N); for (int i = s; i < N; i++) m[i] = p[i]; m[pos] = p[s - 1]; f.Add(m); }
      return f; }
    private static List<Color[]> S_StackLeft(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // Here p[s] walks in from the right end to slot s beside the fixed p[0..s-1]: [_,_,A],
      // [_,A,_], [A,_,_], [A,_,B], [A,B,_], [A,B,C].
      for (int s = 0; s < N; s++) for (int pos = N - 1; pos >= s; pos--)
      { var m = BlackFrame(N); for (int i = 0; i < s; i++) m[i] = p[i]; m[pos] = p[s]; f.Add(m); }
      return f; }
    private static List<Color[]> S_UnstackRight(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // Here p[s] walks from its slot to the right end while p[0..s-1] stay: [A,B,C], [A,B,_],
      // [A,_,B], [A,_,_], [_,A,_], [_,_,A].
      for (int s = N - 1; s >= 0; s--) for (int pos = s; pos < N; pos++)
      { var m = BlackFrame(N); for (int i = 0; i < s; i++) m[i] = p[i]; m[pos] = p[s]; f.Add(m); }
      return f; }
    private static List<Color[]> S_UnstackLeft(Color[] p)
    { int N = p.Length; var f = new List<Color[]>();
      // Here p[s] walks from its slot to LED 0 while p[s+1..] stay, ending with p[N-1] alone at
      // the left end.
      for (int s = 0; s < N; s++) for (int pos = s; pos >= 0; pos--)
      { var m = BlackFrame(N); for (int i = s + 1; i < N; i++) m[i] = p[i]; m[pos] = p[s]; f.Add(m); }
      return f; }
    private static List<Color[]> S_StackLeftUnstackRight(Color[] p)
    { var f = S_StackLeft(p); f.AddRange(S_UnstackRight(p)); return f; }
    private static List<Color[]> S_StackRightUnstackLeft(Color[] p)
    { var f = S_StackRight(p); f.AddRange(S_UnstackLeft(p)); return f; }

    // ----- center (reveal from / hide towards the middle) ------------------
    private static List<Color[]> S_CenterIn(Color[] p)
    { int N = p.Length; int h = N / 2; bool even = N % 2 == 0;
      var f = new List<Color[]> { BlackFrame(N) };
      for (int k = 0; k <= h; k++)
      { var m = BlackFrame(N); int count = even ? k : k + 1;
        for (int i = 0; i < count; i++) { Set(m, p, h + i); Set(m, p, even ? h - i - 1 : h - i); }
        f.Add(m); }
      return f; }
    private static List<Color[]> S_CenterOut(Color[] p)
    { int N = p.Length; int h = N / 2; bool even = N % 2 == 0;
      var f = new List<Color[]> { BlackFrame(N) };
      for (int k = 0; k <= h; k++)
      { var m = (Color[])p.Clone(); int count = even ? k : k + 1;
        for (int i = 0; i < count; i++) { Clear(m, i); Clear(m, N - i - 1); }
        f.Add(m); }
      return f; }

    private static Color[] ShiftRight(Color[] src)
    { var n = (Color[])src.Clone(); for (int k = n.Length - 1; k > 0; k--) n[k] = n[k - 1]; n[0] = Color.Black; return n; }
    private static Color[] ShiftLeft(Color[] src)
    { var n = (Color[])src.Clone(); for (int k = 0; k < n.Length - 1; k++) n[k] = n[k + 1]; n[n.Length - 1] = Color.Black; return n; }
    private static Color[] Fill(int N, Color c)
    { var m = new Color[N]; for (int i = 0; i < N; i++) m[i] = c; return m; }
    /// <summary>
    /// Casting to uint turns a negative index into a very large value, so one comparison rejects
    /// both sides of the range.
    /// </summary>
    private static void Set(Color[] m, Color[] p, int i) { if ((uint)i < (uint)m.Length) m[i] = p[i]; }
    private static void Clear(Color[] m, int i) { if ((uint)i < (uint)m.Length) m[i] = Color.Black; }
}
