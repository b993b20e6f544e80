/*
 * Holds the shops read from the client and whether the read worked. Success depends on Error
 * alone, and FailureFault keeps its default unless it is set at creation.
 */
namespace WxShopBd.Core.Recovery;

/// <summary>官方客户端里已登录的一个店铺。</summary>
public sealed class LoggedInShop
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Selected { get; set; }
}

/// <summary>一次读取已登录店铺的结果；没有 Error 即成功。</summary>
public sealed record LoggedInShopSnapshot(IReadOnlyList<LoggedInShop> Shops, string? Error)
{
    public ClientFault FailureFault { get; init; }
    public bool Success => Error is null;
}
