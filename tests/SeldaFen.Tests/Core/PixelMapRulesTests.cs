/*
 * Exercises PixelMap without the editor. Pixels are created on a bare map, assigned to ports and
 * groups, and changed through CommandManager commands. Each step, and each undo, is then checked
 * for wire order, per-pixel Index, port numbers, groups and selection. A DXF file is also imported
 * with DxfImporter, and a MapProject is saved and loaded through JsonProjectService.
 */
using SeldaFen.Core.Commands;
using SeldaFen.Core.Importers;
using SeldaFen.Core.Models;
using SeldaFen.Core.Services;

namespace SeldaFen.Tests.Core;

/// <summary>Quy tắc của PixelMap: thứ tự port, đánh số lại, undo, hit test, nhập DXF, lưu/nạp JSON.</summary>
public class PixelMapRulesTests
{
    /// <summary>
    /// Pixels are spaced 10 apart along x at the given y, and their ids are returned in creation
    /// order.
    /// </summary>
    private static int[] AddRow(PixelMap map, int count, float y = 0) =>
        Enumerable.Range(0, count).Select(i => map.CreatePixel(new Vector2(i * 10f, y)).Id).ToArray();

    private static int[] Indexes(PixelMap map, Port port) => port.PixelIds.Select(id => map.GetPixel(id)!.Index).ToArray();

    [Fact]
    public void AssignToPort_AppendsInOrder_AndReindexesBothPorts()
    {
        var map = new PixelMap();
        var px = AddRow(map, 5);
        var a = map.CreatePort("A");
        var b = map.CreatePort("B");
        map.AssignToPort(a.Id, new[] { px[0], px[1], px[2] });
        map.AssignToPort(b.Id, new[] { px[3] });

        // px[1] leaves A for B. A closes the gap and reindexes to 0, 1, while B appends the new
        // ids in the order given, after px[3].
        map.AssignToPort(b.Id, new[] { px[4], px[1] });

        Assert.Equal(new[] { px[0], px[2] }, a.PixelIds);
        Assert.Equal(new[] { 0, 1 }, Indexes(map, a));
        Assert.Equal(new[] { px[3], px[4], px[1] }, b.PixelIds);
        Assert.Equal(new[] { 0, 1, 2 }, Indexes(map, b));
        Assert.Equal(b.Id, map.GetPixel(px[1])!.PortId);
        Assert.Equal((0, 2), (b.StartIndex, b.EndIndex));

        // port chưa có được tạo khi gán vào
        map.AssignToPort(42, new[] { px[0] });
        Assert.Equal(new[] { px[0] }, map.GetPort(42)!.PixelIds);
        // Assigning px[0] to port 42 takes it out of A, leaving only px[2].
        Assert.Equal(new[] { px[2] }, a.PixelIds);
    }

    [Fact]
    public void DeletePort_RenumbersLaterPorts_AndUndoRestoresNumbersAndOrder()
    {
        var map = new PixelMap();
        var px = AddRow(map, 6);
        var ports = Enumerable.Range(0, 3).Select(i => map.CreatePort($"P{i}")).ToArray();
        // Each port gets its pair reversed, so P1 holds px[3], px[2]. Undo must therefore restore
        // an order that differs from id order.
        for (int i = 0; i < 3; i++) map.AssignToPort(ports[i].Id, new[] { px[2 * i + 1], px[2 * i] });
        // Ports are numbered 1, 2, 3 in creation order.
        Assert.Equal(new[] { 1, 2, 3 }, ports.Select(p => p.Number));
        var commands = new CommandManager(map);

        commands.Execute(new DeletePortCommand(ports[1].Id));

        Assert.Null(map.GetPort(ports[1].Id));
        // Deleting the middle port moves the third from number 3 to 2. The deleted port's pixels
        // stay on the map without a port.
        Assert.Equal(new[] { 1, 2 }, new[] { ports[0].Number, ports[2].Number });
        Assert.False(map.GetPixel(px[2])!.HasPort);

        commands.Undo();

        var back = map.GetPort(ports[1].Id)!;
        Assert.Equal(new[] { 1, 2, 3 }, new[] { ports[0].Number, back.Number, ports[2].Number });
        Assert.Equal(new[] { px[3], px[2] }, back.PixelIds);
        Assert.Equal(new[] { 0, 1 }, Indexes(map, back));
    }

    [Fact]
    public void DeletePixels_UndoRestoresPortOrderAndGroups()
    {
        var map = new PixelMap();
        var px = AddRow(map, 5);
        var port = map.CreatePort("A");
        map.AssignToPort(port.Id, px);
        var color = new Vector4(0.1f, 0.5f, 0.9f, 1f);
        var group = map.CreateGroup(color);
        map.AddToGroup(group.Id, new[] { px[1], px[3] });
        map.Select(new[] { px[1], px[3] });
        var commands = new CommandManager(map);
        long version = map.Version;

        // The ids are given in reverse order, yet undo still has to put px[1] and px[3] back at
        // positions 1 and 3 of the wire.
        commands.Execute(new DeletePixelsCommand(new[] { px[3], px[1] }));

        Assert.True(map.Version > version);
        Assert.Equal(new[] { px[0], px[2], px[4] }, port.PixelIds);
        Assert.Equal(new[] { 0, 1, 2 }, Indexes(map, port));
        Assert.Null(map.GetGroup(group.Id));   // nhóm hết pixel thì bị bỏ
        // The selection drops the deleted ids, which here were all of it.
        Assert.Empty(map.SelectedIds);

        commands.Undo();

        Assert.Equal(px, port.PixelIds);
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Indexes(map, port));
        // The group comes back with its old id and colour, and its pixels point to it again.
        var restored = map.GetGroup(group.Id)!;
        Assert.Equal(color, restored.Color);
        Assert.Equal(new[] { px[1], px[3] }, restored.PixelIds.OrderBy(i => i));
        Assert.Equal(group.Id, map.GetPixel(px[3])!.GroupId);
    }

    [Fact]
    public void HitTest_ReturnsNearestPixelWithinRadius()
    {
        var map = new PixelMap();
        var px = AddRow(map, 2);   // (0,0) và (10,0)

        // From (6,0), px[1] is 4 away and px[0] is 6, beyond radius 5. From (4,1), px[0] is about
        // 4.1 away and px[1] about 6.1. From (20,0), the nearest pixel is 10 away, so nothing is
        // hit.
        Assert.Equal(px[1], map.HitTest(new Vector2(6, 0), 5)!.Id);
        Assert.Equal(px[0], map.HitTest(new Vector2(4, 1), 5)!.Id);
        Assert.Null(map.HitTest(new Vector2(20, 0), 5));
        Assert.Null(new PixelMap().HitTest(Vector2.Zero, 100));
    }

    [Fact]
    public void DxfImport_ReadsPointsLinesPolylinesCircles_KeepingY()
    {
        // mỗi cặp dòng: mã nhóm rồi giá trị
        static string Entity(string type, string codes) => $"0\n{type}\n{codes.Replace(' ', '\n')}\n";
        string path = Path.Combine(Path.GetTempPath(), $"pixelmap-{Guid.NewGuid():N}.dxf");
        File.WriteAllText(path,
            "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n"
            + Entity("POINT", "8 0 10 1.5 20 2 30 0")
            + Entity("LINE", "10 0 20 0 11 10 21 0")
            + Entity("LWPOLYLINE", "90 3 70 0 10 10 20 0 10 20 20 10 10 30 20 10")
            + Entity("CIRCLE", "10 50 20 50 40 5")
            + Entity("POLYLINE", "66 1 10 0 20 0") + Entity("VERTEX", "10 60 20 0") + Entity("VERTEX", "10 70 20 0")
            + Entity("SEQEND", "8 0")
            + Entity("TEXT", "10 99 20 99 1 label")
            + "0\nENDSEC\n0\nEOF\n");
        try
        {
            // Positions follow file order: the POINT, the LINE ends, the polyline vertices, the
            // circle centre, then the two VERTEX records of the POLYLINE. TEXT yields nothing, and
            // the header entry leaves coordinates unscaled.
            var result = DxfImporter.CreateDefault().Import(path);

            // (10,0) là đầu mút chung của LINE và LWPOLYLINE: chỉ một LED
            var expected = new[]
            {
                new Vector2(1.5f, 2), new Vector2(0, 0), new Vector2(10, 0), new Vector2(20, 10),
                new Vector2(30, 10), new Vector2(50, 50), new Vector2(60, 0), new Vector2(70, 0),
            };
            Assert.Equal(expected.Length, result.PixelCount);
            Assert.Equal(expected, result.Positions);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void JsonProject_SaveLoad_KeepsPortsAndGroupColours()
    {
        var project = new MapProject();
        var map = project.Map;
        var px = AddRow(map, 4);
        var port = map.CreatePort("Port 1");
        port.LedType = LedTypes.L2811;
        port.ColorOrder = ColorOrder.Grb;
        // The wire order px[2], px[0], px[1] differs from id order, so loading must keep the saved
        // list order and rebuild Index 0..2 from it.
        map.AssignToPort(port.Id, new[] { px[2], px[0], px[1] });
        var color = new Vector4(0.25f, 0.5f, 0.75f, 1f);
        var group = map.CreateGroup(color);
        map.AddToGroup(group.Id, new[] { px[0], px[3] });
        string path = Path.Combine(Path.GetTempPath(), $"pixelmap-{Guid.NewGuid():N}.mqmap");
        var service = new JsonProjectService();
        try
        {
            service.Save(project, path);
            // The checks read the map from the loaded project, not the one that was saved.
            var loaded = service.Load(path).Map;

            var lp = loaded.GetPort(port.Id)!;
            Assert.Equal(new[] { px[2], px[0], px[1] }, lp.PixelIds);
            Assert.Equal((LedTypes.L2811, ColorOrder.Grb, 1), (lp.LedType, lp.ColorOrder, lp.Number));
            Assert.Equal(new[] { 0, 1, 2 }, Indexes(loaded, lp));
            var lg = loaded.GetGroup(group.Id)!;
            Assert.Equal(color, lg.Color);
            Assert.Equal(new[] { px[0], px[3] }, lg.PixelIds);
            Assert.Equal(group.Id, loaded.GetPixel(px[3])!.GroupId);
            // id mới không trùng id đã nạp
            Assert.True(loaded.CreatePixel(Vector2.Zero).Id > px.Max());
        }
        finally { File.Delete(path); }
    }
}
