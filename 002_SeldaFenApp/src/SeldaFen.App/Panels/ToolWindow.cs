/*
 * Base for dockable panels that hide on close and may float or dock on any side or as a document.
 * They keep the session passed to Bind and persist layouts under their full type name.
 */
using SeldaFen.App.Services;
using WeifenLuo.WinFormsUI.Docking;

namespace SeldaFen.App.Panels;

public class ToolWindow : DockContent
{
    protected EditorSession Session = null!;

    public ToolWindow()
    {
        HideOnClose = true;
        DockAreas = DockAreas.Float | DockAreas.DockLeft | DockAreas.DockRight | DockAreas.DockTop | DockAreas.DockBottom | DockAreas.Document;
    }

    public virtual void Bind(EditorSession session)
    {
        Session = session;
    }

    protected override string GetPersistString() => GetType().FullName!;
}
