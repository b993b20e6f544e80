/*
 * Converts the JSON text that WebView2 script execution returns into .NET values, returning null
 * or an empty array instead of throwing.
 */
using System.Text.Json;

namespace WxShopBd.Web;

/// <summary>把 WebView2 ExecuteScriptAsync 返回的 JSON 文本解成具体值。</summary>
public static class JsBridge
{
    /// <summary>ExecuteScriptAsync 返回的是 JSON 字面量（字符串带引号）。</summary>
    public static string? DecodeString(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw == "null") return null;
        // If raw is not valid JSON, the fallback only strips surrounding quote characters and
        // leaves any escapes untouched.
        try { return JsonSerializer.Deserialize<string>(raw); }
        catch { return raw.Trim('"'); }
    }

    public static string[] DecodeStringArray(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return Array.Empty<string>();
        try
        {
            // The script must return a JSON-encoded string, such as the output of JSON.stringify
            // on an array, so two passes are needed; a bare array fails here and yields an empty
            // result.
            var once = JsonSerializer.Deserialize<string>(raw);   // 先解一层外壳
            if (string.IsNullOrEmpty(once)) return Array.Empty<string>();
            return JsonSerializer.Deserialize<string[]>(once) ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }
}
