/*
 * Tests for the map editor window and its diagram exporters. The first two tests open a real
 * frmMap, find controls by walking the control tree, and act through tool buttons, synthetic mouse
 * events on the GL view, or the view model's pointer calls. A line drawn this way must survive a
 * save and reopen, and a port edit in PortEditorForm must reach the model, the list row and undo.
 * The third test needs no window and checks the PNG's size and colours and the port numbers in the
 * PDF.
 */
using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Rendering;
using SeldaFen.App.ViewModels;
using SeldaFen.Core.Models;
using SeldaFen.Core.Tools;

namespace SeldaFen.Tests.Map;

/// <summary>Cửa sổ MAP (Xvfb): vẽ bằng nút công cụ, lưu/mở lại, sửa cổng qua PortEditorForm; sơ đồ PNG/PDF.</summary>
public class MapEditorTests
{
    /// <summary>
    /// Yields every descendant control depth-first, parent before its children, so nested
    /// toolstrips and dialog fields are found.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single throws unless exactly one toolbar button carries this tool type in its Tag.
    /// </summary>
    private static ToolStripButton ToolButton(Form f, ToolType type) =>
        All(f).OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripButton>()).Single(b => Equals(b.Tag, type));

    /// <summary>Gửi sự kiện chuột vào khung GL như người dùng kéo chuột trái.</summary>
    private static void Drag(Control gl, Point from, Point to)
    {
        // The mouse handlers are protected, so reflection calls them as the window would.
        void Raise(string name, MouseButtons b, Point p) =>
            gl.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(gl, [new MouseEventArgs(b, 1, p.X, p.Y, 0)]);
        // One move between down and up means the stroke runs straight from one point to the other.
        Raise("OnMouseDown", MouseButtons.Left, from);
        Raise("OnMouseMove", MouseButtons.Left, to);
        Raise("OnMouseUp", MouseButtons.Left, to);
    }

    private static frmMap Open()
    {
        var f = new frmMap();
        // DoEvents lets queued load and layout messages run before the test touches controls.
        f.Show();
        Application.DoEvents();
        return f;
    }

    private static void DrawLine(MapEditorViewModel vm, float x0, float x1, float y)
    {
        vm.SetActiveTool(ToolType.DrawLine);
        vm.PointerDown(x0, y, PointerButton.Left, false, false, false);
        vm.PointerMove(x1, y, PointerButton.Left, false, false, false);
        vm.PointerUp(x1, y, PointerButton.Left, false, false, false);
    }

    [Fact]
    public void Line_drawn_with_tool_button_survives_save_and_reopen()
    {
        // A unique temp name keeps concurrent runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "map_line_" + Guid.NewGuid().ToString("N") + ".mqmap");
        using (var f = Open())
        {
            var button = ToolButton(f, ToolType.DrawLine);
            button.PerformClick();
            Assert.True(button.Checked);
            var gl = All(f).OfType<OpenTK.GLControl.GLControl>().Single();
            // A 350-pixel horizontal drag at y=200.
            Drag(gl, new Point(100, 200), new Point(450, 200));

            var vm = f.ViewModel;
            var port = Assert.Single(vm.Map.Ports);
            // The message shows the actual LED count if fewer than 8 were placed.
            Assert.True(port.PixelCount >= 8, $"{port.PixelCount} LED");
            var drawn = port.PixelIds.Select(id => vm.Map.GetPixel(id)!.Position).ToArray();
            // Every LED's Y equals the first one's to three decimals, so the line is horizontal.
            Assert.All(drawn, p => Assert.Equal(drawn[0].Y, p.Y, 3));
            // The title starts with "*" while there are unsaved changes.
            Assert.StartsWith("*", f.Text);

            Assert.True(f.SaveFile(path));
            Assert.False(vm.Project.IsDirty);
            f.Close();
        }
        // Reopening in a new window proves the port came from the file.
        using (var f = Open())
        {
            f.OpenFile(path);
            Assert.Single(f.ViewModel.Map.Ports);
            Assert.StartsWith(Path.GetFileNameWithoutExtension(path), f.Text);
            f.Close();
        }
        File.Delete(path);
    }

    [Fact]
    public void Port_list_edit_applies_PortEditorForm_result()
    {
        using var f = Open();
        var vm = f.ViewModel;
        DrawLine(vm, 100, 400, 150);
        DrawLine(vm, 100, 400, 300);
        var list = All(f).OfType<PortListView>().Single();
        Assert.Equal(2, list.Items.Count);
        list.Items[1].Selected = true;
        // The row's Tag carries the port id, which resolves to the model's port object.
        var second = vm.Map.GetPort(((PortListItem)list.Items[1].Tag).PortId)!;
        int number = second.Number;
        Assert.Equal(second.PixelIds.OrderBy(i => i), vm.Map.SelectedIds.OrderBy(i => i)); // chọn dòng → chọn LED của cổng

        // Hộp thoại mở modal: đồng hồ điền số cổng 7, LED 2811, GRB rồi bấm OK.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        // The dialog's modal loop still pumps messages, so this WinForms timer can fill in the
        // open dialog.
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<PortEditorForm>().FirstOrDefault() is not { } dlg) return;
            // Stopping first means the fields are set and OK is clicked only once.
            timer.Stop();
            All(dlg).OfType<NumericUpDown>().Single().Value = 7;
            var drops = All(dlg).OfType<MobileDropdown>().ToArray();
            // This index assumes the dropdown lists LED types in enum declaration order.
            drops[0].SelectedIndex = Array.IndexOf(Enum.GetValues(typeof(LedTypes)), LedTypes.L2811);
            drops[1].SelectedIndex = ColorOrders.All.ToList().IndexOf(ColorOrder.Grb);
            All(dlg).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        };
        timer.Start();
        // This click blocks until the timer's OK closes the dialog.
        All(f).OfType<Button>().Single(b => b.Text == "Sửa cổng…").PerformClick();
        timer.Dispose();

        Assert.Equal((7, LedTypes.L2811, ColorOrder.Grb), (second.Number, second.LedType, second.ColorOrder));
        // Columns 0, 2 and 3 hold number, LED count and LED type; column 1 is not checked.
        Assert.Equal(new[] { "7", second.PixelCount.ToString(), LedTypes.L2811.Display() },
            new[] { list.Items[1].SubItems[0].Text, list.Items[1].SubItems[2].Text, list.Items[1].SubItems[3].Text });
        // Undo brings back the number captured before the edit.
        vm.Undo();
        Assert.Equal(number, second.Number);

        All(f).OfType<Button>().Single(b => b.Text == "Xoá cổng").PerformClick();
        Assert.Single(list.Items.Cast<ListViewItem>());
        // Marks the project saved before closing, as the first test does by saving.
        vm.Project.IsDirty = false;
        f.Close();
    }

    [Fact]
    public void Diagram_png_and_pdf_show_each_port()
    {
        // Only the view model is used here, with a viewport set in place of a window.
        var vm = new MapEditorViewModel();
        vm.SetViewport(800, 600);
        DrawLine(vm, 100, 500, 100);
        DrawLine(vm, 100, 500, 300);
        var map = vm.Map;
        Assert.Equal(2, map.Ports.Count);
        float d = vm.Settings.PixelDiameter;

        // PNG: nền trắng; LED cuối của dây trên (góc trên phải, cách lề 2 đường kính) có màu.
        using (var bmp = DiagramImageExporter.Render(map, true, d))
        {
            // With d = 10, scale is 2.2 and margin 20, so content 400 wide gives ceil(440 × 2.2) =
            // 968 px.
            float scale = 22f / d, margin = 2f * d;
            var b = map.ContentBounds();
            Assert.Equal((int)MathF.Ceiling((b.Size.X + 2 * margin) * scale), bmp.Width);
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
            // Content point (width + margin, margin), scaled, is the top-right LED at the end of
            // the upper line.
            Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel((int)((b.Size.X + margin) * scale), (int)(margin * scale)).ToArgb());
        }

        // PDF: mở đầu %PDF, luồng nội dung (Flate) ghi số mỗi cổng.
        string pdf = Path.Combine(Path.GetTempPath(), "map_" + Guid.NewGuid().ToString("N") + ".pdf");
        DiagramPdfExporter.Save(map, pdf, true, d);
        var bytes = File.ReadAllBytes(pdf);
        File.Delete(pdf);
        // ISO-8859-1 maps each byte to one char, so string indices equal byte offsets.
        var text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
        Assert.StartsWith("%PDF", text);
        // Adding 7 skips "stream\n"; only the first stream in the file is read.
        int start = text.IndexOf("stream\n", StringComparison.Ordinal) + 7;
        int end = text.IndexOf("\nendstream", start, StringComparison.Ordinal);
        // Skipping 2 bytes drops the zlib header, because DeflateStream reads raw deflate data.
        using var z = new DeflateStream(new MemoryStream(bytes, start + 2, end - start - 2), CompressionMode.Decompress);
        var content = new StreamReader(z, Encoding.ASCII).ReadToEnd();
        foreach (var port in map.Ports)
            Assert.True(content.Contains($"({port.Number}) Tj"), $"cổng {port.Number} không có trong PDF");
    }
}
