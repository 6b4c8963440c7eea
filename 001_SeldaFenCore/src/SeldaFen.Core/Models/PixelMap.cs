using System.Numerics;
using SeldaFen.Core.Utils;
using static SeldaFen.Core.Utils.Geometry;

namespace SeldaFen.Core.Models;

/// <summary>
/// Bản đồ điểm ảnh: pixel, port (chuỗi nối dây có thứ tự), nhóm LED và vùng chọn.
/// Mọi sửa đổi (kể cả vùng chọn và dời tạm khi kéo) tăng <see cref="Version"/>, renderer dựa vào đó
/// để dựng lại hình; <see cref="Changed"/> chỉ phát khi một lệnh đã chạy xong (<see cref="NotifyChanged"/>).
/// </summary>
public sealed class PixelMap
{
    private readonly Dictionary<int, Pixel> _pixels = new();
    private readonly Dictionary<int, Port> _ports = new();
    private readonly Dictionary<int, LedGroup> _groups = new();
    private readonly HashSet<int> _selected = new();
    private readonly IdGenerator _pixelIds = new(), _portIds = new(), _groupIds = new();

    public event Action? Changed;

    public long Version { get; private set; }

    public IReadOnlyCollection<Pixel> Pixels => _pixels.Values;
    public int PixelCount => _pixels.Count;
    public IReadOnlyCollection<Port> Ports => _ports.Values;
    public IReadOnlyCollection<LedGroup> Groups => _groups.Values;
    public IReadOnlyCollection<int> SelectedIds => _selected;

    /// <summary>
    /// This is the only place Changed fires; the mutators only bump Version.
    /// </summary>
    public void NotifyChanged()
    {
        Version++;
        Changed?.Invoke();
    }

    /// <summary>Pixel vừa bị dời trực tiếp (đang kéo): chỉ báo cho renderer vẽ lại.</summary>
    public void TouchGeometry() => Version++;

    public Pixel? GetPixel(int id) => _pixels.TryGetValue(id, out var p) ? p : null;
    public Port? GetPort(int id) => _ports.TryGetValue(id, out var p) ? p : null;
    public LedGroup? GetGroup(int id) => _groups.TryGetValue(id, out var g) ? g : null;

    // -- pixel ----------------------------------------------------------------

    public Pixel CreatePixel(Vector2 pos)
    {
        var pixel = new Pixel { Id = _pixelIds.Next(), X = pos.X, Y = pos.Y };
        _pixels[pixel.Id] = pixel;
        Version++;
        return pixel;
    }

    /// <summary>
    /// Thêm pixel giữ nguyên id (redo, undo, nạp file); id đã có thì bỏ qua. Pixel mang sẵn
    /// <c>PortId</c> của một port đang có được chèn lại vào port đó tại <c>Index</c>; khi nạp file
    /// port chưa có, <see cref="AddExistingPort"/> gắn sau.
    /// </summary>
    public void AddExistingPixel(Pixel pixel)
    {
        // This runs before the duplicate check, so it applies even when the pixel is skipped.
        _pixelIds.EnsureAbove(pixel.Id);
        if (_pixels.ContainsKey(pixel.Id)) return;
        _pixels[pixel.Id] = pixel;
        if (GetPort(pixel.PortId) is { } port)
        {
            // Index is clamped to 0..PixelCount, so 9 into a four-pixel port appends at 4 and -1
            // inserts at 0. Reindex then shifts the pixels after it.
            port.PixelIds.Insert(Math.Min(Math.Max(pixel.Index, 0), port.PixelCount), pixel.Id);
            Reindex(port);
        }
        Version++;
    }

    public void RemovePixel(int id) => RemovePixels(new[] { id });

    /// <summary>Xoá pixel khỏi bản đồ, port (đánh lại Index), nhóm và vùng chọn. Port rỗng vẫn giữ.</summary>
    public void RemovePixels(IEnumerable<int> ids)
    {
        // Ports are collected first so each is filtered and reindexed once, however many of its
        // pixels go. Repeated or unknown ids are skipped.
        var removed = new HashSet<int>();
        var ports = new HashSet<Port>();
        foreach (var id in ids)
        {
            if (!_pixels.TryGetValue(id, out var pixel)) continue;
            if (GetPort(pixel.PortId) is { } port) ports.Add(port);
            DetachFromGroup(pixel);
            // This keeps _selected a subset of _pixels, which SelectionBounds relies on.
            _selected.Remove(id);
            _pixels.Remove(id);
            removed.Add(id);
        }
        foreach (var port in ports)
        {
            port.PixelIds.RemoveAll(removed.Contains);
            Reindex(port);
        }
        Version++;
    }

    // -- port -----------------------------------------------------------------

    /// <summary>Port mới, rỗng; số cổng bằng id (các lệnh redo dựng lại port với <c>Number = Id</c>).</summary>
    public Port CreatePort(string name)
    {
        int id = _portIds.Next();
        // Number starts equal to id; renumbering can later move it.
        var port = new Port { Id = id, Number = id, Name = name };
        _ports[id] = port;
        Version++;
        return port;
    }

    /// <summary>Thêm port giữ nguyên id (thay port cùng id nếu có). <c>PixelIds</c> điền sẵn (nạp file)
    /// được gắn vào các pixel theo thứ tự.</summary>
    public void AddExistingPort(Port port)
    {
        _portIds.EnsureAbove(port.Id);
        // Drops any port already holding this id and unassigns its pixels.
        RemovePort(port.Id);
        _ports[port.Id] = port;
        // The list is copied before Clear; otherwise AssignToPort would read the emptied list.
        var ids = port.PixelIds.ToArray();
        port.PixelIds.Clear();
        AssignToPort(port.Id, ids);
    }

    /// <summary>
    /// Bỏ port; pixel của nó thành chưa nối (hoặc bị xoá với <paramref name="deletePixels"/>,
    /// hoặc chuyển sang port id 0 với <paramref name="moveToPort0"/>). <paramref name="renumber"/> lấp chỗ
    /// trống: các port có số lớn hơn lùi xuống một.
    /// </summary>
    public void RemovePort(int portId, bool renumber = false, bool deletePixels = false, bool moveToPort0 = false)
    {
        if (!_ports.TryGetValue(portId, out var port)) return;
        _ports.Remove(portId);
        var ids = port.PixelIds.ToArray();
        foreach (var id in ids)
            if (GetPixel(id) is { } pixel && pixel.PortId == portId)
            {
                // Only pixels still pointing to this port are cleared; a pixel claimed by another
                // port keeps it.
                pixel.PortId = Pixel.Unassigned;
                pixel.Index = 0;
            }
        // ids was copied before the pixels were detached, so these calls see the full list.
        if (deletePixels) RemovePixels(ids);
        else if (moveToPort0) AssignToPort(0, ids);
        // Removing number 3 of 1..5 turns 4 and 5 into 3 and 4; lower numbers stay.
        if (renumber)
            foreach (var other in _ports.Values)
                if (other.Number > port.Number) other.Number--;
        Version++;
    }

    /// <summary>
    /// Nối các pixel vào cuối port theo thứ tự cho trước; mỗi pixel rời port cũ, cả hai port được
    /// đánh lại <c>Index</c> từ 0. Port chưa có thì tạo (số = id, tên "Port id").
    /// </summary>
    public void AssignToPort(int portId, IEnumerable<int> orderedPixelIds)
    {
        // A missing port is created here, so callers may pass an id that does not exist yet.
        if (GetPort(portId) is not { } port)
        {
            _portIds.EnsureAbove(portId);
            port = new Port { Id = portId, Number = portId, Name = $"Port {portId}" };
            _ports[portId] = port;
        }

        // Unknown pixel ids are dropped, and duplicates keep their first position.
        var moved = orderedPixelIds.Where(_pixels.ContainsKey).Distinct().ToList();
        var movedSet = new HashSet<int>(moved);
        var touched = new HashSet<Port> { port };
        foreach (var id in moved)
            if (GetPort(_pixels[id].PortId) is { } old) touched.Add(old);
        // The target port is included, so pixels already in it move to the end in the given order:
        // port [1,2,3] assigned [1] becomes [2,3,1].
        foreach (var old in touched) old.PixelIds.RemoveAll(movedSet.Contains);
        port.PixelIds.AddRange(moved);
        foreach (var t in touched) Reindex(t);
        Version++;
    }

    /// <summary>Đảo chiều dữ liệu của port (gọi hai lần là như cũ).</summary>
    public void ReversePort(int portId)
    {
        if (GetPort(portId) is not { } port) return;
        port.PixelIds.Reverse();
        Reindex(port);
        Version++;
    }

    /// <summary>
    /// This sets PortId as well as Index, so every pixel a port lists points back to that port.
    /// </summary>
    private void Reindex(Port port)
    {
        for (int i = 0; i < port.PixelIds.Count; i++)
            if (GetPixel(port.PixelIds[i]) is { } pixel)
            {
                pixel.PortId = port.Id;
                pixel.Index = i;
            }
    }

    // -- nhóm LED -------------------------------------------------------------

    public LedGroup CreateGroup(Vector4 color)
    {
        var group = new LedGroup { Id = _groupIds.Next(), Color = color };
        _groups[group.Id] = group;
        Version++;
        return group;
    }

    /// <summary>Tạo nhóm với id này nếu chưa có, nếu có thì đặt màu.</summary>
    public void EnsureGroup(int id, Vector4 color)
    {
        if (GetGroup(id) is { } group) { group.Color = color; Version++; }
        else AddExistingGroup(new LedGroup { Id = id, Color = color });
    }

    /// <summary>Thêm nhóm giữ nguyên id; <c>PixelIds</c> điền sẵn (nạp file) được gắn vào pixel.</summary>
    public void AddExistingGroup(LedGroup group)
    {
        _groupIds.EnsureAbove(group.Id);
        _groups[group.Id] = group;
        var ids = group.PixelIds.ToArray();
        group.PixelIds.Clear();
        AddToGroup(group.Id, ids);
    }

    /// <summary>Đưa pixel vào nhóm, rời nhóm cũ (nhóm cũ hết pixel thì bị bỏ).</summary>
    public void AddToGroup(int groupId, IEnumerable<int> pixelIds)
    {
        // A missing group is created with the default colour.
        if (GetGroup(groupId) is not { } group)
        {
            _groupIds.EnsureAbove(groupId);
            group = new LedGroup { Id = groupId };
            _groups[groupId] = group;
        }
        // The set stops the same id from being added twice.
        var members = new HashSet<int>(group.PixelIds);
        foreach (var id in pixelIds)
        {
            if (GetPixel(id) is not { } pixel) continue;
            // This may delete the old group if it becomes empty.
            if (pixel.GroupId != groupId) DetachFromGroup(pixel);
            pixel.GroupId = groupId;
            if (members.Add(id)) group.PixelIds.Add(id);
        }
        Version++;
    }

    /// <summary>Giải tán nhóm; pixel vẫn giữ nguyên.</summary>
    public void RemoveGroup(int id)
    {
        if (!_groups.TryGetValue(id, out var group)) return;
        foreach (var pid in group.PixelIds)
            if (GetPixel(pid) is { } pixel) pixel.GroupId = Pixel.Unassigned;
        _groups.Remove(id);
        Version++;
    }

    /// <summary>
    /// An emptied group is removed from the map, so callers that restore groups must keep its
    /// colour themselves.
    /// </summary>
    private void DetachFromGroup(Pixel pixel)
    {
        if (GetGroup(pixel.GroupId) is { } old)
        {
            old.PixelIds.Remove(pixel.Id);
            if (old.PixelCount == 0) _groups.Remove(old.Id);
        }
        pixel.GroupId = Pixel.Unassigned;
    }

    // -- vùng chọn ------------------------------------------------------------

    public void Select(IEnumerable<int> ids, bool add = false)
    {
        // Version bumps even when nothing changes.
        if (!add) ClearSelection();
        // Missing ids are ignored; IsSelected mirrors membership in _selected.
        foreach (var id in ids)
            if (GetPixel(id) is { } pixel && _selected.Add(id)) pixel.IsSelected = true;
        Version++;
    }

    public void Select(int id, bool add = false) => Select(new[] { id }, add);

    public void Deselect(IEnumerable<int> ids)
    {
        foreach (var id in ids)
            if (_selected.Remove(id) && GetPixel(id) is { } pixel) pixel.IsSelected = false;
        Version++;
    }

    public void Deselect(int id) => Deselect(new[] { id });

    public void ClearSelection()
    {
        foreach (var id in _selected)
            if (GetPixel(id) is { } pixel) pixel.IsSelected = false;
        _selected.Clear();
        Version++;
    }

    // -- truy vấn hình học -----------------------------------------------------

    /// <summary>Pixel gần <paramref name="world"/> nhất trong bán kính, hoặc null.</summary>
    public Pixel? HitTest(Vector2 world, float radius)
    {
        Pixel? best = null;
        // The squared radius shrinks to the best hit so far, and on an equal distance the later
        // pixel wins. Radius 5 starts at 25.
        float bestSq = radius * radius;
        foreach (var pixel in _pixels.Values)
        {
            float d = Vector2.DistanceSquared(pixel.Position, world);
            if (d <= bestSq) { bestSq = d; best = pixel; }
        }
        return best;
    }

    public Bounds ContentBounds() => BoundsOf(_pixels.Values.Select(p => p.Position));

    /// <summary>
    /// This indexes without a lookup and relies on _selected holding only live ids.
    /// </summary>
    public Bounds SelectionBounds() => BoundsOf(_selected.Select(id => _pixels[id].Position));

    public IEnumerable<Pixel> InRect(Bounds area) => _pixels.Values.Where(p => area.Contains(p.Position));

    /// <summary>
    /// "Đảo" của pixel cho SelectTool: mọi pixel của port nó nối vào (chuỗi dây liền), hoặc chỉ nó
    /// khi chưa nối. Nhóm LED chỉ để tô màu nên không tính.
    /// </summary>
    public int[] IslandOf(int pixelId)
    {
        if (GetPixel(pixelId) is not { } pixel) return Array.Empty<int>();
        // Returns a copy, so callers may change the map while iterating over it.
        return GetPort(pixel.PortId) is { } port ? port.PixelIds.ToArray() : new[] { pixel.Id };
    }
}
