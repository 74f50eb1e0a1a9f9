using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    public static void Initialize()
    {
        // Must run before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // System DPI aware, as SetHighDpiMode(SystemAware) is on newer .NET.
        SetProcessDPIAware();
    }
}
