namespace SeldaFen.App.Services;

using Microsoft.Win32;

/// <summary>
/// User preferences stored under HKCU\Software\SeldaFen.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER.
    /// </summary>
    private const string Key = @"Software\SeldaFen";

    public static string? LibraryRoot
    {
        get => GetString("LibraryRoot");
        set => SetString("LibraryRoot", value);
    }

    /// <summary>
    /// Always the exe folder plus EFX, whether or not that folder exists.
    /// </summary>
    public static string DefaultLibraryRoot
        => Path.Combine(AppContext.BaseDirectory, "EFX");

    /// <summary>Resolve the library root honouring dev-time layouts.
    /// Resolution order:
    ///   1. User Browse choice from <see cref="LibraryRoot"/> (registry).
    ///   2. <c>&lt;exe&gt;\EFX</c>                       (deployed layout — install dir next to exe).
    ///   3. <c>&lt;exe parent&gt;\EFX</c>                (dev layout).
    ///   4. <c>&lt;exe&gt;</c>                            (last resort; null when that folder is missing too).
    /// <paramref name="isUserChoice"/> is true only when the result came from
    /// source 1.</summary>
    public static string ResolveLibraryRoot(out bool isUserChoice)
    {
        isUserChoice = false;
        var saved = LibraryRoot;
        // A saved path whose folder no longer exists is ignored, but it stays in the registry.
        if (!string.IsNullOrWhiteSpace(saved) && Directory.Exists(saved))
        {
            isUserChoice = true;
            return saved;
        }
        var exeDir = AppContext.BaseDirectory;
        var deployed = Path.Combine(exeDir, "EFX");
        if (Directory.Exists(deployed)) return deployed;
        // BaseDirectory normally ends with a separator. Without the trim, GetDirectoryName would
        // return the exe folder itself instead of its parent.
        var exeParent = Path.GetDirectoryName(exeDir.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrEmpty(exeParent))
        {
            var dev = Path.Combine(exeParent, "EFX");
            if (Directory.Exists(dev)) return dev;
        }
        // The ! only silences the nullable warning, so callers can still get null here.
        return Directory.Exists(exeDir) ? exeDir : null!;
    }

    public static bool RoundLeds
    {
        get => GetBool("RoundLeds", true);
        set => SetBool("RoundLeds", value);
    }

    /// <summary>
    /// Export write-rate cap in milliseconds per LED relay packet. The default
    /// is 42 ms (≈24 fps).
    /// </summary>
    public static int ExportDelayMs
    {
        get => GetInt("ExportDelayMs", 42);
        set => SetInt("ExportDelayMs", value);
    }

    public static bool ExportPerPortOrder
    {
        get => GetBool("ExportPerPortOrder", true);
        set => SetBool("ExportPerPortOrder", value);
    }

    /// <summary>
    /// Fallback global color-order index used by Export when the selected
    /// port has no per-port order of its own.
    /// </summary>
    public static int ExportUniformOrder
    {
        get => GetInt("ExportUniformOrder", 0);  // 0 = RGB
        set => SetInt("ExportUniformOrder", value);
    }

    /// <summary>Export-side playback speed percent.</summary>
    public static int ExportSpeed
    {
        get => GetInt("ExportSpeed", 100);
        set => SetInt("ExportSpeed", value);
    }

    /// <summary>Export-side brightness percent.</summary>
    public static int ExportBrightness
    {
        get => GetInt("ExportBrightness", 100);
        set => SetInt("ExportBrightness", value);
    }

    /// <summary>Whether the source brightness is baked into the exported
    /// LED data.</summary>
    public static bool ExportBrightnessInData
    {
        get => GetBool("ExportBrightnessInData", true);
        set => SetBool("ExportBrightnessInData", value);
    }

    /// <summary>
    /// Selected board (controller) index used for export.
    /// </summary>
    public static int BoardIndex
    {
        get => GetInt("BoardIndex", 0);
        set => SetInt("BoardIndex", value);
    }

    // Fixed USB identifiers of the controller board; not user-configurable.
    public static int UsbVid     => 0xCCCC;
    public static int UsbPid     => 0xAA55;
    public static int UsbEndpoint => 1;
    public static int UsbInEndpoint => 0x82;

    /// <summary>Read a DWORD setting, falling back to <paramref name="fallback"/> on any
    /// error (key absent, HKCU permission denial, non-int value).</summary>
    private static int GetInt(string name, int fallback)
    {
        try
        {
            // Each read opens the key afresh, so values edited outside the app are seen on the
            // next read.
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Only a DWORD comes back as int, so a string such as "42" or a QWORD falls back.
            return key?.GetValue(name) is int v ? v : fallback;
        }
        catch { return fallback; }
    }

    /// <summary>Write a DWORD setting. Silent on failure.</summary>
    private static void SetInt(string name, int value)
    {
        try
        {
            // CreateSubKey opens the key if it already exists. Failures are swallowed, so a setter
            // may not persist, and the next read returns the old value or the fallback.
            using var key = Registry.CurrentUser.CreateSubKey(Key)!;
            key.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static bool GetBool(string name, bool fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Any nonzero DWORD reads as true.
            return key?.GetValue(name) is int v ? v != 0 : fallback;
        }
        catch { return fallback; }
    }

    private static void SetBool(string name, bool value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key)!;
            key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static string? GetString(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // Non-string values, such as a DWORD, read as null.
            return key?.GetValue(name) as string;
        }
        catch { return null; }
    }

    private static void SetString(string name, string? value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key)!;
            // Null deletes the value, so LibraryRoot reads back null. Deleting an absent value
            // does not throw.
            if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
            else key.SetValue(name, value, RegistryValueKind.String);
        }
        catch { }
    }
}
