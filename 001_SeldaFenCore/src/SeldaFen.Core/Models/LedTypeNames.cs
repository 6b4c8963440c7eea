namespace SeldaFen.Core.Models;

/// <summary>
/// The LED/controller protocol a port is wired for.
/// </summary>
public static class LedTypeNames
{
    /// <summary>
    /// Drops the first character of the enum name, so L1903 displays as "LED 1903".
    /// </summary>
    public static string Display(this LedTypes type) => "LED " + type.ToString()[1..];
}
