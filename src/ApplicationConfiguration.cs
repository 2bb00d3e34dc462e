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
            // .NET Framework 4.8 has no such call, so there the process keeps its default DPI mode.
#if NETCOREAPP3_0_OR_GREATER
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
