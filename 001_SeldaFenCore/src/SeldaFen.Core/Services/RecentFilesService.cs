/*
 * Keeps a capped list of recently opened paths, newest first, stored in a text file with one path
 * per line. The constructor picks the store file (by default recent.txt in a SeldaFen folder under
 * the user's application data) and loads it. Add and Remove each rewrite the file and then raise
 * Changed. Read and write errors are ignored, so the list still works in memory when the file
 * can't be used.
 */
namespace SeldaFen.Core.Services;

/// <summary>
/// Keeps the most-recently-opened project paths on disk, most recent first.
/// </summary>
public sealed class RecentFilesService
{
    private readonly string _storePath;
    private readonly int _max;
    private readonly List<string> _items = new();

    public RecentFilesService(string? storePath = null, int max = 10)
    {
        _max = max;
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SeldaFen", "recent.txt");
        Load();
    }

    public IReadOnlyList<string> Items => _items;

    public event Action? Changed;

    public void Add(string path)
    {
        // The path is turned into a full path before the case-insensitive removal, so relative and
        // absolute forms of the same file end up as one entry at the front.
        path = Path.GetFullPath(path);
        _items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _items.Insert(0, path);
        // For example, with _max 10 and 11 items, the oldest item, at index 10, is dropped.
        if (_items.Count > _max) _items.RemoveRange(_max, _items.Count - _max);
        Save();
        Changed?.Invoke();
    }

    public void Remove(string path)
    {
        // The path is not turned into a full path here, so it only matches an entry stored in that
        // exact full-path form.
        _items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Save();
        Changed?.Invoke();
    }

    private void Load()
    {
        try
        {
            // Lines read from the file are not cut to _max or checked for duplicates.
            if (File.Exists(_storePath))
                _items.AddRange(File.ReadAllLines(_storePath)
                    .Where(l => !string.IsNullOrWhiteSpace(l)));
        }
        catch { /* corrupt store — start fresh */ }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
            File.WriteAllLines(_storePath, _items);
        }
        catch { /* non-fatal */ }
    }
}
