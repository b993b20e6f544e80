/*
 * Creates one WebView2 environment per process, backed by a per-user data folder so login state
 * persists between runs. EnvAsync caches the creation task under a lock, so concurrent callers
 * share a single task.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace WxShopBd.Web;

/// <summary>
/// WebView2 宿主环境（自给）。
/// 用户数据目录位于 LOCALAPPDATA 下。
/// </summary>
public static class WebHost
{
    private static Task<CoreWebView2Environment>? _envTask;
    private static readonly object _lock = new();

    /// <summary>用户数据目录（登录态/渲染状态落这里）。</summary>
    public static string UserDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WxShopBd", "WebView2");

    /// <summary>异步创建 WebView2 环境（整个进程复用同一个）。</summary>
    public static Task<CoreWebView2Environment> EnvAsync()
    {
        lock (_lock)
        {
            // The task is cached even if creation fails, so later calls receive the same faulted
            // task.
            return _envTask ??= CreateAsync();
        }
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        Directory.CreateDirectory(UserDataFolder);
        return await CoreWebView2Environment.CreateAsync(userDataFolder: UserDataFolder);
    }

    public static string? RuntimeVersion()
    {
        // Returns null instead of throwing when no WebView2 runtime is installed.
        try { var v = CoreWebView2Environment.GetAvailableBrowserVersionString(); return string.IsNullOrEmpty(v) ? null : v; }
        catch { return null; }
    }
}
