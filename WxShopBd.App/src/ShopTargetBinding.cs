using WxShopBd.Core.Recovery;

namespace WxShopBd.App;

/// <summary>一条 CDP 连接绑定到的店铺：壳页、客服页与它们的浏览器上下文。</summary>
public sealed record ShopTargetBinding(LoggedInShop Shop, string ShellWs, string KfWs, string BrowserContextId);
