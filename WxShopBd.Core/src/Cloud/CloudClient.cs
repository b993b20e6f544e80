namespace WxShopBd.Core.Cloud;

/// <summary>上传结果的类型。</summary>
public static class CloudClient
{
    /// <summary>ClientIds 列出的记录可以离开上传队列。</summary>
    public sealed record PushResult(bool Ok, string Message, string[]? ClientIds = null);
}
