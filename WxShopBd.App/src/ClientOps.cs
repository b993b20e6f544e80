using System.Diagnostics;
using System.Text.Json;
using WxShopBd.Core.Recovery;
using WxShopBd.Core.Text;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>客户端达人广场页上的操作：打开详情、翻页、回列表、关多余页签、建会话。</summary>
/// <remarks>
/// 每次页面脚本都返回带 state 的 JSON；结构不唯一就拒绝，一次操作最多点击一次，
/// 除回列表外不切走当前页面。
/// </remarks>
public sealed class ClientOps
{
    // 页面地址里的关键词（BdRunner 与 MainForm 用同样的词切换目标）。
    internal const string SquareUrlKeyword = "findersquare";
    internal const string DetailUrlKeyword = "finder-detail";
    internal const string ConversationUrlKeyword = "collab/im";
    /// <summary>详情页地址里带达人 talentAppid 的查询参数。</summary>
    internal const string DetailAppidParam = "talentAppid";
    /// <summary>会话台地址带 roomId（ChatOps 的会话地址即如此）。</summary>
    private const string RoomIdParam = "roomId";
    /// <summary>列表里每位达人由一个 Vue 组件渲染，其 props 里有一项是带此字段的列表条目。</summary>
    private const string ListItemKey = "talentAppid";
    /// <summary>列表分页的“下一页”“上一页”控件，文字或 title 为此。</summary>
    internal const string NextPageText = "下一页";
    internal const string PreviousPageText = "上一页";
    /// <summary>详情页上打开商务会话的入口文字（不含 SafeClickGuard 的危险词）。</summary>
    private const string ContactEntryText = "联系达人";
    /// <summary>点联系后平台提示里表示限频、额度的词。</summary>
    private const string FrequencyNoticeWord = "频繁";
    private const string QuotaNoticeWord = "上限";
    /// <summary>客户端 DevTools 端口；连接的目标地址里读不出端口时用它。</summary>
    private const int DefaultPort = 9333;

    private readonly CdpClient _cdp;
    private readonly Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? _switchTarget;
    private readonly Func<CdpClient?> _getCdp;

    public ClientOps(CdpClient cdp, Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? switchTarget, Func<CdpClient?> getCdp)
    {
        _cdp = cdp; _switchTarget = switchTarget; _getCdp = getCdp;
    }

    /// <summary>切换目标后面板持有新连接，所以每次操作都取当前连接。</summary>
    private CdpClient Cdp => _getCdp() is { IsConnected: true } current ? current : _cdp;

    private const string Helpers = """
        function reply(v){return JSON.stringify(v);}
        function text(e){return(e&&e.textContent||'').trim();}
        function visible(e){if(!e||!e.isConnected)return false;for(var p=e;p;p=p.parentElement){var s=getComputedStyle(p);if(s.display==='none'||s.visibility==='hidden')return false;}var b=e.getBoundingClientRect();return b.width>0&&b.height>0;}
        function isSquare(){var h=location.href;return h.indexOf(__SQUARE__)>=0&&h.indexOf(__DETAIL__)<0;}
        function items(){
          var apps=document.querySelectorAll('#app');if(apps.length!==1||!apps[0]._vnode)return [];
          var stack=[apps[0]._vnode],seen=new Set(),out=[];
          while(stack.length){
            var v=stack.pop();if(!v||typeof v!=='object'||seen.has(v))continue;seen.add(v);
            if(seen.size>50000)return [];
            var c=v.component;
            if(c&&!c.isUnmounted){
              var p=c.props||{},el=c.subTree&&c.subTree.el;
              for(var k in p){var o=p[k];if(o&&typeof o==='object'&&typeof o[__KEY__]==='string'&&o[__KEY__]){if(el&&el.nodeType===1&&visible(el))out.push({appid:o[__KEY__],el:el});break;}}
              if(c.subTree)stack.push(c.subTree);
            }
            if(Array.isArray(v.children))for(var j=0;j<v.children.length;j++)stack.push(v.children[j]);
          }
          return out;
        }
        function outer(list){var els=Array.from(new Set(list.map(function(i){return i.el;})));return els.filter(function(e){return !els.some(function(o){return o!==e&&o.contains(e);});});}
        function signature(list){return Array.from(new Set(list.map(function(i){return i.appid;}))).sort().join(',');}
        function exact(word){return Array.from(document.querySelectorAll('body *')).filter(function(e){
          if(!visible(e))return false;
          var own=text(e)===word||e.getAttribute('title')===word||e.getAttribute('aria-label')===word;
          return own&&!Array.from(e.children).some(function(c){return text(c)===word||c.getAttribute('title')===word;});});}
        function disabled(e){for(var p=e,i=0;p&&i<4;p=p.parentElement,i++){if(p.disabled||p.getAttribute('aria-disabled')==='true'||/disabled/.test(String(p.className)))return true;}return false;}
        """;

    private static string Script(string body) => "(function(){" + Helpers
        .Replace("__SQUARE__", JsonSerializer.Serialize(SquareUrlKeyword))
        .Replace("__DETAIL__", JsonSerializer.Serialize(DetailUrlKeyword))
        .Replace("__KEY__", JsonSerializer.Serialize(ListItemKey)) + body + "})();";

    /// <summary>找到目标达人的卡片并点一次；列表里没有它时答 missing。</summary>
    private const string OpenClickBody = """
        if(!isSquare())return reply({state:'scope',url:location.href.slice(0,120)});
        var all=items();if(!all.length)return reply({state:'pending'});
        var mine=outer(all.filter(function(i){return i.appid===__APPID__;}));
        if(!mine.length)return reply({state:'missing'});
        if(mine.length>1)return reply({state:'ambiguous'});
        var names=Array.from(mine[0].querySelectorAll('*')).filter(function(e){return e.children.length===0&&visible(e)&&text(e)===__NICK__;});
        var target=names.length===1?names[0]:mine[0];
        if(target.closest('form'))return reply({state:'ambiguous'});
        target.click();return reply({state:'clicked'});
        """;

    public async Task<string?> OpenTalentDetailByClickAsync(string nickname, string talentAppid, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(talentAppid)) return "IDENTITY_UNCONFIRMED:该达人没有 talentAppid，无法核对详情身份";
        var cdp = Cdp;
        if (!cdp.IsConnected) return "CONNECTION_LOST:与客户端的连接已断开，未打开详情页";
        var port = PortOf(cdp);
        HashSet<string> before;
        try { before = [.. (await CdpClient.ListTargetsAsync(port, ct)).Where(t => t.Url.Contains(DetailUrlKeyword)).Select(t => t.Id)]; }
        catch (Exception e) when (!ct.IsCancellationRequested) { return "CONNECTION_LOST:读取客户端页签失败：" + e.Message; }
        var click = Script(OpenClickBody.Replace("__APPID__", JsonSerializer.Serialize(talentAppid))
            .Replace("__NICK__", JsonSerializer.Serialize(nickname)));
        var timer = Stopwatch.StartNew();
        while (true)
        {
            var r = await EvalAsync(cdp, click, 5000, ct);
            if (r is null) return "CONNECTION_LOST:达人广场页没有应答，未打开详情页";
            var state = r.Value.GetProperty("state").GetString();
            if (state == "clicked") break;
            if (state == "scope") return $"当前页面不是达人广场列表（{r.Value.GetProperty("url").GetString()}），未打开详情页";
            if (state == "missing") return $"「{nickname}」不在客户端当前这一页";
            if (state == "ambiguous") return "IDENTITY_UNCONFIRMED:当前页上该达人的卡片不唯一，未点击";
            if (state != "pending") return "CONNECTION_LOST:达人广场页应答无效，未点击";
            // A list that shows no creator yet may still be loading; the creator is never judged
            // missing from an empty list.
            if (timer.ElapsedMilliseconds > 6000) return "达人广场列表没有加载出达人，未打开详情页";
            await Task.Delay(400, ct);
        }
        // The card was clicked once; from here on only reading. The detail opens in this page or
        // in a new target; either way its address must carry the target's appid.
        timer.Restart();
        while (timer.ElapsedMilliseconds < 15000)
        {
            await Task.Delay(500, ct);
            var here = await EvalAsync(cdp, "(function(){return JSON.stringify({state:'url',url:location.href});})();", 3000, ct);
            if (here?.GetProperty("url").GetString() is { } url && url.Contains(DetailUrlKeyword))
                return DetailIdentityError(url, talentAppid);
            List<CdpTarget> targets;
            try { targets = await CdpClient.ListTargetsAsync(port, ct); }
            catch (Exception e) when (!ct.IsCancellationRequested) { return "CONNECTION_LOST:读取客户端页签失败：" + e.Message; }
            var opened = targets.Where(t => t.Url.Contains(DetailUrlKeyword) && !before.Contains(t.Id)).ToList();
            if (opened.Count > 1) return "IDENTITY_UNCONFIRMED:同时出现多个新详情页，无法确认哪一个是目标达人";
            if (opened.Count == 0) continue;
            if (DetailIdentityError(opened[0].Url, talentAppid) is { } wrong) return wrong;
            if (_switchTarget is null) return "详情页已在新页签打开，但没有切换连接的方法";
            var (ok, error) = await _switchTarget(opened[0].Url, null, ct);
            if (!ok) return "详情页已打开，切换连接失败：" + error;
            return Cdp.CurrentTarget?.Url is { } now && now.Contains(DetailUrlKeyword)
                ? DetailIdentityError(now, talentAppid)
                : "切换后当前连接不是详情页";
        }
        return "点击达人后 15 秒内没有打开详情页";
    }

    private static string? DetailIdentityError(string url, string appid)
    {
        var shown = QueryValue(url, DetailAppidParam);
        if (string.IsNullOrEmpty(shown)) return "IDENTITY_UNCONFIRMED:详情页地址里没有达人标识，无法核对身份";
        return shown == appid ? null : $"IDENTITY_UNCONFIRMED:打开的详情不是目标达人（{shown}）";
    }

    private const string NextClickBody = """
        if(!isSquare())return reply({state:'scope'});
        var sig=signature(items());if(!sig)return reply({state:'pending'});
        var next=exact(__NEXT__);
        if(next.length>1)return reply({state:'ambiguous'});
        if(!next.length||disabled(next[0]))return reply({state:'end'});
        next[0].click();return reply({state:'clicked',sig:sig});
        """;

    public async Task<(bool ok, string? detail)> NextListPageAsync(CancellationToken ct, string word = NextPageText)
    {
        var cdp = Cdp;
        if (!cdp.IsConnected) return (false, "CONNECTION_LOST:与客户端的连接已断开，未翻页");
        var click = Script(NextClickBody.Replace("__NEXT__", JsonSerializer.Serialize(word)));
        var timer = Stopwatch.StartNew();
        string? old;
        while (true)
        {
            var r = await EvalAsync(cdp, click, 5000, ct);
            if (r is null) return (false, "CONNECTION_LOST:达人广场页没有应答，未翻页");
            var state = r.Value.GetProperty("state").GetString();
            if (state == "clicked") { old = r.Value.GetProperty("sig").GetString(); break; }
            if (state == "scope") return (false, "当前页面不是达人广场列表，未翻页");
            if (state == "end") return (false, "已经是最后一页");
            if (state == "ambiguous") return (false, $"“{word}”控件不唯一，未翻页");
            if (state != "pending") return (false, "CONNECTION_LOST:达人广场页应答无效，未翻页");
            if (timer.ElapsedMilliseconds > 6000) return (false, "达人广场列表没有加载出达人，未翻页");
            await Task.Delay(400, ct);
        }
        // Clicked once; the turn counts only when a different, non-empty set of creators shows.
        var read = Script("return reply({state:isSquare()?'list':'scope',sig:signature(items())});");
        timer.Restart();
        while (timer.ElapsedMilliseconds < 15000)
        {
            await Task.Delay(500, ct);
            var r = await EvalAsync(cdp, read, 5000, ct);
            if (r is null) return (false, "CONNECTION_LOST:翻页后达人广场页没有应答");
            if (r.Value.GetProperty("state").GetString() != "list") return (false, "翻页后页面离开了达人广场列表");
            var sig = r.Value.GetProperty("sig").GetString();
            if (!string.IsNullOrEmpty(sig) && sig != old) return (true, "已翻到下一页");
        }
        return (false, "点了下一页，但 15 秒内列表没有变化");
    }

    public async Task<string?> BackToSquareAsync(CancellationToken ct)
    {
        // Success means the connection the caller goes on with (the panel's) shows the list.
        var current = _getCdp() ?? _cdp;
        if (current.IsConnected && (await CheckSquareHealthAsync(current, ct, 0)).Recovered) return null;
        if (_switchTarget is null) return "NEEDS_SHOP_OPEN:当前连接不在达人广场列表，且无法切换页签";
        var (ok, error) = await _switchTarget(SquareUrlKeyword, DetailUrlKeyword, ct);
        if (!ok) return "NEEDS_SHOP_OPEN:未能回到达人广场页：" + error;
        var health = await CheckSquareHealthAsync(_getCdp() ?? _cdp, ct, 10000);
        return health.Recovered ? null : health.Detail;
    }

    public async Task<string> CloseExtraTabsAsync(CancellationToken ct, int baseline)
    {
        var cdp = Cdp;
        var port = PortOf(cdp);
        List<CdpTarget> targets;
        try { targets = await CdpClient.ListTargetsAsync(port, ct); }
        catch (Exception e) when (!ct.IsCancellationRequested) { return "★无法读取客户端页签：" + e.Message; }
        // The client's shell window is not a tab. No shop's KF page is ever closed.
        var tabs = targets.Where(t => t.Type is "page" or "webview" && !ShopTargetScope.IsShell(t)).ToList();
        var extra = tabs.Where(t => (t.Url.Contains(DetailUrlKeyword) || t.Url.Contains(ConversationUrlKeyword)) && !ShopTargetScope.IsKf(t))
            .OrderBy(t => t.Url.Contains(DetailUrlKeyword) ? 0 : 1).Take(Math.Max(0, tabs.Count - baseline)).ToList();
        if (extra.Count == 0) return $"无需清理：{tabs.Count} 个页签（保留 {baseline} 个）";
        var failed = new List<string>();
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            foreach (var t in extra)
            {
                try { (await http.GetAsync($"http://127.0.0.1:{port}/json/close/{t.Id}", ct)).EnsureSuccessStatusCode(); }
                catch (Exception e) when (!ct.IsCancellationRequested) { failed.Add(e.Message); }
            }
        // Closing is confirmed by reading the targets again, not by the close answers.
        await Task.Delay(300, ct);
        try
        {
            var left = (await CdpClient.ListTargetsAsync(port, ct)).Select(t => t.Id).ToHashSet();
            var stuck = extra.Count(t => left.Contains(t.Id));
            if (stuck > 0 || failed.Count > 0)
                return $"★{stuck} 个页签未能关闭" + (failed.Count > 0 ? "：" + failed[0] : "");
            return $"已关闭 {extra.Count} 个多余页签，剩 {tabs.Count - extra.Count} 个";
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { return "★关闭后无法确认页签：" + e.Message; }
    }

    private const string ContactClickBody = """
        var h=location.href;
        if(h.indexOf(__DETAIL__)<0)return reply({state:'scope'});
        var id=new URL(h).searchParams.get(__PARAM__)||'';
        if(id!==__APPID__)return reply({state:'mismatch',appid:id});
        notices().forEach(function(e){e.__wxbdSeen=true;});
        var entry=exact(__ENTRY__);
        if(entry.length>1)return reply({state:'ambiguous'});
        if(!entry.length)return reply({state:'pending'});
        if(entry[0].closest('form')||disabled(entry[0]))return reply({state:'blocked'});
        entry[0].click();return reply({state:'clicked'});
        """;

    /// <summary>平台提示：点联系之前已在页上的不算，之后新出现的第一条可见提示。</summary>
    private const string NoticeHelper = """
        function notices(){return Array.from(document.querySelectorAll('body *')).filter(function(e){
          return e.children.length===0&&visible(e)&&(text(e).indexOf(__FREQ__)>=0||text(e).indexOf(__QUOTA__)>=0);});}
        """;

    public async Task<(string? roomId, string? error)> CreateSessionAndGetRoomIdAsync(bool openWorkspace, CancellationToken ct, string talentAppid)
    {
        var cdp = Cdp;
        if (!cdp.IsConnected) return (null, "CONNECTION_LOST:与客户端的连接已断开，未建会话");
        var port = PortOf(cdp);
        Dictionary<string, string> before;
        try { before = (await CdpClient.ListTargetsAsync(port, ct)).ToDictionary(t => t.Id, t => t.Url); }
        catch (Exception e) when (!ct.IsCancellationRequested) { return (null, "CONNECTION_LOST:读取客户端页签失败：" + e.Message); }
        string Fill(string body) => Script(NoticeHelper + body)
            .Replace("__DETAIL__", JsonSerializer.Serialize(DetailUrlKeyword))
            .Replace("__PARAM__", JsonSerializer.Serialize(DetailAppidParam))
            .Replace("__APPID__", JsonSerializer.Serialize(talentAppid))
            .Replace("__ENTRY__", JsonSerializer.Serialize(ContactEntryText))
            .Replace("__FREQ__", JsonSerializer.Serialize(FrequencyNoticeWord))
            .Replace("__QUOTA__", JsonSerializer.Serialize(QuotaNoticeWord));
        var click = Fill(ContactClickBody);
        var timer = Stopwatch.StartNew();
        while (true)
        {
            var r = await EvalAsync(cdp, click, 5000, ct);
            if (r is null) return (null, "CONNECTION_LOST:详情页没有应答，未建会话");
            var state = r.Value.GetProperty("state").GetString();
            if (state == "clicked") break;
            if (state == "scope") return (null, "当前连接不在达人详情页，未建会话");
            if (state == "mismatch") return (null, "IDENTITY_UNCONFIRMED:当前详情页不是目标达人，未建会话");
            if (state == "ambiguous") return (null, $"IDENTITY_UNCONFIRMED:详情页上「{ContactEntryText}」入口不唯一，未点击");
            if (state == "blocked") return (null, $"详情页上「{ContactEntryText}」入口不可用，未点击");
            if (state != "pending") return (null, "CONNECTION_LOST:详情页应答无效，未点击");
            if (timer.ElapsedMilliseconds > 10000)
                return (null, $"CONVERSATION_NOT_READY:详情页上没有出现「{ContactEntryText}」入口，未建会话");
            await Task.Delay(500, ct);
        }
        // Clicked once. The answer is either a platform notice on the detail page or a
        // conversation whose address carries a roomId not seen before the click.
        var watch = Fill("""
            var fresh=notices().filter(function(e){return !e.__wxbdSeen;});
            if(fresh.length)fresh[0].__wxbdSeen=true;
            return reply({state:'watch',url:location.href,notice:fresh.length?text(fresh[0]).slice(0,120):''});
            """);
        timer.Restart();
        while (timer.ElapsedMilliseconds < 20000)
        {
            await Task.Delay(500, ct);
            var r = cdp.IsConnected ? await EvalAsync(cdp, watch, 3000, ct) : null;
            var notice = r?.GetProperty("notice").GetString();
            if (!string.IsNullOrEmpty(notice) && notice!.Contains(FrequencyNoticeWord))
                return (null, ContactFrequencyCooldown.LimitedText + "：" + notice);
            if (ContactSessionResponse.ExplicitContactQuota(notice))
                return (null, "QUOTA_EXHAUSTED:建会话额度已用完：" + notice);
            List<CdpTarget> targets;
            try { targets = await CdpClient.ListTargetsAsync(port, ct); }
            catch (Exception e) when (!ct.IsCancellationRequested) { return (null, "CONNECTION_LOST:建会话后读取页签失败：" + e.Message); }
            var rooms = targets.Where(t => t.Url.Contains(ConversationUrlKeyword) && QueryValue(t.Url, RoomIdParam) is { Length: > 0 }
                    && !(before.TryGetValue(t.Id, out var was) && was == t.Url)).ToList();
            var ids = rooms.Select(t => QueryValue(t.Url, RoomIdParam)!).Distinct().ToList();
            if (ids.Count > 1) return (null, "IDENTITY_UNCONFIRMED:同时出现多个新会话，无法确认哪一个属于该达人");
            if (ids.Count == 0) continue;
            // The session exists now; a failed switch is left to the caller's own switch to the
            // conversation page, so the roomId is never lost.
            if (openWorkspace && _switchTarget is not null && rooms[0].Id != Cdp.CurrentTarget?.Id)
                await _switchTarget(rooms[0].Url, null, ct);
            return (ids[0], null);
        }
        return (null, $"CONVERSATION_NOT_READY:点「{ContactEntryText}」后 20 秒内没有打开会话");
    }

    public static Task<RecoveryResult> CheckSquareHealthAsync(CdpClient cdp, CancellationToken ct) => CheckSquareHealthAsync(cdp, ct, 8000);

    /// <summary>列表可用 = 当前页是达人广场且列表里已有达人；waitMs 内等列表加载。</summary>
    private static async Task<RecoveryResult> CheckSquareHealthAsync(CdpClient cdp, CancellationToken ct, int waitMs)
    {
        var read = Script("return reply({state:isSquare()?(items().length?'ready':'pending'):'scope'});");
        var timer = Stopwatch.StartNew();
        for (int attempts = 1; ; attempts++)
        {
            var r = cdp.IsConnected ? await EvalAsync(cdp, read, 5000, ct) : null;
            var state = r?.GetProperty("state").GetString();
            if (state is null)
                return new(false, ClientFault.ConnectionLost, "CONNECTION_LOST:达人广场页没有应答", attempts);
            if (state == "ready") return new(true, ClientFault.None, "达人广场列表可用", attempts);
            if (state == "scope")
                return new(false, ClientFault.NeedsShopOpen, "NEEDS_SHOP_OPEN:当前连接的页面不是达人广场列表", attempts);
            if (timer.ElapsedMilliseconds >= waitMs)
                return new(false, ClientFault.ListChanged, "LIST_CHANGED:达人广场列表没有加载出达人", attempts);
            await Task.Delay(500, ct);
        }
    }

    /// <summary>
    /// Evaluates a script that answers JSON with a string state. Null means the page did not
    /// answer usably (lost socket, timeout, script error or a reply without state); cancellation
    /// of ct is thrown.
    /// </summary>
    internal static async Task<JsonElement?> EvalAsync(CdpClient cdp, string script, int timeoutMs, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            var raw = await cdp.EvaluateAsync(script, timeoutMs).WaitAsync(ct);
            if (raw is null || raw.StartsWith("JS异常:", StringComparison.Ordinal)) return null;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("state", out var s)
                && s.ValueKind == JsonValueKind.String ? root.Clone() : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>连接目标的 ws 地址带着 DevTools 端口。</summary>
    internal static int PortOf(CdpClient cdp) =>
        Uri.TryCreate(cdp.CurrentTarget?.WsUrl, UriKind.Absolute, out var ws) && ws.Port > 0 ? ws.Port : DefaultPort;

    private static string? QueryValue(string url, string name)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var eq = pair.IndexOf('=');
            if (eq > 0 && Uri.UnescapeDataString(pair[..eq]) == name)
                return Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }
}
