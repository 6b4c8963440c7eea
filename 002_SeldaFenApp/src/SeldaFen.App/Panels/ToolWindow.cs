using SeldaFen.App.Services;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Panels;

public class ToolWindow : DockContent
{
    private int lastDpi;

    protected EditorSession Session = null!;

    public ToolWindow()
    {
        lastDpi = DeviceDpi;
        HideOnClose = true;
        DockAreas = DockAreas.Float | DockAreas.DockLeft | DockAreas.DockRight | DockAreas.DockTop | DockAreas.DockBottom | DockAreas.Document;
    }

    public virtual void Bind(EditorSession session)
    {
        Session = session;
    }

    protected override string GetPersistString() => GetType().FullName!;

    // Proportional scaling for panes whose DeviceDpi changes at runtime.
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        if (lastDpi == DeviceDpi || lastDpi == 0) { lastDpi = DeviceDpi; return; }
        var factor = (float)DeviceDpi / lastDpi;
        lastDpi = DeviceDpi;
        Scale(new SizeF(factor, factor));
    }
}
