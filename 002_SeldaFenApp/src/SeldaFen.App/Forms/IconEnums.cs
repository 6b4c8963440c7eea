/*
 * Declares two icon sets, one for menu commands and one for panels, as plain enums numbered from
 * zero.
 */
namespace SeldaFen.App.Forms;

public enum MenuIcon
{
    New, Open, Save, SaveAs, Undo, Redo, Delete, ZoomIn, ZoomOut, FitAll,
    Export, ExportData, LoadData, Firmware, Pdf, ImportDxf, ImportImage, EditImage,
    MapEditor, ResetLayout, Settings, HardwareInfo, Help
}

public enum PanelIcon
{
    Scene, Library, Properties, Effect, Mask, MagicFx, Timeline, ColorPalette
}
