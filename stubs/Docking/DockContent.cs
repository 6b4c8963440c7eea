// Thay thế cho DockContent của DockPanelSuite (WeifenLuo.WinFormsUI.Docking):
// một Form không top-level, hiện thành tab trong một DockPane của DockPanel.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking;

public class DockContent : Form, IDockContent
{
    private static readonly (DockAreas Area, DockState State)[] DefaultOrder =
    {
        (DockAreas.DockRight, DockState.DockRight), (DockAreas.DockLeft, DockState.DockLeft),
        (DockAreas.DockBottom, DockState.DockBottom), (DockAreas.DockTop, DockState.DockTop),
    };

    /// <summary>Vùng lúc bị gỡ khỏi DockPanel — Show(dockPanel) đặt lại vào đó.</summary>
    private DockState _lastState;

    public DockContent()
    {
        TopLevel = false;
        FormBorderStyle = FormBorderStyle.None;
        Dock = DockStyle.Fill;
    }

    public bool HideOnClose { get; set; }
    public DockAreas DockAreas { get; set; } = DockAreas.Float | DockAreas.DockLeft | DockAreas.DockRight
        | DockAreas.DockTop | DockAreas.DockBottom | DockAreas.Document;
    /// <summary>Không có kéo-thả để dock lại: chỉ giữ giá trị.</summary>
    public bool AllowEndUserDocking { get; set; } = true;
    public bool CloseButton { get; set; } = true;
    public bool CloseButtonVisible { get; set; } = true;

    public bool IsHidden { get; internal set; }
    public DockPane? Pane { get; internal set; }
    public DockState DockState => Pane?.DockState ?? DockState.Unknown;

    /// <summary>Gán null = gỡ khỏi DockPanel.</summary>
    public DockPanel? DockPanel
    {
        get => Pane?.DockPanel;
        set { if (value == null) Detach(); else Show(value); }
    }

    protected virtual string GetPersistString() => GetType().ToString();
    internal string PersistString => GetPersistString();

    public void Show(DockPanel dockPanel)
    {
        var state = _lastState;
        if (state == DockState.Unknown)
        {
            state = DockState.Document;
            foreach (var (area, s) in DefaultOrder)
            {
                if ((DockAreas & area) != 0) { state = s; break; }
            }
        }
        Show(dockPanel, state);
    }

    /// <summary>Vùng đã có pane → thêm thành tab của pane đầu tiên; chưa có → pane mới.</summary>
    public void Show(DockPanel dockPanel, DockState dockState) =>
        Show(dockPanel.FirstPane(dockState) ?? dockPanel.NewRootPane(dockState), null);

    /// <summary>Tab trong <paramref name="pane"/>, đứng trước <paramref name="beforeContent"/> (null = cuối).</summary>
    public void Show(DockPane pane, IDockContent? beforeContent)
    {
        IsHidden = false;
        if (Pane != pane)
        {
            Detach();
            pane.Add(this, beforeContent as DockContent);
        }
        pane.Active = this;
        pane.DockPanel.Relayout();
    }

    /// <summary>Chia đôi <paramref name="previousPane"/>: pane mới chiếm <paramref name="proportion"/> ở phía <paramref name="alignment"/>.</summary>
    public void Show(DockPane previousPane, DockAlignment alignment, double proportion)
    {
        if (Pane == previousPane && previousPane.Contents.Count == 1) return;
        Detach();
        Show(previousPane.DockPanel.SplitPane(previousPane, alignment, proportion), null);
    }

    public new void Show()
    {
        IsHidden = false;
        if (Pane == null) return;
        Pane.Active = this;
        Pane.DockPanel.Relayout();
    }

    public new void Hide()
    {
        IsHidden = true;
        if (Pane != null) Pane.DockPanel.Relayout();
        else Visible = false;
    }

    public new void Activate()
    {
        if (Pane == null || IsHidden) return;
        Pane.Active = this;
        Pane.DockPanel.Relayout();
        Pane.DockPanel.ActivePane = Pane;
        if (CanFocus) Focus();
    }

    /// <summary>Nút × trên thanh tab.</summary>
    internal void CloseFromTab()
    {
        if (HideOnClose) { Hide(); return; }
        Detach();
        Close();
    }

    internal void Detach()
    {
        if (Pane is not { } pane) return;
        _lastState = pane.DockState;
        pane.Remove(this);
        pane.DockPanel.Relayout();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Pane?.Invalidate();
    }
}
