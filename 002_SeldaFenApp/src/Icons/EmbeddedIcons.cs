/*
 * Builds icons from this assembly's manifest resources. Each resource is read once into a byte
 * cache keyed by name, and every call creates a new Icon from those bytes.
 */
namespace Icons;

using WFIcon = System.Drawing.Icon;

/// <summary>
/// Icons loaded from embedded resources; falls back to a copy of the system application icon.
/// </summary>
internal static class EmbeddedIcons
{
    static readonly Dictionary<string, byte[]?> Cache = new();

    public static WFIcon AppIcon() => Icon("app.ico");

    public static WFIcon MapIcon() => Icon("map.ico");

    static WFIcon Icon(string name)
    {
        if (!Cache.TryGetValue(name, out var bytes))
        {
            bytes = Extract(name);
            // Null is cached too, so a missing or unreadable resource is never retried and keeps
            // yielding a clone of the system application icon.
            Cache[name] = bytes;
        }

        return bytes != null ? new WFIcon(new MemoryStream(bytes)) : (WFIcon)SystemIcons.Application.Clone();
    }

    static byte[]? Extract(string name)
    {
        try
        {
            using var s = typeof(EmbeddedIcons).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            using var mem = new MemoryStream();
            s.CopyTo(mem);
            return mem.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
