using System.Reflection;

namespace SeldaFen.App.Services;

/// <summary>
/// Central place for the build identifier shown in the UI, read from the
/// executing assembly's version.
/// </summary>
public static class AppVersion
{
    public static Version Value
        => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Returns the fourth component (Revision), not Version.Build.
    /// </summary>
    public static int Build => Value.Revision;

    /// <summary>
    /// The build string the UI displays, e.g. <c>V1.0.38 + 38</c>.
    /// </summary>
    public static string Display
    {
        get
        {
            var v = Value;
            return $"V{v.Major}.{v.Minor}.{v.Build} + {v.Revision}";
        }
    }
}
