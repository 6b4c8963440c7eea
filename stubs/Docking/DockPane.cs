// Thay thế cho DockPane của DockPanelSuite (WeifenLuo.WinFormsUI.Docking):
// một ô của DockPanel, giữ các DockContent thành tab (thanh tab tối tự vẽ ở trên).
using System.Drawing;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking;

public class DockPane : Panel
{
    internal readonly List<DockContent> Contents = new();
    internal DockContent? Active;

    internal DockPane(DockPanel dockPanel, DockState dockState)
    {
        DockPanel = dockPanel;
        DockState = dockState;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        dockPanel.Controls.Add(this);
    }

    public DockPanel DockPanel { get; }
    public DockState DockState { get; }

    /// <summary>Document ở kiểu DockingSdi không có thanh tab.</summary>
    private int StripHeight => DockState == DockState.Document && DockPanel.DocumentStyle == DocumentStyle.DockingSdi ? 0 : Font.Height + 10;

    internal void Add(DockContent content, DockContent? before)
    {
        int i = before == null ? -1 : Contents.IndexOf(before);
        Contents.Insert(i < 0 ? Contents.Count : i, content);
        content.Pane = this;
        Controls.Add(content);
    }

    internal void Remove(DockContent content)
    {
        Contents.Remove(content);
        content.Pane = null;
        Controls.Remove(content);
        if (Active == content) Active = null;
        if (Contents.Count == 0) DockPanel.RemovePane(this);
    }

    internal bool HasVisibleContent => Contents.Exists(c => !c.IsHidden);

    /// <summary>Chỉ tab đang chọn hiện; pane không còn tab nào hiện thì ẩn.</summary>
    internal void Sync()
    {
        if (Active == null || Active.IsHidden) Active = Contents.Find(c => !c.IsHidden);
        Padding = new Padding(0, StripHeight, 0, 0);
        foreach (var c in Contents)
        {
            if (c != Active) c.Visible = false;
        }
        if (Active != null) Active.Visible = true;
        Visible = Active != null;
        Invalidate();
    }

    private IEnumerable<(DockContent Content, Rectangle Bounds)> Tabs()
    {
        int h = StripHeight, x = 0;
        if (h == 0) yield break;
        foreach (var c in Contents)
        {
            if (c.IsHidden) continue;
            int w = TextRenderer.MeasureText(c.Text, Font).Width + 16;
            yield return (c, new Rectangle(x, 0, w, h - 2));
            x += w;
        }
    }

    private Rectangle CloseBounds => StripHeight > 0 && Active is { CloseButton: true, CloseButtonVisible: true }
        ? new Rectangle(Width - StripHeight, 0, StripHeight, StripHeight - 2) : Rectangle.Empty;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int h = StripHeight;
        if (h == 0) return;
        var palette = DockPanel.Palette;
        bool active = DockPanel.ActivePane == this;
        var caption = active ? palette.ToolWindowCaptionActive : palette.ToolWindowCaptionInactive;
        var selected = active ? palette.ToolWindowTabSelectedActive : palette.ToolWindowTabSelectedInactive;
        var g = e.Graphics;
        using (var back = new SolidBrush(caption.Background)) g.FillRectangle(back, 0, 0, Width, h);
        using (var sel = new SolidBrush(selected.Background))
        {
            g.FillRectangle(sel, 0, h - 2, Width, 2);
            foreach (var (c, r) in Tabs())
            {
                if (c == Active) g.FillRectangle(sel, r);
                TextRenderer.DrawText(g, c.Text, Font, r, c == Active ? selected.Text : palette.ToolWindowTabUnselected.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
        var x = CloseBounds;
        if (x.IsEmpty) return;
        int m = x.Height / 3;
        using var pen = new Pen(caption.Button, 1.5f);
        g.DrawLine(pen, x.Left + m, x.Top + m, x.Right - m, x.Bottom - m);
        g.DrawLine(pen, x.Left + m, x.Bottom - m, x.Right - m, x.Top + m);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CloseBounds.Contains(e.Location)) { Active?.CloseFromTab(); return; }
        foreach (var (c, r) in Tabs())
        {
            if (r.Contains(e.Location)) { c.Activate(); return; }
        }
        DockPanel.ActivePane = this;
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        DockPanel.ActivePane = this;
    }
}
