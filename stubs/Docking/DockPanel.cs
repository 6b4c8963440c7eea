// Thay thế cho DockPanel của DockPanelSuite (WeifenLuo.WinFormsUI.Docking): vùng trái/phải/trên/dưới
// theo Dock*Portion quanh vùng Document, mỗi vùng là cây pane chia đôi; ghi/nạp bố cục dạng XML.
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace WeifenLuo.WinFormsUI.Docking;

/// <summary>
/// Unlike the DockPanelSuite DockPanel, this stub has no floating windows, no auto-hide and no
/// drag-and-drop docking: content moves between areas only through code, and the mouse can only
/// drag the splitter bars.
/// </summary>
public class DockPanel : Panel
{
    private const int Gap = 4, MinSize = 20;
    /// <summary>Trái/phải cao hết DockPanel; trên/dưới nằm giữa; Document lấp phần còn lại.</summary>
    private static readonly DockState[] Order = { DockState.DockLeft, DockState.DockRight, DockState.DockTop, DockState.DockBottom, DockState.Document };

    /// <summary>Nút của cây: DockPane hoặc Split.</summary>
    private sealed class Split
    {
        public object A = null!, B = null!;
        public bool Vertical;   // A trên, B dưới (false: A trái, B phải)
        public double Ratio;    // phần của A
    }

    private readonly Dictionary<DockState, object?> _roots = new();
    private readonly Dictionary<DockState, double> _portions = new()
    {
        [DockState.DockLeft] = 0.25, [DockState.DockRight] = 0.25, [DockState.DockTop] = 0.25, [DockState.DockBottom] = 0.25,
    };
    private readonly List<(Rectangle Bounds, bool AlongX, Action<int> Drag)> _splitters = new();
    private int _drag = -1;
    private DockPane? _activePane;
    private DocumentStyle _documentStyle;
    private ThemeBase? _theme;

    public DockPanel()
    {
        BackColor = Color.FromArgb(30, 30, 30);
        DoubleBuffered = true;
    }

    public ThemeBase? Theme { get => _theme; set { _theme = value; Relayout(); } }
    internal DockPanelColorPalette Palette => (_theme ??= new VS2015DarkTheme()).ColorPalette;

    public DocumentStyle DocumentStyle { get => _documentStyle; set { _documentStyle = value; Relayout(); } }

    /// <summary>&gt; 1: số px; ≤ 1: tỉ lệ theo kích thước DockPanel.</summary>
    public double DockLeftPortion { get => _portions[DockState.DockLeft]; set => SetPortion(DockState.DockLeft, value); }
    public double DockRightPortion { get => _portions[DockState.DockRight]; set => SetPortion(DockState.DockRight, value); }
    public double DockTopPortion { get => _portions[DockState.DockTop]; set => SetPortion(DockState.DockTop, value); }
    public double DockBottomPortion { get => _portions[DockState.DockBottom]; set => SetPortion(DockState.DockBottom, value); }

    private void SetPortion(DockState state, double value)
    {
        _portions[state] = value;
        PerformLayout();
    }

    internal DockPane? ActivePane
    {
        get => _activePane;
        set
        {
            if (_activePane == value) return;
            _activePane?.Invalidate();
            _activePane = value;
            value?.Invalidate();
        }
    }

    // ---- Cây pane ----------------------------------------------------------

    private object? Root(DockState state) => _roots.TryGetValue(state, out var n) ? n : null;

    private static IEnumerable<DockPane> Panes(object? node)
    {
        if (node is DockPane p) yield return p;
        else if (node is Split s)
        {
            foreach (var x in Panes(s.A)) yield return x;
            foreach (var x in Panes(s.B)) yield return x;
        }
    }

    private IEnumerable<DockPane> AllPanes() => Order.SelectMany(s => Panes(Root(s)));

    internal DockPane? FirstPane(DockState state) => Panes(Root(state)).FirstOrDefault();

    internal DockPane NewRootPane(DockState state)
    {
        var pane = new DockPane(this, state);
        _roots[state] = pane;
        return pane;
    }

    internal DockPane SplitPane(DockPane old, DockAlignment alignment, double proportion)
    {
        var pane = new DockPane(this, old.DockState);
        bool first = alignment is DockAlignment.Left or DockAlignment.Top;
        var split = new Split
        {
            A = first ? pane : old,
            B = first ? old : pane,
            Vertical = alignment is DockAlignment.Top or DockAlignment.Bottom,
            Ratio = first ? proportion : 1 - proportion,
        };
        _roots[old.DockState] = Replace(Root(old.DockState), old, split);
        return pane;
    }

    internal void RemovePane(DockPane pane)
    {
        _roots[pane.DockState] = Replace(Root(pane.DockState), pane, null);
        if (_activePane == pane) _activePane = null;
        Controls.Remove(pane);
        pane.Dispose();
    }

    /// <summary>Thay <paramref name="old"/> bằng <paramref name="with"/>; nhánh rỗng thì Split nhường chỗ cho nhánh còn lại.</summary>
    private static object? Replace(object? node, object old, object? with)
    {
        if (node == old) return with;
        if (node is not Split s) return node;
        var a = Replace(s.A, old, with);
        var b = Replace(s.B, old, with);
        if (a == null) return b;
        if (b == null) return a;
        s.A = a; s.B = b;
        return s;
    }

    private static bool IsShown(object? node) =>
        node is DockPane p ? p.HasVisibleContent : node is Split s && (IsShown(s.A) || IsShown(s.B));

    /// <summary>Cập nhật tab/pane hiện-ẩn rồi xếp lại.</summary>
    internal void Relayout()
    {
        foreach (var pane in AllPanes()) pane.Sync();
        PerformLayout();
        Invalidate();
    }

    // ---- Xếp chỗ -----------------------------------------------------------

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        _splitters.Clear();
        var r = ClientRectangle;
        foreach (var state in Order)
        {
            var node = Root(state);
            if (!IsShown(node)) continue;
            if (state == DockState.Document) { Place(node, r); continue; }
            bool alongX = state is DockState.DockLeft or DockState.DockRight;
            int total = alongX ? ClientSize.Width : ClientSize.Height;
            double portion = _portions[state];
            int size = portion > 1 ? (int)portion : (int)(portion * total);
            size = Math.Max(0, Math.Min(size, (alongX ? r.Width : r.Height) - Gap - MinSize));
            var o = r;
            Rectangle area, bar;
            switch (state)
            {
                case DockState.DockLeft:
                    area = new Rectangle(r.X, r.Y, size, r.Height); bar = new Rectangle(area.Right, r.Y, Gap, r.Height);
                    r = Rectangle.FromLTRB(bar.Right, r.Top, r.Right, r.Bottom); break;
                case DockState.DockRight:
                    area = new Rectangle(r.Right - size, r.Y, size, r.Height); bar = new Rectangle(area.X - Gap, r.Y, Gap, r.Height);
                    r = Rectangle.FromLTRB(r.Left, r.Top, bar.Left, r.Bottom); break;
                case DockState.DockTop:
                    area = new Rectangle(r.X, r.Y, r.Width, size); bar = new Rectangle(r.X, area.Bottom, r.Width, Gap);
                    r = Rectangle.FromLTRB(r.Left, bar.Bottom, r.Right, r.Bottom); break;
                default:
                    area = new Rectangle(r.X, r.Bottom - size, r.Width, size); bar = new Rectangle(r.X, area.Y - Gap, r.Width, Gap);
                    r = Rectangle.FromLTRB(r.Left, r.Top, r.Right, bar.Top); break;
            }
            Place(node, area);
            _splitters.Add((bar, alongX, p =>
            {
                int px = state switch
                {
                    DockState.DockLeft => p - o.Left,
                    DockState.DockRight => o.Right - p,
                    DockState.DockTop => p - o.Top,
                    _ => o.Bottom - p,
                };
                px = Math.Max(px, MinSize);
                SetPortion(state, portion > 1 ? px : (double)px / total);
            }));
        }
    }

    private void Place(object? node, Rectangle r)
    {
        if (node is DockPane pane) { pane.Bounds = r; return; }
        if (node is not Split s) return;
        bool a = IsShown(s.A), b = IsShown(s.B);
        if (!a || !b) { Place(a ? s.A : s.B, r); return; }
        int len = (s.Vertical ? r.Height : r.Width) - Gap;
        int first = (int)(len * s.Ratio);
        Rectangle ra, bar, rb;
        if (s.Vertical)
        {
            ra = new Rectangle(r.X, r.Y, r.Width, first); bar = new Rectangle(r.X, ra.Bottom, r.Width, Gap);
            rb = Rectangle.FromLTRB(r.Left, bar.Bottom, r.Right, r.Bottom);
        }
        else
        {
            ra = new Rectangle(r.X, r.Y, first, r.Height); bar = new Rectangle(ra.Right, r.Y, Gap, r.Height);
            rb = Rectangle.FromLTRB(bar.Right, r.Top, r.Right, r.Bottom);
        }
        Place(s.A, ra);
        Place(s.B, rb);
        int start = s.Vertical ? r.Y : r.X;
        _splitters.Add((bar, !s.Vertical, p => s.Ratio = Math.Max(0.05, Math.Min(0.95, (p - start) / (double)len))));
    }

    // ---- Kéo thanh chia ------------------------------------------------------

    private int HitSplitter(Point p) => _splitters.FindIndex(s => s.Bounds.Contains(p));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) _drag = HitSplitter(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_drag >= 0 && _drag < _splitters.Count)
        {
            var s = _splitters[_drag];
            s.Drag(s.AlongX ? e.X : e.Y);
            PerformLayout();
            return;
        }
        int hit = HitSplitter(e.Location);
        Cursor = hit < 0 ? Cursors.Default : _splitters[hit].AlongX ? Cursors.SizeWE : Cursors.SizeNS;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _drag = -1;
    }

    // ---- Ghi/nạp bố cục ------------------------------------------------------

    public void SaveAsXml(string fileName)
    {
        // The XML written here is this stub's own layout of Area, Split, Pane and Content
        // elements, not the format DockPanelSuite writes, so layout files from one cannot be
        // loaded by the other.
        var root = new XElement("DockPanel",
            new XAttribute("DockLeftPortion", DockLeftPortion), new XAttribute("DockRightPortion", DockRightPortion),
            new XAttribute("DockTopPortion", DockTopPortion), new XAttribute("DockBottomPortion", DockBottomPortion));
        foreach (var state in Order)
        {
            if (Root(state) is { } node) root.Add(new XElement("Area", new XAttribute("State", state), Write(node)));
        }
        new XDocument(root).Save(fileName);
    }

    private static XElement Write(object node)
    {
        if (node is Split s)
        {
            return new XElement("Split", new XAttribute("Vertical", s.Vertical), new XAttribute("Ratio", s.Ratio), Write(s.A), Write(s.B));
        }
        var pane = (DockPane)node;
        return new XElement("Pane", pane.Contents.Select(c => new XElement("Content",
            new XAttribute("PersistString", c.PersistString), new XAttribute("IsHidden", c.IsHidden), new XAttribute("IsActive", c == pane.Active))));
    }

    /// <summary>Gỡ mọi nội dung đang có rồi dựng lại bố cục; nội dung mà deserialize trả null thì bỏ qua.</summary>
    public void LoadFromXml(string fileName, DeserializeDockContent deserializeContent)
    {
        var root = XDocument.Load(fileName).Root;
        if (root?.Name != "DockPanel" || !root.Elements("Area").Any()) throw new InvalidDataException("Không phải tệp bố cục");
        foreach (var c in AllPanes().SelectMany(p => p.Contents).ToList()) c.Detach();
        try
        {
            foreach (var state in Order.Where(s => s != DockState.Document))
            {
                _portions[state] = (double?)root.Attribute(state + "Portion") ?? _portions[state];
            }
            foreach (var area in root.Elements("Area"))
            {
                var state = (DockState)Enum.Parse(typeof(DockState), (string)area.Attribute("State")!);
                _roots[state] = Read(area.Elements().First(), state, deserializeContent);
            }
        }
        catch
        {
            foreach (var c in AllPanes().SelectMany(p => p.Contents).ToList()) c.Detach();
            throw;
        }
        Relayout();
    }

    private object? Read(XElement e, DockState state, DeserializeDockContent deserialize)
    {
        if (e.Name == "Split")
        {
            var children = e.Elements().ToList();
            var a = Read(children[0], state, deserialize);
            var b = Read(children[1], state, deserialize);
            if (a == null || b == null) return a ?? b;
            return new Split { A = a, B = b, Vertical = (bool)e.Attribute("Vertical")!, Ratio = (double)e.Attribute("Ratio")! };
        }
        var pane = new DockPane(this, state);
        foreach (var ce in e.Elements("Content"))
        {
            if (deserialize((string)ce.Attribute("PersistString")!) is not DockContent c) continue;
            c.Detach();
            pane.Add(c, null);
            c.IsHidden = (bool)ce.Attribute("IsHidden")!;
            if ((bool)ce.Attribute("IsActive")!) pane.Active = c;
        }
        if (pane.Contents.Count > 0) return pane;
        Controls.Remove(pane);
        pane.Dispose();
        return null;
    }
}
