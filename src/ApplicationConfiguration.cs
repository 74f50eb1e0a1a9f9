using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
