/*
 * Finds the single logged-in shop selected in the desktop client's shell page and binds it to that
 * shop's customer-service page and browser context over CDP. ReadAsync runs SnapshotScript in each
 * shell target and accepts only one shell that reports shops. ResolveAsync then matches each KF
 * target to a shop using the page's getUUID result and its CDP browser context id. Bind and Get
 * store the result per CdpClient. ListTargetsAsync re-checks the shell, the selected shop and the
 * context before returning only targets in that context.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Net.WebSockets;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;
namespace WxShopBd.App;
internal static class ShopTargetScope {
    /// <summary>
    /// Keys are client instances held weakly, so a binding stays reachable only while its client
    /// does.
    /// </summary>
    private static readonly ConditionalWeakTable<CdpClient, ShopTargetBinding> Bindings = new();
    /// <summary>
    /// Returns JSON holding either an error or a shops array, and an empty array when there are
    /// neither tabs nor webviews. Tabs and webviews must be equal in number. Each tab needs a
    /// unique data-uuid and a non-blank title, and must match exactly one webview whose id,
    /// data-uuid and partition "persist:&lt;id&gt;" agree and whose live and src URLs are both KF
    /// paths. Exactly one tab must be selected.
    /// </summary>
    internal const string SnapshotScript = """
(function(){
  var tabs=Array.from(document.querySelectorAll('.header-tabs .tab'));
  var views=Array.from(document.querySelectorAll('webview.kf-webview'));
  if(!tabs.length&&!views.length)return JSON.stringify({shops:[]});
  function fail(){return JSON.stringify({error:'店铺标签与会话分区未能唯一对应'});}
  if(tabs.length!==views.length)return fail();
  var ids=new Set(),shops=[];
  for(var tab of tabs){
    var id=tab.getAttribute('data-uuid'),title=tab.querySelector('.nickname .title');
    if(!id||ids.has(id)||!title||!title.textContent.trim())return fail();
    ids.add(id);
    var matching=views.filter(function(v){return v.id===id&&v.getAttribute('data-uuid')===id;});
    if(matching.length!==1)return fail();
    var view=matching[0];
    if(view.getAttribute('partition')!=='persist:'+id||typeof view.getURL!=='function')return fail();
    var live,src;try{live=new URL(view.getURL());src=new URL(view.getAttribute('src'));}catch(_){return fail();}
    function kf(u){return u.origin==='https://store.weixin.qq.com'&&(u.pathname==='/shop/kf'||u.pathname==='/shop/kf/collab/im');}
    if(!kf(live)||!kf(src))return fail();
    shops.push({Id:id,Name:title.textContent.trim(),Selected:tab.classList.contains('selected')});
  }
  if(shops.filter(function(s){return s.Selected;}).length!==1)return fail();
  return JSON.stringify({shops:shops});
})();
""";
    /// <summary>
    /// Yields null when no binding has been stored for this client.
    /// </summary>
    public static ShopTargetBinding? Get(CdpClient client) => Bindings.TryGetValue(client, out var value) ? value : null;
    /// <summary>
    /// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first to
    /// allow replacement.
    /// </summary>
    public static void Bind(CdpClient client, ShopTargetBinding value) { Bindings.Remove(client); Bindings.Add(client, value); }
    /// <summary>
    /// A shell is a file-URL page whose fragment does not mention notifications. With an executable
    /// path, the page must be exactly resources/app.asar/out/renderer/index.html beside that
    /// executable. Without one, only the path suffix is compared.
    /// </summary>
    public static bool IsShell(CdpTarget target, string? executablePath = null) {
        if (!Uri.TryCreate(target.Url, UriKind.Absolute, out var uri) || !uri.IsFile || uri.Fragment.Contains("notifications", StringComparison.OrdinalIgnoreCase)) return false;
        string actual = Path.GetFullPath(uri.LocalPath);
        if (executablePath != null) return string.Equals(actual, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(executablePath)!, "resources", "app.asar", "out", "renderer", "index.html")), StringComparison.OrdinalIgnoreCase);
        return actual.Replace('\\', '/').EndsWith("/resources/app.asar/out/renderer/index.html", StringComparison.OrdinalIgnoreCase);
    }
    public static bool IsKf(CdpTarget target) => IsShopPath(target, "/shop/kf") || IsShopPath(target, "/shop/kf/collab/im");
    /// <summary>
    /// AbsolutePath ignores the query, and trailing slashes are trimmed, so "/shop/kf/?x=1" matches
    /// "/shop/kf" while "/shop/kf/other" does not.
    /// </summary>
    public static bool IsShopPath(CdpTarget target, string path) => Uri.TryCreate(target.Url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Host == "store.weixin.qq.com" && uri.AbsolutePath.TrimEnd('/') == path;
    /// <summary>
    /// Failures come back inside the snapshot with a null shell URL instead of being thrown, except
    /// when the caller's token is cancelled.
    /// </summary>
    public static async Task<(LoggedInShopSnapshot Snapshot, string? ShellWs)> ReadAsync(int port, string? executablePath, CancellationToken ct) {
        try {
            var shell = (await CdpClient.ListTargetsAsync(port, ct)).Where(t => IsShell(t, executablePath)).ToList();
            LoggedInShopSnapshot? best = null; string? ws = null;
            foreach (var target in shell) {
                await using var probe=new CdpClient();
                var connected = await probe.ConnectToTargetAsync(port,t=>t.WsUrl==target.WsUrl,ct);
                ct.ThrowIfCancellationRequested();
                // One unreachable shell fails the whole read instead of being skipped.
                if(!connected.Ok){
                    return (new([],"无法读取客户端店铺标签") { FailureFault = ClientFault.ConnectionLost }, null);
                }
                string raw = await probe.EvaluateAsync(SnapshotScript,5000).WaitAsync(ct);
                ct.ThrowIfCancellationRequested();
                // A null result or one starting with the script-error prefix is reported as a lost
                // connection.
                if(raw is null||raw.StartsWith("JS异常:"))return (new([],"店铺标签读取失败") { FailureFault = ClientFault.ConnectionLost },null);
                using var json = JsonDocument.Parse(raw);
                if(json.RootElement.TryGetProperty("error",out _))return(new([],"店铺标签与会话分区未能唯一对应"),null);
                var shops = json.RootElement.GetProperty("shops").Deserialize<LoggedInShop[]>() ?? [];
                // A shell with no tabs and no webviews, such as one with nobody logged in, is
                // skipped.
                if (shops.Length == 0) continue;
                // ValidSnapshot repeats the script's checks in C#. A second shell that also
                // reports shops makes the result ambiguous and fails it.
                if (!ValidSnapshot(shops) || best is not null) return (new([],"客户端店铺主窗口不唯一或身份缺失"), null);
                best = new(shops, null); ws = target.WsUrl;
            }
            ct.ThrowIfCancellationRequested();
            // On success the shell URL is the one whose snapshot was kept.
            return best is null ? (new([], "未找到已登录的店铺，请先在官方客户端完成登录"), null) : (best, ws);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (FailedReadSnapshot(ex, ct), null); }
    }
    /// <summary>
    /// Transport errors, whether thrown directly or as the inner exception of an
    /// InvalidOperationException, map to ConnectionLost. Anything else, such as a JsonException
    /// from malformed script output, maps to ControlSurfaceUnavailable. The token is checked first,
    /// so a requested cancellation throws instead.
    /// </summary>
    private static LoggedInShopSnapshot FailedReadSnapshot(Exception error, CancellationToken ct) {
        static bool Transport(Exception? ex) => ex is System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException or WebSocketException or TimeoutException or OperationCanceledException;
        ct.ThrowIfCancellationRequested();
        bool transport = Transport(error) || (error is InvalidOperationException { InnerException: { } inner } && Transport(inner));
        return new([], "无法读取已登录店铺，请检查客户端诊断连接") { FailureFault = transport ? ClientFault.ConnectionLost : ClientFault.ControlSurfaceUnavailable };
    }
    /// <summary>
    /// Requires a non-empty list with exactly one selected shop, no blank ids or names, and
    /// ordinally distinct ids.
    /// </summary>
    internal static bool ValidSnapshot(IReadOnlyList<LoggedInShop> shops) => shops.Count > 0
        && shops.Count(s => s.Selected) == 1
        && shops.All(s => !string.IsNullOrWhiteSpace(s.Id) && !string.IsNullOrWhiteSpace(s.Name))
        && shops.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() == shops.Count;
    /// <summary>
    /// Unlike ReadAsync, every failure here throws. A non-null expectedId stops work if the user
    /// has switched shops since the id was taken.
    /// </summary>
    public static async Task<ShopTargetBinding> ResolveAsync(int port, string? executablePath, string? expectedId, CancellationToken ct) {
        var read = await ReadAsync(port, executablePath, ct); if (!read.Snapshot.Success) throw new InvalidOperationException(read.Snapshot.Error);
        // ReadAsync only returns a shop list after ValidSnapshot passes, which leaves exactly one
        // selected shop.
        var shop = read.Snapshot.Shops.Single(s => s.Selected);
        if (expectedId is not null && !string.Equals(shop.Id, expectedId, StringComparison.Ordinal)) throw new InvalidOperationException("当前店铺已改变，未操作其它店铺");
        // contexts records which shop uuid was seen in each browser context, so two shops sharing
        // one context can be detected.
        var matches = new List<ShopTargetBinding>(); var contexts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var target in (await CdpClient.ListTargetsAsync(port, ct)).Where(IsKf)) {
            await using var probe = new CdpClient();
            if (!(await probe.ConnectToTargetAsync(port, t => t.WsUrl == target.WsUrl, ct)).Ok) throw new InvalidOperationException("店铺会话分区读取失败");
            // Yields null when the page exposes no getUUID, and the check below then rejects the
            // target.
            string? uuid = await probe.EvaluateAsync("(function(){return typeof window.getUUID==='function'?window.getUUID():null;})();", 3000).WaitAsync(ct);
            var current = await probe.ReadCurrentTargetIdentityAsync(ct);
            // The connected target must be the listed one, and its uuid must belong to a shop in
            // the snapshot. Otherwise pages and shops cannot be tied together.
            if (string.IsNullOrWhiteSpace(uuid) || string.IsNullOrWhiteSpace(current.BrowserContextId)
                || !string.Equals(current.TargetId, target.Id, StringComparison.Ordinal)
                || !read.Snapshot.Shops.Any(s => s.Id == uuid)) throw new InvalidOperationException("无法核对官方店铺 UUID 与页面分区");
            // A context already seen with a different uuid means partitions are shared, so
            // selection stops.
            if (contexts.TryGetValue(current.BrowserContextId, out var existing) && existing != uuid) throw new InvalidOperationException("不同店铺共享未知页面分区，已停止选择");
            contexts[current.BrowserContextId] = uuid;
            if (uuid == shop.Id) matches.Add(new(shop, read.ShellWs!, target.WsUrl, current.BrowserContextId));
        }
        // Both zero and several KF pages for the selected shop are refused.
        if (matches.Count != 1) throw new InvalidOperationException("当前店铺会话目标缺失或不唯一");
        return matches[0];
    }
    /// <summary>
    /// Passing a null executable path makes the shell check fall back to suffix matching.
    /// </summary>
    public static async Task<List<CdpTarget>> ListTargetsAsync(int port, ShopTargetBinding binding, CancellationToken ct) {
        var read = await ReadAsync(port, null, ct);
        // The same shell must still be present, and the bound shop must still be the selected one.
        if (!read.Snapshot.Success || read.ShellWs != binding.ShellWs
            || !read.Snapshot.Shops.Any(s => s.Id == binding.Shop.Id && s.Selected)) throw new InvalidOperationException("已绑定店铺标签发生变化，未跨店选择页面");
        await using var probe = new CdpClient();
        if (!(await probe.ConnectToTargetAsync(port, t => t.WsUrl == binding.KfWs, ct)).Ok)
            throw new InvalidOperationException("原店铺会话目标已消失");
        var current = await probe.ReadCurrentTargetIdentityAsync(ct);
        string? liveUuid = await probe.EvaluateAsync("(function(){return typeof window.getUUID==='function'?window.getUUID():null;})();", 3000).WaitAsync(ct);
        // The bound page must still report the same browser context and shop uuid.
        if (current.BrowserContextId != binding.BrowserContextId || liveUuid != binding.Shop.Id) throw new InvalidOperationException("原店铺页面分区已改变");
        var identities = await probe.ReadTargetIdentitiesAsync(ct);
        // Target ids from the CDP identity list are matched against the HTTP target list, so only
        // targets in the bound context are returned.
        var ids = identities.Where(i => i.BrowserContextId == binding.BrowserContextId).Select(i => i.TargetId).ToHashSet(StringComparer.Ordinal);
        var all = await CdpClient.ListTargetsAsync(port, ct);
        return all.Where(t => ids.Contains(t.Id)).ToList();
    }
    /// <summary>
    /// The id is JSON-serialized, so it is inserted as a quoted, escaped string literal. The
    /// fragment has no return statement: it throws on any mismatch and leaves shopTabs, picked by
    /// the uuid's position in tab order, for the script it is joined into.
    /// </summary>
    internal static string ContainerScript(string id) => """
  var uuid=__UUID__;
  var tabs=Array.from(document.querySelectorAll('.header-tabs .tab'));
  var selected=tabs.filter(function(t){return t.classList.contains('selected');});
  if(selected.length!==1||selected[0].getAttribute('data-uuid')!==uuid)throw new Error('shop-changed');
  var ids=tabs.map(function(t){return t.getAttribute('data-uuid');});
  if(ids.some(function(id){return !id;})||new Set(ids).size!==ids.length)throw new Error('shop-order-ambiguous');
  var views=Array.from(document.querySelectorAll('webview.kf-webview')).filter(function(v){return v.id===uuid&&v.getAttribute('data-uuid')===uuid&&v.getAttribute('partition')==='persist:'+uuid;});
  if(views.length!==1)throw new Error('shop-view-ambiguous');
  var wrapper=views[0].closest('.webview-container');
  if(!wrapper)throw new Error('shop-container-missing');
  // 官方主壳的顶层 tabs 和内部容器均由同一个店铺数组 u 渲染；KF 挂载数组顺序独立。
  // 只以全部店铺 tab 的 UUID 顺序绑定 direct 子容器，不以 KF 顺序、标题或可见性选择。
  var containers=Array.from(wrapper.children).filter(function(c){return c.classList.contains('shop-webview-container');});
  if(containers.length!==tabs.length)throw new Error('shop-tabs-ambiguous');
  var shopTabs=containers[ids.indexOf(uuid)];
""".Replace("__UUID__", JsonSerializer.Serialize(id));
}
