/*
 * Gives the UI a scale factor, read once from the screen's horizontal DPI, for turning 96-DPI
 * logical pixels into screen pixels, plus the program's version text.
 */
namespace WxShopBd.App;

/// <summary>界面公用：按屏幕 DPI 缩放的像素与程序版本。</summary>
public static class Ui
{
    private static readonly float Scale = ReadScale();

    private static float ReadScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            // For example, 144 DPI gives a Scale of 1.5, so Px(48) returns 72.
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch { return 1f; }
    }

    /// <summary>96 DPI 下的逻辑像素 → 当前屏幕像素。</summary>
    public static int Px(int logicalPixels) => (int)Math.Round(logicalPixels * Scale);

    public static string Version { get; } =
        typeof(Ui).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string TitleWithVersion() => $"微信小店BD助手 v{Version}";
}
