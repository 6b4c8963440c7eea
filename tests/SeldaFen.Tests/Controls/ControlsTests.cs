/*
 * Drives the timeline, palette dialog, magic-effect list and split button by calling their
 * protected input handlers through reflection, much as mouse and keyboard would, then checks the
 * model objects and raised events. The timeline helpers build a sized view over a layer list, turn
 * a frame and a row into a pixel point through the view's private FrameToX and RowTop, and replay
 * a left-button press, move and release. Each test builds its own layers and controls, so no state
 * carries between tests.
 */
using System.Drawing;
using System.Windows.Forms;
using SeldaFen.App.Controls;
using SeldaFen.App.Forms;
using SeldaFen.App.Services;

namespace SeldaFen.Tests.Controls;

public class ControlsTests
{
    private static TimelineView Timeline(List<EffectLayer> layers)
    {
        var tv = new TimelineView { Size = new Size(900, 200) };
        tv.SetLayers(layers);
        return tv;
    }

    /// <summary>Điểm giữa hàng <paramref name="row"/> tại <paramref name="frame"/> (toạ độ theo 96 dpi).</summary>
    private static Point At(TimelineView tv, double frame, int row) =>
        new((int)Invoke(tv, "FrameToX", frame), (int)Invoke(tv, "RowTop", row) + 14);

    /// <summary>Kéo chuột trái như người dùng.</summary>
    private static void Drag(TimelineView tv, Point from, Point to)
    {
        // Press at the source, a single move to the target, then release at the target, so the
        // view sees one jump with no steps in between.
        foreach (var (method, p) in new[] { ("OnMouseDown", from), ("OnMouseMove", to), ("OnMouseUp", to) })
            Invoke(tv, method, new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
    }

    private static EffectClip Clip(double start, double length) => new() { Name = "c", Start = start, Length = length };

    [Fact]
    public void Timeline_adds_magic_clip_to_selected_layer_at_playhead_and_selects_it()
    {
        var layers = new List<EffectLayer> { new() { Name = "L1" }, new() { Name = "L2" } };
        using var tv = Timeline(layers);
        Assert.False(tv.AddMagicEffectToSelectedLayer(MagicFxKind.Fire, "Fire")); // chưa chọn layer
        EffectClip? selected = null;
        tv.ClipSelected += c => selected = c;
        // Selecting layer 1 and setting the playhead to 30 is what makes the clip land on the
        // second layer at frame 30.
        tv.SelectedLayerIndex = 1;
        tv.CurrentFrame = 30;
        Assert.True(tv.AddMagicEffectToSelectedLayer(MagicFxKind.Fire, "Fire"));
        var clip = Assert.Single(layers[1].Clips);
        Assert.Equal((30.0, EffectType.MagicFx, MagicFxKind.Fire), (clip.Start, clip.Type, clip.FxKind));
        Assert.Same(clip, selected);
        Assert.True(tv.AddMagicEffectToSelectedLayer(MagicFxKind.Plasma, "Plasma")); // chỗ đã có clip: đặt ngay sau
        Assert.Equal(clip.End, layers[1].Clips[1].Start);
    }

    [Theory]
    [InlineData(true, 100.0)]
    [InlineData(false, 101.0)]
    public void Timeline_drag_snaps_clip_to_neighbour_edge(bool snap, double expected)
    {
        var a = Clip(0, 100);
        var b = Clip(150, 50);
        var layers = new List<EffectLayer> { new() { Name = "L1" } };
        layers[0].Clips.AddRange(new[] { a, b });
        using var tv = Timeline(layers);
        tv.SnapEnabled = snap;
        int changed = 0;
        tv.LayersChanged += () => changed++;
        // Grabbing b at 160 holds it 10 frames past its start, so releasing at 111 moves its start
        // from 150 to 101. With snapping on it lands on a's end at 100; with snapping off it stays
        // at 101.
        Drag(tv, At(tv, 160, 0), At(tv, 111, 0)); // thả ở 101: cách mép phải của a 1 frame
        Assert.Equal(expected, b.Start);
        // A drag raises LayersChanged exactly once, whether or not it snapped.
        Assert.Equal(1, changed);
    }

    [Fact]
    public void Timeline_drag_onto_another_clip_returns_to_place()
    {
        var a = Clip(0, 100);
        var b = Clip(150, 50);
        var layers = new List<EffectLayer> { new() { Name = "L1" } };
        layers[0].Clips.AddRange(new[] { a, b });
        using var tv = Timeline(layers);
        // This drag would move b's start to 50, which overlaps a (0 to 100), so the drop is
        // refused and b keeps its start of 150.
        Drag(tv, At(tv, 160, 0), At(tv, 60, 0));
        Assert.Equal(150, b.Start);
    }

    [Fact]
    public void Timeline_close_gaps_packs_clips_of_selected_layer()
    {
        var layers = new List<EffectLayer> { new() { Name = "L1" }, new() { Name = "L2" } };
        // The clips are added out of order. After packing they are sorted and placed end to end:
        // the 20-frame clip goes to 0, the 10-frame clip to 20 and the 50-frame clip to 30, ending
        // at 80. That end is why MaxFrame is 80, while layer 2 keeps 40.
        layers[0].Clips.AddRange(new[] { Clip(50, 10), Clip(10, 20), Clip(100, 50) });
        layers[1].Clips.Add(Clip(40, 10));
        using var tv = Timeline(layers);
        tv.SelectedLayerIndex = 0;
        tv.CloseGaps();
        Assert.Equal(new[] { 0.0, 20.0, 30.0 }, layers[0].Clips.Select(c => c.Start));
        Assert.Equal(40, layers[1].Clips[0].Start);
        Assert.Equal(80, tv.MaxFrame);
    }

    [Fact]
    public void Timeline_layer_commands_keep_selection_on_the_moved_layer()
    {
        var layers = new List<EffectLayer> { new() { Name = "Layer 1" } };
        using var tv = Timeline(layers);
        var selected = new List<int>();
        tv.LayerSelected += selected.Add;
        // Adding a layer selects the new one (index 1), and moving it up keeps it selected at
        // index 0. Removing it leaves index 0 selected, which gives the recorded sequence 1, 0, 0.
        tv.AddLayer();
        tv.MoveSelectedLayer(-1);
        Assert.Equal(new[] { "Layer 2", "Layer 1" }, layers.Select(l => l.Name));
        tv.RemoveSelectedLayer();
        Assert.Equal(new[] { 1, 0, 0 }, selected);
        Assert.Equal("Layer 1", Assert.Single(layers).Name);
    }

    [Fact]
    public void Palette_dialog_ok_hands_back_the_edited_palette()
    {
        var palette = new ColorPalette();
        var before = palette.Serialize();
        using var dialog = new ColorPaletteForm(palette, new ColorSel(ColorSelKind.Solid, 0, 0));
        // ShowDialog blocks until the dialog closes, so the clicks run from Shown, and the OK
        // click is what ends the modal loop.
        dialog.Shown += (_, _) =>
        {
            var all = dialog.Controls.Cast<Control>().ToList();
            all.OfType<Button>().Single(b => b.Text == "Random màu").PerformClick();
            all.OfType<DarkNumericBox>().Single().Value = 50;
            all.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        };
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal(before, palette.Serialize()); // hộp thoại sửa bản sao
        palette.CopyFrom(dialog.EditedPalette);  // như frmProperties khi bấm OK
        Assert.NotEqual(before, palette.Serialize());
        Assert.Equal(50, palette.ChangeFrames);
    }

    [Fact]
    public void Magic_effect_list_activates_tile_on_click_and_enter()
    {
        var items = new[] { new MagicEffect("A", MagicFxIcon.Fire, Color.Red, MagicFxKind.Fire, false), new MagicEffect("B", MagicFxIcon.Star, Color.Blue, MagicFxKind.Star, false) };
        using var list = new MagicEffectList { Size = new Size(200, 200) }; // 2 cột ô 84 px, lề trái 16
        list.SetItems(items);
        var got = new List<string>();
        list.Activated += m => got.Add(m.Name);
        // With tiles starting at 16 and 84 px wide, x = 140 falls in the second column (100 to
        // 184), which holds B. Enter then activates B again.
        Invoke(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 140, 30, 0));
        Invoke(list, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        Assert.Equal(new[] { "B", "B" }, got);
    }

    [Fact]
    public void Split_button_clicks_main_part_after_drop_down_was_opened()
    {
        using var menu = new ContextMenuStrip();
        using var button = new SplitButton { Size = new Size(48, 35), DropDownMenu = menu };
        int clicks = 0;
        button.Click += (_, _) => clicks++;
        Invoke(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 40, 17, 0)); // tam giác: mở menu, Windows không gửi Click
        menu.Close();
        Invoke(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 17, 0)); // rồi bấm phần chính
        // Calling OnMouseDown directly raises no Click, so OnClick is called by hand. A count of 1
        // shows that opening the drop-down earlier does not suppress the next click on the main
        // part.
        Invoke(button, "OnClick", EventArgs.Empty);
        Assert.Equal(1, clicks);
    }

    /// <summary>
    /// Looks up a non-public instance method by the runtime types of the arguments, which picks the
    /// overload taking MouseEventArgs, KeyEventArgs or a frame double. Void handlers return null
    /// here, and only the FrameToX and RowTop results are cast.
    /// </summary>
    private static object Invoke(Control c, string method, params object[] args) =>
        c.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(c, args)!;
}
