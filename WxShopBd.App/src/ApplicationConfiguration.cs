/*
 * Sets process-wide WinForms defaults (visual styles, GDI text rendering, per-monitor DPI
 * awareness and a default font) before any window is created.
 */
using System.Drawing;
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.SetDefaultFont(new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point));
    }
}
