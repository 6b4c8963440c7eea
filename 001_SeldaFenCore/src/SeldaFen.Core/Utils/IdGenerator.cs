namespace SeldaFen.Core.Utils;

/// <summary>
/// Allocates monotonic ids.
/// </summary>
public sealed class IdGenerator
{
    private int _next;

    public IdGenerator(int start = 1) => _next = start;

    public int Next() => _next++;
    /// <summary>
    /// Last id issued. Before any Next call it equals start - 1.
    /// </summary>
    public int Current => _next - 1;

    /// <summary>Ensures future ids are above a seen id.</summary>
    public void EnsureAbove(int id)
    {
        // For example, seeing id 7 while _next is 3 makes the next id 8.
        if (id >= _next) _next = id + 1;
    }
}
