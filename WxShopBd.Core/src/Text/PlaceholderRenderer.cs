using System.Text;

namespace WxShopBd.Core.Text;

/// <summary>话术占位符未知或未闭合。</summary>
public sealed class PlaceholderException(string message) : Exception(message);

/// <summary>把话术里的占位符替换成达人信息。</summary>
public static class PlaceholderRenderer
{
    /// <summary>
    /// A placeholder is a key of values in braces, e.g. {昵称}. An unknown or unclosed one throws,
    /// so a half-filled script is never sent.
    /// </summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values)
    {
        var result = new StringBuilder(template.Length);
        int i = 0;
        while (i < template.Length)
        {
            int open = template.IndexOf('{', i);
            if (open < 0) { result.Append(template, i, template.Length - i); break; }
            result.Append(template, i, open - i);
            int close = template.IndexOf('}', open + 1);
            if (close < 0)
                throw new PlaceholderException($"话术里的占位符「{template.Substring(open, Math.Min(20, template.Length - open))}」没有闭合，应写成 {{昵称}} 这样");
            var name = template.Substring(open + 1, close - open - 1);
            if (!values.TryGetValue(name.Trim(), out var value))
                throw new PlaceholderException($"话术里的占位符「{{{name}}}」不认识，可用：" +
                    string.Join("、", values.Keys.Select(k => "{" + k + "}")));
            result.Append(value);
            i = close + 1;
        }
        return result.ToString();
    }
}
