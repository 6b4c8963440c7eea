/*
 * Drives MapEditorViewModel the way the viewport does. Positions are chosen in world units and
 * converted to screen coordinates through the view model's own camera. They are then fed in as
 * pointer moves, presses and releases, along with keys and commands. Helpers place loose LEDs
 * directly on the map, draw wires with the Line tool, and read back positions, the selection and a
 * text snapshot of all pixels, ports and groups. Each job ends in UndoRedo, which leaves the map
 * in the redone state, so later steps in the same test build on that state rather than on the
 * original.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SeldaFen.App.Rendering;
using SeldaFen.App.ViewModels;
using SeldaFen.Core.Commands;
using SeldaFen.Core.Models;
using SeldaFen.Core.Tools;

namespace SeldaFen.Tests.Core;

/// <summary>
/// Các việc của trình sửa MAP, chạy qua MapEditorViewModel như khung nhìn (frmViewport) gọi nó:
/// chuột theo toạ độ màn hình qua camera, phím, lệnh; mỗi việc kết thúc bằng undo/redo.
/// </summary>
public class MapEditorJobsTests
{
    // khung nhìn 800×600, zoom 2, tâm (100, 50): toạ độ màn hình khác hẳn toạ độ thế giới
    private static MapEditorViewModel NewVm()
    {
        var vm = new MapEditorViewModel();
        vm.SetViewport(800, 600);
        vm.Camera.Target = new Vector2(100, 50);
        vm.Camera.SetZoom(2f);
        vm.Settings.DefaultPixelSpacing = 20;   // khác mặc định 35: số LED cho thấy khoảng cách của map được dùng
        return vm;
    }

    private static Vector2 Scr(MapEditorViewModel vm, float x, float y) => vm.Camera.WorldToScreen(new Vector2(x, y));

    private static void Hover(MapEditorViewModel vm, float x, float y, bool shift = false)
    {
        var s = Scr(vm, x, y);
        // No button is held, so the active tool only sees the pointer position. Tools such as
        // Paste and MirrorH build their preview from this before any press.
        vm.PointerMove(s.X, s.Y, PointerButton.None, shift, false, false);
    }

    private static void Click(MapEditorViewModel vm, float x, float y, bool shift = false)
    {
        // Hovering first puts the tool at the target before the press, matching a real mouse that
        // moves onto a spot and then clicks.
        Hover(vm, x, y, shift);
        var s = Scr(vm, x, y);
        vm.PointerDown(s.X, s.Y, PointerButton.Left, shift, false, false);
        vm.PointerUp(s.X, s.Y, PointerButton.Left, shift, false, false);
    }

    /// <summary>Kéo chuột trái qua vài bước; <paramref name="atEnd"/> chạy khi còn giữ nút ở điểm cuối.</summary>
    private static void Drag(MapEditorViewModel vm, float x0, float y0, float x1, float y1, Action? atEnd = null)
    {
        // Both ends are converted once. The drag is then sent as four moves at 25%, 50%, 75% and
        // 100% of the way, so the last move lands exactly on the end point.
        Vector2 a = Scr(vm, x0, y0), b = Scr(vm, x1, y1);
        vm.PointerDown(a.X, a.Y, PointerButton.Left, false, false, false);
        for (int i = 1; i <= 4; i++)
        {
            var s = Vector2.Lerp(a, b, i / 4f);
            vm.PointerMove(s.X, s.Y, PointerButton.Left, false, false, false);
        }
        // atEnd runs with the button still down. It is used to read the live preview or to send
        // RotateQuarter in the middle of a move.
        atEnd?.Invoke();
        vm.PointerUp(b.X, b.Y, PointerButton.Left, false, false, false);
    }

    /// <summary>Vẽ một dây LED bằng công cụ Line rồi về Select; trả về id port mới.</summary>
    private static int Line(MapEditorViewModel vm, float x0, float y0, float x1, float y1)
    {
        vm.SetActiveTool(ToolType.DrawLine);
        Drag(vm, x0, y0, x1, y1);
        vm.ReturnToSelect();
        // The new port is taken to be the one with the highest id.
        return vm.Map.Ports.Max(p => p.Id);
    }

    /// <summary>
    /// xy holds x,y pairs, so (0,0, 40,0) gives two pixels. They are created on the map model
    /// directly rather than through a tool.
    /// </summary>
    private static int[] Loose(MapEditorViewModel vm, params float[] xy) =>
        Enumerable.Range(0, xy.Length / 2).Select(i => vm.Map.CreatePixel(new Vector2(xy[2 * i], xy[2 * i + 1])).Id).ToArray();

    private static Vector2[] Pos(MapEditorViewModel vm, IEnumerable<int> ids) => ids.Select(id => vm.Map.GetPixel(id)!.Position).ToArray();

    /// <summary>
    /// Sorting makes comparisons independent of the order in which SelectedIds returns ids.
    /// </summary>
    private static int[] Sel(MapEditorViewModel vm) => vm.Map.SelectedIds.OrderBy(i => i).ToArray();

    private static void Near(IEnumerable<Vector2> expected, IEnumerable<Vector2> actual)
    {
        var e = expected.ToArray();
        var a = actual.ToArray();
        Assert.Equal(e.Length, a.Length);
        for (int i = 0; i < e.Length; i++)
            Assert.True(Vector2.Distance(e[i], a[i]) < 0.01f, $"[{i}] {e[i]} != {a[i]}");
    }

    private static Vector2[] V(params float[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new Vector2(xy[2 * i], xy[2 * i + 1])).ToArray();

    /// <summary>Ảnh chụp toàn bộ bản đồ (pixel, port, nhóm) để so trước/sau undo, redo và nạp file.</summary>
    private static string Snap(PixelMap m) =>
        string.Join(";", m.Pixels.OrderBy(p => p.Id).Select(p => $"{p.Id}@{p.X:0.###},{p.Y:0.###}/{p.PortId}#{p.Index}g{p.GroupId}"))
        + "|" + string.Join(";", m.Ports.OrderBy(p => p.Id).Select(p => $"{p.Id}:{p.Number}:{p.Name}:{p.LedType}:{p.ColorOrder}:[{string.Join(",", p.PixelIds)}]"))
        + "|" + string.Join(";", m.Groups.OrderBy(g => g.Id).Select(g => $"{g.Id}:{g.Color}:[{string.Join(",", g.PixelIds.OrderBy(i => i))}]"));

    /// <summary>Việc vừa làm đã đổi bản đồ; Ctrl+Z trả về đúng <paramref name="before"/>, Ctrl+Y làm lại đúng như cũ.</summary>
    private static void UndoRedo(MapEditorViewModel vm, string before, int steps = 1)
    {
        var after = Snap(vm.Map);
        // Requiring a change first catches a job that did nothing, since undoing a no-op would
        // pass trivially.
        Assert.NotEqual(before, after);
        // steps lets a job that records several undo entries be walked back completely before all
        // of them are redone.
        for (int i = 0; i < steps; i++) vm.Undo();
        Assert.Equal(before, Snap(vm.Map));
        for (int i = 0; i < steps; i++) vm.Redo();
        Assert.Equal(after, Snap(vm.Map));
    }

    [Fact]
    public void Select_ClickShiftRubberBand_MoveRotateQuarter_GizmoScaleAndRotate()
    {
        var vm = NewVm();
        int[] px = Loose(vm, 0, 0, 40, 0, 80, 0, 0, 40);
        var abc = px.Take(3).ToArray();

        // px are (0,0), (40,0), (80,0) and (0,40). A plain click replaces the selection and
        // Shift-click adds to it. The band from (-20,-20) to (90,20) takes the three LEDs on y = 0
        // but not (0,40).
        Click(vm, 0, 0);
        Assert.Equal(new[] { px[0] }, Sel(vm));
        Click(vm, 40, 0, shift: true);
        Assert.Equal(new[] { px[0], px[1] }, Sel(vm));
        Drag(vm, -20, -20, 90, 20);   // khung chọn trái → phải
        Assert.Equal(abc, Sel(vm));

        // kéo một LED đang chọn: cả vùng chọn dời theo
        var before = Snap(vm.Map);
        // Only the grabbed LED is under the pointer, yet all three selected LEDs move by (0,10).
        // The unselected px[3] stays at (0,40).
        Drag(vm, 40, 0, 40, 10);
        Near(V(0, 10, 40, 10, 80, 10, 0, 40), Pos(vm, px));
        UndoRedo(vm, before);

        // đang kéo thì quay 90° quanh tâm vùng đang kéo
        before = Snap(vm.Map);
        // By the end of the drag the row sits at y = 20 with centre (40,20). The quarter turn
        // sends (0,20) to (40,-20) and (80,20) to (40,60).
        Drag(vm, 40, 10, 40, 20, () => vm.SendKey(ToolKey.RotateQuarter));
        Near(V(40, -20, 40, 20, 40, 60), Pos(vm, abc));
        UndoRedo(vm, before);

        // gizmo: khung = vùng chọn nới nửa đường kính LED (6): nắm Top ở y = 66, neo Bottom ở y = -26
        before = Snap(vm.Map);
        // The Bottom edge stays at -26, so each y maps to -26 + 2·(y + 26): -20 → -14, 20 → 66 and
        // 60 → 146, with x untouched.
        Drag(vm, 40, 66, 40, 158);   // kéo cao gấp đôi
        Near(V(40, -14, 40, 66, 40, 146), Pos(vm, abc));
        UndoRedo(vm, before);

        // nắm xoay nằm trên Top 26 px màn hình (13 đơn vị ở zoom 2); kéo một phần tư vòng theo chiều kim đồng hồ quanh (40, 66)
        before = Snap(vm.Map);
        // The scaled LEDs span -14..146, so the box spans -20..152 with centre y 66. The handle is
        // therefore at 152 + 13 = 165. Dragging from (40,165) to (139,66) turns the arm from
        // straight up to straight right, sending (40,-14) to (-40,66). px[3] is not selected and
        // keeps its place.
        Drag(vm, 40, 165, 139, 66);
        Near(V(-40, 66, 40, 66, 120, 66), Pos(vm, abc));
        Near(V(0, 40), Pos(vm, new[] { px[3] }));
        UndoRedo(vm, before);
    }

    [Theory]
    [InlineData(ToolType.DrawLine, 100f, 0f, 6, 1, 20f, 0f)]
    [InlineData(ToolType.DrawRectangle, 100f, 60f, 16, 6, 100f, 20f)]
    [InlineData(ToolType.DrawCircle, 40f, 0f, 13, 0, 40f, 0f)]
    [InlineData(ToolType.FillRectH, 100f, 60f, 24, 6, 100f, 20f)]
    [InlineData(ToolType.RasterH, 100f, 60f, 24, 6, 0f, 20f)]
    [InlineData(ToolType.FillRectV, 100f, 60f, 24, 6, 20f, 20f)]
    [InlineData(ToolType.RasterV, 100f, 60f, 24, 6, 20f, 40f)]
    public void DrawTools_DragMakesOnePortAtMapSpacing(ToolType tool, float x1, float y1, int count, int k, float kx, float ky)
    {
        var vm = NewVm();
        vm.SetActiveTool(tool);
        var before = Snap(vm.Map);

        // The preview count is checked while the button is still held, before PointerUp commits
        // the wire.
        Drag(vm, 0, 0, x1, y1, () => Assert.Equal(count, vm.Overlay.PreviewPixels.Count));

        var port = Assert.Single(vm.Map.Ports);
        Assert.Equal(count, vm.Map.PixelCount);
        // Index must run 0..count-1 in wire order, so the port list and each pixel agree on its
        // place along the wire.
        Assert.Equal(Enumerable.Range(0, count), port.PixelIds.Select(id => vm.Map.GetPixel(id)!.Index));
        Near(new[] { new Vector2(kx, ky) }, Pos(vm, new[] { port.PixelIds[k] }));
        Assert.Equal(port.PixelIds.OrderBy(i => i), Sel(vm));   // dây vừa vẽ được chọn
        UndoRedo(vm, before);
    }

    [Fact]
    public void RadialBurst_ThreeClicksAndCtrlWheel_MakeOnePortPerRay()
    {
        var vm = NewVm();
        vm.SetActiveTool(ToolType.RadialBurst);
        Click(vm, 0, 0);    // tâm
        Click(vm, 20, 0);   // bán kính trong
        Hover(vm, 80, 0);
        var s = Scr(vm, 80, 0);
        // Four Ctrl+wheel notches of -120 take the ray count from 12 to 8. Each ray runs from
        // radius 20 to 80 at spacing 20, giving LEDs at 20, 40, 60 and 80, hence 8 × 4 preview
        // LEDs.
        for (int i = 0; i < 4; i++) vm.Wheel(s.X, s.Y, -120, ctrl: true);   // 12 → 8 tia
        Assert.Equal(8 * 4, vm.Overlay.PreviewPixels.Count);
        // The snapshot is taken after the centre and inner clicks, so the outer click alone
        // creates all eight ports and a single undo removes them.
        var before = Snap(vm.Map);

        Click(vm, 80, 0);   // bán kính ngoài

        Assert.Equal(8, vm.Map.Ports.Count);
        Assert.All(vm.Map.Ports, p => Assert.Equal(4, p.PixelCount));
        // Positive y is up in world space, so the first ray holds (0,20) through (0,80).
        var first = vm.Map.Ports.OrderBy(p => p.Id).First();   // tia đầu thẳng lên, từ trong ra ngoài
        Near(V(0, 20, 0, 40, 0, 60, 0, 80), Pos(vm, first.PixelIds));
        UndoRedo(vm, before);
    }

    [Fact]
    public void AddPoint_ConnectPorts_SplitPort()
    {
        var vm = NewVm();
        int[] loose = Loose(vm, 0, 0, 20, 0, 40, 0);
        vm.SetActiveTool(ToolType.AddPoint);
        // With AddPoint, clicking existing loose LEDs chains them into one wire in click order.
        Click(vm, 0, 0);
        Click(vm, 20, 0);
        var before = Snap(vm.Map);
        Click(vm, 40, 0);
        var a = Assert.Single(vm.Map.Ports).Id;
        Assert.Equal(loose, vm.Map.GetPort(a)!.PixelIds);
        UndoRedo(vm, before, steps: 2);   // LED chưa nối: nhận port riêng, rồi nối vào dây (hai bước undo)
        before = Snap(vm.Map);
        // The empty spot 20 past the last LED creates a new pixel instead of hitting one.
        Click(vm, 60, 0);   // chỗ trống: LED mới nối vào cuối dây
        Near(V(0, 0, 20, 0, 40, 0, 60, 0), Pos(vm, vm.Map.GetPort(a)!.PixelIds));
        UndoRedo(vm, before);

        // This line from (0,-40) to (20,-40) gives two LEDs at spacing 20.
        int b = Line(vm, 0, -40, 20, -40);
        var bPixels = vm.Map.GetPort(b)!.PixelIds.ToArray();
        var aPixels = vm.Map.GetPort(a)!.PixelIds.ToArray();
        vm.SetActiveTool(ToolType.ConnectPorts);
        before = Snap(vm.Map);
        // Port a now holds four LEDs, (0,0) to (60,0), because the redo kept the appended one.
        // Clicking a and then b appends b's pixels after a's and removes b.
        Click(vm, 0, 0);
        Click(vm, 0, -40);
        Assert.Null(vm.Map.GetPort(b));
        Assert.Equal(aPixels.Concat(bPixels), vm.Map.GetPort(a)!.PixelIds);
        UndoRedo(vm, before);

        vm.SetActiveTool(ToolType.SplitPort);
        before = Snap(vm.Map);
        // (40,0) is the third LED of the merged wire. It and everything after it, including b's
        // two LEDs, move to a new port, while a keeps the first two.
        Click(vm, 40, 0);   // LED thứ 3 mở port mới
        Assert.Equal(aPixels.Take(2), vm.Map.GetPort(a)!.PixelIds);
        var tail = Assert.Single(vm.Map.Ports, p => p.Id != a);
        Assert.Equal(aPixels.Skip(2).Concat(bPixels), tail.PixelIds);
        UndoRedo(vm, before);
    }

    [Fact]
    public void AutoWire_Reverse_MirrorCopyAndShiftInPlace()
    {
        var vm = NewVm();
        int[] px = Loose(vm, 40, 0, 0, 0, 60, 0, 20, 0);
        var byX = new[] { px[1], px[3], px[0], px[2] };
        // Pixels are created out of x order, (40,0), (0,0), (60,0), (20,0), so the order in byX
        // can only come from the wiring walk.
        Drag(vm, -10, -10, 70, 10);
        vm.SetActiveTool(ToolType.AutoWire);
        var before = Snap(vm.Map);
        Click(vm, 0, 0);   // nối theo láng giềng gần nhất từ LED được nhấp
        var port = Assert.Single(vm.Map.Ports).Id;
        Assert.Equal(byX, vm.Map.GetPort(port)!.PixelIds);
        // AutoWire returns to Select after one use.
        Assert.Equal(ToolType.Select, vm.ActiveToolType);
        UndoRedo(vm, before);

        vm.SetActiveTool(ToolType.ReversePort);
        before = Snap(vm.Map);
        // Clicking any LED of the port reverses the whole port; (20,0) is second in the wire.
        Click(vm, 20, 0);
        Assert.Equal(Enumerable.Reverse(byX), vm.Map.GetPort(port)!.PixelIds);
        UndoRedo(vm, before);

        // lật qua trục đứng x = 100: thêm bản sao có port riêng, cùng thứ tự dây
        vm.SetActiveTool(ToolType.MirrorH);
        Hover(vm, 100, 30);
        Assert.Equal(4, vm.Overlay.PreviewPixels.Count);
        before = Snap(vm.Map);
        // Mirroring across x = 100 maps x to 200 - x. The port is reversed at this point because
        // the redo kept the reversal, so its order 60, 40, 20, 0 yields copies at 140, 160, 180,
        // 200 in the same wire order.
        Click(vm, 100, 30);
        Assert.Equal(8, vm.Map.PixelCount);
        var copy = Assert.Single(vm.Map.Ports, p => p.Id != port);
        Near(V(140, 0, 160, 0, 180, 0, 200, 0), Pos(vm, copy.PixelIds));
        Assert.Equal(ToolType.Select, vm.ActiveToolType);
        UndoRedo(vm, before);

        // Shift: lật chính các LED gốc qua trục ngang y = 30
        vm.SetActiveTool(ToolType.MirrorV);
        before = Snap(vm.Map);
        // Across y = 30 each y maps to 60 - y. The pixel count stays 8, so no copy is added.
        Click(vm, 0, 30, shift: true);
        Assert.Equal(8, vm.Map.PixelCount);
        Near(V(0, 60, 20, 60, 40, 60, 60, 60), Pos(vm, byX));
        UndoRedo(vm, before);
    }

    [Fact]
    public void CopyPasteGhost_Explode_Delete()
    {
        var vm = NewVm();
        int src = Line(vm, 0, 0, 60, 0);
        // LedType is set directly on the model so the paste can be checked for carrying it over.
        vm.Map.GetPort(src)!.LedType = LedTypes.L2811;
        Drag(vm, -10, -10, 70, 10);

        vm.CopySelected();            // Ctrl+C
        vm.PasteClipboardPreview();   // Ctrl+V
        Hover(vm, 30, 100);
        vm.EscapeToSelect();          // Esc bỏ bóng ma, không dán gì
        // Besides dropping the ghost, Esc leaves the selection empty and adds no pixels.
        Assert.Equal((ToolType.Select, 4, 0), (vm.ActiveToolType, vm.Map.PixelCount, vm.Map.SelectedIds.Count));
        Assert.Null(vm.Overlay.PreviewPixels);
        vm.PasteClipboardPreview();   // Ctrl+V lại: bóng ma theo con trỏ
        Assert.Equal(ToolType.Paste, vm.ActiveToolType);
        Hover(vm, 30, 100);
        // The ghost is centred on the cursor. The source spans x 0..60 at y 0 with centre (30,0),
        // so hovering at (30,100) shifts it by (0,100).
        Near(V(0, 100, 20, 100, 40, 100, 60, 100), vm.Overlay.PreviewPixels);
        var before = Snap(vm.Map);
        Click(vm, 30, 100);
        var paste = Assert.Single(vm.Map.Ports, p => p.Id != src);
        Near(V(0, 100, 20, 100, 40, 100, 60, 100), Pos(vm, paste.PixelIds));
        // The paste is a new port numbered after the existing one, named after the source plus "
        // Copy", and it keeps the source's LED type.
        Assert.Equal(("Port 1 Copy", 2, LedTypes.L2811), (paste.Name, paste.Number, paste.LedType));
        Assert.Equal(paste.PixelIds.OrderBy(i => i), Sel(vm));
        Assert.Equal(ToolType.Select, vm.ActiveToolType);
        UndoRedo(vm, before);

        // The pasted LEDs are still selected after the redo, so the next jobs act on them only.
        var pasted = Sel(vm);
        before = Snap(vm.Map);
        vm.ExplodeSelectionToPorts();   // Ctrl+X
        Assert.All(pasted, id =>
        {
            var own = vm.Map.GetPort(vm.Map.GetPixel(id)!.PortId)!;
            Assert.Equal((1, LedTypes.L2811), (own.PixelCount, own.LedType));
        });
        // Four LEDs end up in four distinct one-LED ports.
        Assert.Equal(4, pasted.Select(id => vm.Map.GetPixel(id)!.PortId).Distinct().Count());
        UndoRedo(vm, before);

        before = Snap(vm.Map);
        vm.DeleteSelected();   // phím Delete
        // Delete removes only the four selected pasted LEDs; the source wire's four remain.
        Assert.Equal(4, vm.Map.PixelCount);
        Assert.All(pasted, id => Assert.Null(vm.Map.GetPixel(id)));
        UndoRedo(vm, before);
    }

    [Fact]
    public void PortEditCreateDelete_GroupUngroup_AlignDistribute()
    {
        var vm = NewVm();
        int p1 = Line(vm, 0, 0, 60, 0);
        int p2 = Line(vm, 0, -40, 60, -40);

        var before = Snap(vm.Map);
        // Setting the number to 5 also renames the port to "Port 5".
        vm.EditPort(p1, 5, LedTypes.L2811, ColorOrder.Grb);
        var e = vm.Map.GetPort(p1)!;
        Assert.Equal((5, "Port 5", LedTypes.L2811, ColorOrder.Grb), (e.Number, e.Name, e.LedType, e.ColorOrder));
        UndoRedo(vm, before);

        var row2 = vm.Map.GetPort(p2)!.PixelIds.ToArray();
        before = Snap(vm.Map);
        // Deleting a port keeps its LEDs on the map as loose pixels.
        vm.DeletePort(p2);
        Assert.Null(vm.Map.GetPort(p2));
        Assert.All(row2, id => Assert.False(vm.Map.GetPixel(id)!.HasPort));
        UndoRedo(vm, before);

        // The redo left port 2 deleted, so the band over y = -40 selects its now loose LEDs, and a
        // new port is built from them.
        Drag(vm, -10, -50, 70, -30);
        before = Snap(vm.Map);
        vm.CreatePortFromSelection();
        var created = vm.Map.GetPort(vm.Map.GetPixel(row2[0])!.PortId)!;
        Assert.Equal(row2.OrderBy(i => i), created.PixelIds.OrderBy(i => i));
        UndoRedo(vm, before);
        var row1 = vm.Map.GetPort(p1)!.PixelIds.ToArray();
        // This takes two LEDs from the middle of port 1 into a new port. Undo must put them back
        // between row1[0] and row1[3] with their old indexes, which the snapshot compares.
        vm.Map.Select(new[] { row1[1], row1[2] });   // hai LED giữa port 1: undo trả chúng về đúng chỗ cũ
        before = Snap(vm.Map);
        vm.CreatePortFromSelection();
        Assert.Equal(new[] { row1[1], row1[2] }, vm.Map.GetPort(vm.Map.GetPixel(row1[1])!.PortId)!.PixelIds);
        UndoRedo(vm, before);

        // The band from y = -50 to 10 selects both rows, eight LEDs in all.
        Drag(vm, -10, -50, 70, 10);
        before = Snap(vm.Map);
        vm.GroupSelected();
        var group = Assert.Single(vm.Map.Groups);
        // The first group takes palette colour 0.
        Assert.Equal(PixelPalette.GroupColor(0), group.Color);
        Assert.Equal(Sel(vm), group.PixelIds.OrderBy(i => i));
        UndoRedo(vm, before);
        before = Snap(vm.Map);
        vm.UngroupSelected();
        Assert.Empty(vm.Map.Groups);
        Assert.All(vm.Map.Pixels, p => Assert.False(p.HasGroup));
        UndoRedo(vm, before);

        // These three loose LEDs lie at y 100..160, away from both rows, so the band selects only
        // them.
        int[] loose = Loose(vm, 0, 100, 10, 150, 30, 160);
        Drag(vm, -20, 85, 40, 170);
        before = Snap(vm.Map);
        vm.Align(AlignMode.Top);   // thế giới hướng lên: Top là Y lớn nhất
        Near(V(0, 160, 10, 160, 30, 160), Pos(vm, loose));
        vm.Undo();
        // After the undo, CenterH moves every y to the middle of the bounds: (100 + 160) / 2 =
        // 130. The before snapshot still predates Top, so UndoRedo checks CenterH alone.
        vm.Align(AlignMode.CenterH);
        Near(V(0, 130, 10, 130, 30, 130), Pos(vm, loose));
        UndoRedo(vm, before);
        before = Snap(vm.Map);
        // DistributeH keeps the outer x values 0 and 30 and spaces the middle one evenly: 0 + (30
        // - 0) / 2 = 15.
        vm.Align(AlignMode.DistributeH);
        Near(V(0, 130, 15, 130, 30, 130), Pos(vm, loose));
        UndoRedo(vm, before);
    }

    [Fact]
    public void NewSaveLoad_RoundTripKeepsMapSettingsAndBackground()
    {
        // A unique temp directory keeps repeated runs apart; it is deleted in finally.
        string dir = Path.Combine(Path.GetTempPath(), $"mapjobs-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        try
        {
            var vm = NewVm();
            vm.Settings.GridSpacing = 10;
            vm.Settings.PixelDiameter = 8;
            int port = Line(vm, 0, 0, 60, 0);
            Line(vm, 0, -40, 40, -40);
            vm.EditPort(port, 3, LedTypes.L2811, ColorOrder.Bgr);
            Drag(vm, -10, -10, 70, 10);
            vm.GroupSelected();
            string png = Path.Combine(dir, "bg.png");
            // A blank 40×20 PNG is enough to give the background a size to save and compare.
            using (var bmp = new Bitmap(40, 20)) bmp.Save(png, ImageFormat.Png);
            vm.ImportBackground(png);
            vm.BackgroundAlpha = 0.5f;
            var bg = vm.Background!;
            var saved = Snap(vm.Map);
            string path = Path.Combine(dir, "map.mqmap");

            vm.Save(path);
            // The title is the file name without its extension.
            Assert.Equal(("map", path), (vm.Title, vm.CurrentPath));

            vm.NewProject();
            Assert.Equal(0, vm.Map.PixelCount);
            Assert.False(vm.HasBackground);
            Assert.Equal("Untitled (unsaved)", vm.Title);

            vm.Load(path);
            Assert.Equal(saved, Snap(vm.Map));
            Assert.Single(vm.Map.Groups);
            // Spacing 20 from NewVm, grid 10 and diameter 8 all come back from the file, so these
            // settings travel with the map.
            Assert.Equal((20f, 10f, 8f), (vm.Settings.DefaultPixelSpacing, vm.Settings.GridSpacing, vm.Settings.PixelDiameter));
            var lb = vm.Background!;
            Assert.Equal((png, bg.Center, bg.Width, bg.Height, 0.5f), (lb.Path, lb.Center, lb.Width, lb.Height, lb.Alpha));
            Assert.Equal(("map", path), (vm.Title, vm.CurrentPath));
            // Loading starts with an empty undo history.
            Assert.False(vm.Commands.CanUndo);

            vm.ImportBackground(png);   // đổi ảnh nền: dự án chưa lưu
            Assert.Equal("*map", vm.Title);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ImportDxf_GhostShowsLeds_ClickPlacesThem()
    {
        // E writes one DXF entity: group 0 with its type, then the given space-separated
        // code/value list, one token per line.
        static string E(string type, string codes) => $"0\n{type}\n{codes.Replace(' ', '\n')}\n";
        string path = Path.Combine(Path.GetTempPath(), $"mapjobs-{Guid.NewGuid():N}.dxf");
        // The entities are a point at (0,0), a line from (0,10) to (20,10), a three-vertex
        // polyline at x = 40 with y 0, 10 and 20, and a circle at (20,20) with radius 5. That
        // makes 1 + 2 + 3 + 1 = 7 LEDs, the circle giving only its centre.
        File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n"
            + E("POINT", "8 0 10 0 20 0 30 0")
            + E("LINE", "10 0 20 10 11 20 21 10")
            + E("LWPOLYLINE", "90 3 70 0 10 40 20 0 10 40 20 10 10 40 20 20")
            + E("CIRCLE", "10 20 20 20 40 5")
            + "0\nENDSEC\n0\nEOF\n");
        try
        {
            var vm = NewVm();
            var result = vm.BeginImportPlacement(path);
            Assert.Equal(7, result.PixelCount);
            Assert.Equal(ToolType.Paste, vm.ActiveToolType);

            // Y giữ nguyên (hướng lên), tâm khung bao đặt dưới con trỏ (100, 50)
            var expected = V(80, 40, 80, 50, 100, 50, 120, 40, 120, 50, 120, 60, 100, 60);
            // The bounds are 0..40 by 0..20 with centre (20,10). Putting that centre under
            // (100,50) adds (80,40) to every point, so, for example, the circle centre (20,20)
            // goes to (100,60).
            Hover(vm, 100, 50);
            Near(expected, vm.Overlay.PreviewPixels);
            var before = Snap(vm.Map);
            Click(vm, 100, 50);

            Near(expected, vm.Map.Pixels.OrderBy(p => p.Id).Select(p => p.Position));
            Assert.Equal(7, vm.Map.Ports.Count);
            // Each placed LED gets its own one-LED port.
            Assert.All(vm.Map.Ports, p => Assert.Equal(1, p.PixelCount));
            Assert.Equal(ToolType.Select, vm.ActiveToolType);
            Assert.Null(vm.Overlay.PreviewPixels);
            UndoRedo(vm, before);
        }
        finally { File.Delete(path); }
    }
}
