namespace WxShopBd.Core.Text;

/// <summary>话术占位符未知或未闭合。</summary>
public sealed class PlaceholderException(string message) : Exception(message);

/// <summary>把话术里的占位符替换成达人信息。</summary>
public static class PlaceholderRenderer
{
    public static string Render(string template, IReadOnlyDictionary<string, string> values) =>
        throw new NotImplementedException("[core-stores]");
}
