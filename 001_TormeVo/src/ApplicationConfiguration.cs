/*
 * Sets process-wide Windows Forms defaults (visual styles, GDI text rendering, system-aware DPI)
 * before any window is created.
 */
using System.Windows.Forms;

namespace TormeVo;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
