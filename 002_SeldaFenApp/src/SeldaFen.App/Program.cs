/*
 * Starts WinForms: applies application configuration, then runs the main form.
 */
using SeldaFen.App.Forms;

namespace SeldaFen.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new frmMain());
    }
}
