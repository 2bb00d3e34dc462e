/*
 * Sets process-wide visual styles, GDI-based text rendering and system-aware DPI scaling once,
 * before any window is created.
 */
namespace MusicEQ
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without this call, .designer.cs may get marked with Obsolete
            // and will need manual changes.
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }
}
