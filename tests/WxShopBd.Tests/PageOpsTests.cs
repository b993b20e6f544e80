using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;
using Xunit;

namespace WxShopBd.Tests;

/// <summary>
/// A headless Chromium on a free loopback port, and a loopback server for its pages whose list
/// and detail requests the test answers. Both are stopped at the end.
/// </summary>
public sealed class PageOpsBrowser : IDisposable
{
    /// <summary>
    /// The square: its list request, and the creators of the page shown rendered as the client's
    /// Vue 3 components (one per creator, its list entry in props) under #app, with 上一页 and
    /// 下一页. It asks for its list when it loads and then every 300 ms, as a list that refreshes
    /// itself; with "once" in its query it asks only when it loads or turns a page.
    /// </summary>
    internal const string SquarePage = """
        <!doctype html><meta charset="utf-8"><div id="app"></div><button>上一页</button><button>下一页</button><script>
        var page=1,app=document.getElementById('app'),turn=document.querySelectorAll('button');
        function load(){fetch('/api/getSquareTalentList',{method:'POST',headers:{'Content-Type':'application/json','X-Token':'t-1'},
          body:JSON.stringify({pageNum:page,pageSize:20,filter:{cat:'美妆'}})}).then(function(r){return r.json();}).then(function(a){
          app.innerHTML='';
          app._vnode={children:(a.list||[]).map(function(t){
            var el=app.appendChild(document.createElement('div'));el.dataset.appid=t.talentAppid;
            el.appendChild(document.createElement('span')).textContent=t.finderInfo.nickname;
            return {component:{props:{item:t},subTree:{el:el}}};})};});}
        turn[0].onclick=function(){page--;load();};
        turn[1].onclick=function(){page++;load();};
        load();
        if(!/once/.test(location.search))setInterval(load,300);
        </script>
        """;
    /// <summary>A creator's card opens the detail in the same tab; there 联系达人 is disabled.</summary>
    private const string SameTabDetail = """
        <script>app.onclick=function(e){var c=e.target.closest('[data-appid]');
        if(c)location.href='/findersquare/finder-detail?talentAppid='+c.dataset.appid;};</script>
        """;
    private readonly TestChromium _chromium = new();
    private readonly HttpListener _http = new();
    private readonly string _pageId;
    public int DevToolsPort => _chromium.Port;
    public string Origin { get; }
    /// <summary>Answer to the list request, by the page number it asks for.</summary>
    public Func<int, string> ListAnswer { get; set; } = _ => """{"list":[],"totalNum":0}""";
    /// <summary>Answer to a detail request, by appid and card type.</summary>
    public Func<string, string, string> DetailAnswer { get; set; } = (_, _) => "{}";
    public List<(string Path, JsonElement Body, string? Token)> Requests { get; } = [];

    public PageOpsBrowser()
    {
        Origin = $"http://127.0.0.1:{TestChromium.FreePort()}";
        _http.Prefixes.Add(Origin + "/");
        _http.Start();
        _ = Task.Run(ServeAsync);
        // xunit does not dispose a fixture whose constructor threw, so a failed start stops here.
        try { _pageId = CdpClient.ListTargetsAsync(DevToolsPort, default).GetAwaiter().GetResult().First(t => t.Type == "page").Id; }
        catch { Dispose(); throw; }
    }

    /// <summary>Connects to the browser's first page and loads url in it.</summary>
    public async Task<CdpClient> OpenAsync(string url)
    {
        var cdp = new CdpClient();
        var (ok, error) = await cdp.ConnectToTargetAsync(DevToolsPort, t => t.Id == _pageId, default);
        Assert.True(ok, error);
        await cdp.NavigateAsync(url);
        for (var sw = Stopwatch.StartNew(); await cdp.EvaluateAsync("location.href+' '+document.readyState", 3000) != url + " complete"; await Task.Delay(100))
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15), "page did not load: " + url);
        return cdp;
    }

    public int[] PagesAsked()
    {
        lock (Requests) return Requests.Where(r => r.Path.EndsWith("getSquareTalentList")).Select(r => r.Body.GetProperty("pageNum").GetInt32()).ToArray();
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = await _http.GetContextAsync(); } catch { return; }
            var path = c.Request.Url!.AbsolutePath;
            var text = new StreamReader(c.Request.InputStream).ReadToEnd();
            var body = text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default;
            var token = c.Request.Headers["X-Token"];
            if (text.Length > 0) lock (Requests) Requests.Add((path, body, token));
            var (type, answer) = path switch
            {
                "/api/getSquareTalentList" => ("application/json", ListAnswer(body.GetProperty("pageNum").GetInt32())),
                // Without the page's token the server refuses, as the platform would.
                "/shop/fullusercard/get_list" => ("application/json", token != "t-1" ? """{"code":403}"""
                    : DetailAnswer(body.GetProperty("talentAppid").GetString()!, body.GetProperty("cardType").GetString()!)),
                "/findersquare" => ("text/html; charset=utf-8", SquarePage + SameTabDetail),
                "/findersquare/finder-detail" => ("text/html; charset=utf-8", "<!doctype html><meta charset=\"utf-8\"><button disabled>联系达人</button>"),
                _ => ("text/html; charset=utf-8", "<!doctype html><title>page</title>"),
            };
            var bytes = Encoding.UTF8.GetBytes(answer);
            c.Response.ContentType = type;
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        _chromium.Dispose();
        _http.Close();
    }
}

public sealed class PageOpsTests(PageOpsBrowser browser) : IClassFixture<PageOpsBrowser>
{
    /// <summary>A list answer of size entries a{n} for the page, with the given total.</summary>
    private static string List(int page, int total, int size = 20) => JsonSerializer.Serialize(new
    {
        totalNum = total,
        list = Enumerable.Range((page - 1) * size + 1, size).Where(n => n <= total)
            .Select(n => new { talentAppid = "a" + n, finderInfo = new { nickname = "达人" + n } })
    });

    [Fact]
    public async Task ReaderReissuesThePagesOwnRequestPageByPageUntilAStopRule()
    {
        browser.ListAnswer = page => List(page, 45);
        await using var cdp = await browser.OpenAsync(browser.Origin + "/findersquare?once");
        var checks = 0;
        var reader = new SquareReader(cdp) { CheckAuthorization = () => checks++ };
        // The page's first request went out before the capture, so the list is reloaded once
        // (its next page), that request is the one kept, and the list is turned back.
        var (ok, raw) = await reader.CaptureFilterAsync();
        Assert.True(ok, raw);
        Assert.Contains("\"pageNum\":2", raw);
        Assert.Equal("t-1", reader.Headers["X-Token"]);
        Assert.EndsWith("2,1", string.Join(",", browser.PagesAsked()));

        // Reading starts at the page shown before the reload.
        lock (browser.Requests) browser.Requests.Clear();
        var checksBefore = checks;
        var (some, total, error) = await reader.FetchTalentsAsync(22);
        Assert.Null(error);
        Assert.Equal(45, total);
        Assert.Equal(Enumerable.Range(1, 22).Select(n => "a" + n), some.Select(t => t.TalentAppid));
        Assert.Equal(new[] { 1, 2 }, browser.PagesAsked());
        // Each re-issued request is the page's own: its filter, its header, only the page changed.
        Assert.All(browser.Requests, r =>
        {
            Assert.Equal("美妆", r.Body.GetProperty("filter").GetProperty("cat").GetString());
            Assert.Equal("t-1", r.Token);
        });
        Assert.Equal(2, checks - checksBefore);

        // The answer's total ends the reading; without a total, an empty page does.
        lock (browser.Requests) browser.Requests.Clear();
        var (all, _, _) = await reader.FetchTalentsAsync(100);
        Assert.Equal(45, all.Count);
        Assert.Equal(new[] { 1, 2, 3 }, browser.PagesAsked());
        browser.ListAnswer = page => List(page, 45).Replace("\"totalNum\":45", "\"totalNum\":0");
        lock (browser.Requests) browser.Requests.Clear();
        (all, _, _) = await reader.FetchTalentsAsync(100);
        Assert.Equal(45, all.Count);
        Assert.Equal(new[] { 1, 2, 3, 4 }, browser.PagesAsked());

        // A server that ignores the page number brings nobody new on the second page.
        browser.ListAnswer = _ => List(1, 45);
        lock (browser.Requests) browser.Requests.Clear();
        (all, _, _) = await reader.FetchTalentsAsync(100);
        Assert.Equal(20, all.Count);
        Assert.Equal(new[] { 1, 2 }, browser.PagesAsked());

        // An answer that is not a list stops with an error and keeps what was read.
        browser.ListAnswer = page => page == 1 ? List(1, 45) : """{"errcode":-1}""";
        (all, _, error) = await reader.FetchTalentsAsync(100);
        Assert.Equal(20, all.Count);
        Assert.StartsWith("第 2 页答复不是达人列表", error);
    }

    [Fact]
    public async Task CollectorSavesTheThreeAnswersAskedWithTheCapturedHeaders()
    {
        using var temp = new TempDb();
        var store = new TalentStore(temp.Db);
        var log = new OpLogStore(temp.Db);
        store.Upsert([new Talent { TalentAppid = "a1", Nickname = "甲", FinderUsername = "f1" },
            new Talent { TalentAppid = "a2", Nickname = "乙", FinderUsername = "f2" }]);
        browser.DetailAnswer = (appid, card) => appid != "a1" ? """{"code":0}""" : card switch
        {
            "core" => """{"code":0,"payUv":"321"}""",
            "fans" => """{"fanFeatureInfo":{"featureSex":"女"}}""",
            _ => """{"liveCnt":"7"}""",
        };
        await using var cdp = await browser.OpenAsync(browser.Origin + "/findersquare");
        var collector = new DetailCollector(cdp, store, log) { CheckAuthorization = () => { } };
        var (ok, failed, summary) = await collector.RunAsync(store.List(), true, default);

        // The server answers only requests carrying the page's token, so a saved detail shows the
        // captured headers went along; a creator whose answers hold nothing is not marked.
        Assert.Equal((1, 1), (ok, failed));
        Assert.Contains("成功 1 位", summary);
        var a1 = store.GetByAppid("a1")!;
        Assert.Equal(("321", "女", "7"), (a1.PayUv, a1.FansSex, a1.LiveCnt));
        Assert.False(string.IsNullOrEmpty(a1.DetailCollectedAt));
        Assert.True(string.IsNullOrEmpty(store.GetByAppid("a2")!.DetailCollectedAt));
        lock (browser.Requests)
            Assert.Equal(new[] { "core", "fans", "sales" }, browser.Requests.Where(r => r.Path.EndsWith("get_list")
                && r.Body.GetProperty("talentAppid").GetString() == "a1").Select(r => r.Body.GetProperty("cardType").GetString()));

        // A refused authorization stops before the page is asked for anything.
        lock (browser.Requests) browser.Requests.Clear();
        var refused = new DetailCollector(cdp, store, log) { CheckAuthorization = () => throw new ActivationRequiredException("未授权") };
        await Assert.ThrowsAsync<ActivationRequiredException>(() => refused.RunAsync(store.List(), true, default));
        Assert.Empty(browser.Requests);
    }

    [Fact]
    public async Task OperationsOnAPlainPageAnswerWithTheirTextInsteadOfThrowing()
    {
        await using var cdp = await browser.OpenAsync("about:blank");
        var ops = new ClientOps(cdp, (_, _, _) => Task.FromResult((false, "没有这个页签")), () => cdp);
        Assert.Contains("不是达人广场列表", await ops.OpenTalentDetailByClickAsync("甲", "a1", default));
        Assert.StartsWith("IDENTITY_UNCONFIRMED:", await ops.OpenTalentDetailByClickAsync("甲", "", default));
        Assert.Equal((false, "当前页面不是达人广场列表，未翻页"), await ops.NextListPageAsync(default));
        Assert.Equal("NEEDS_SHOP_OPEN:未能回到达人广场页：没有这个页签", await ops.BackToSquareAsync(default));
        var (room, roomError) = await ops.CreateSessionAndGetRoomIdAsync(true, default, "a1");
        Assert.Equal(((string?)null, "当前连接不在达人详情页，未建会话"), (room, roomError));
        var health = await ClientOps.CheckSquareHealthAsync(cdp, default);
        Assert.Equal((false, ClientFault.NeedsShopOpen), (health.Recovered, health.Fault));
        // None of them moved the page.
        Assert.Equal("about:blank", await cdp.EvaluateAsync("location.href", 3000));

        // Without a connection each says so.
        var lost = new ClientOps(new CdpClient(), null, () => null);
        Assert.StartsWith("CONNECTION_LOST:", await lost.OpenTalentDetailByClickAsync("甲", "a1", default));
        Assert.StartsWith("CONNECTION_LOST:", (await lost.NextListPageAsync(default)).detail);
        Assert.StartsWith("NEEDS_SHOP_OPEN:", await lost.BackToSquareAsync(default));
        Assert.StartsWith("CONNECTION_LOST:", (await lost.CreateSessionAndGetRoomIdAsync(true, default, "a1")).error);
        Assert.Equal(ClientFault.ConnectionLost, (await ClientOps.CheckSquareHealthAsync(new CdpClient(), default)).Fault);
    }

    [Fact]
    public async Task AStopDuringTheCooldownAfterFiveFailuresInARowEndsTheRunWithItsSummary()
    {
        browser.ListAnswer = page => List(page, 6);
        var square = browser.Origin + "/findersquare?once";
        await using var cdp = await browser.OpenAsync(square);
        using var temp = new TempDb();
        using var stop = new CancellationTokenSource();
        async Task<(bool, string)> BackToSquare(string keyword, string? exclude, CancellationToken ct)
        {
            await cdp.NavigateAsync(square);
            while (await cdp.EvaluateAsync("location.href+' '+document.readyState", 3000) != square + " complete") await Task.Delay(100, ct);
            return (true, "");
        }
        var runner = new BdRunner(() => cdp, new TalentStore(temp.Db), new OpLogStore(temp.Db), new ScriptStore(temp.Db),
            new MaterialStore(temp.Db), switchTarget: BackToSquare) { CheckAuthorization = () => { } };
        var finished = new List<SendTargetState>();
        runner.TargetFinished += (_, _, state, _) => finished.Add(state);
        runner.Progress += m => { if (m.StartsWith("连续 5 位失败")) stop.Cancel(); };

        // Each creator's 联系达人 is disabled, so five fail in a row and the user stops the sixth's cooldown.
        var result = await runner.RunAsync(Enumerable.Range(1, 6).Select(n => new Talent { TalentAppid = "a" + n, Nickname = "达人" + n }).ToList(),
            true, null, false, stop.Token);
        Assert.StartsWith("处理 0 位｜联系方式 0｜建会话 0｜发送 0｜失败 5", result.Summary);
        Assert.Equal([.. Enumerable.Repeat(SendTargetState.Failed, 5), SendTargetState.Interrupted], finished);
    }

    [Fact]
    public async Task ExtraTabsAreClosedDetailFirstDownToTheBaseline()
    {
        await using var cdp = await browser.OpenAsync(browser.Origin + "/page");
        using var http = new HttpClient();
        string[] urls = [browser.Origin + "/shop/kf/collab/im?roomId=r1", browser.Origin + "/findersquare/finder-detail?talentAppid=a1"];
        foreach (var url in urls)
            (await http.PutAsync($"http://127.0.0.1:{browser.DevToolsPort}/json/new?{url}", null)).EnsureSuccessStatusCode();
        async Task<string[]> Pages() => (await CdpClient.ListTargetsAsync(browser.DevToolsPort, default))
            .Where(t => t.Type == "page").Select(t => t.Url).ToArray();
        for (var sw = Stopwatch.StartNew(); urls.Except(await Pages()).Any(); await Task.Delay(100))
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15));
        var ops = new ClientOps(cdp, null, () => cdp);

        Assert.StartsWith("无需清理", await ops.CloseExtraTabsAsync(default, 3));
        Assert.StartsWith("已关闭 1 个", await ops.CloseExtraTabsAsync(default, 2));
        Assert.Equal(new[] { browser.Origin + "/page", urls[0] }, (await Pages()).OrderBy(u => u.Length));
        Assert.StartsWith("已关闭 1 个", await ops.CloseExtraTabsAsync(default, 1));
        Assert.Equal(new[] { browser.Origin + "/page" }, await Pages());
    }
}

public sealed class ContactFrequencyCooldownTests
{
    [Fact]
    public async Task CooldownGivesUpAfterTenRoundsInARowAndAStopStillRestoresTheTimeout()
    {
        Assert.True(ContactFrequencyCooldown.IsLimited("联系操作频繁，平台要求稍后再试：操作过于频繁"));
        Assert.False(ContactFrequencyCooldown.IsLimited("CONTACT_FREQUENCY_STOP:联系操作频繁，连续冷却 10 次（每次 3 分钟）后仍未恢复"));
        Assert.False(ContactFrequencyCooldown.IsLimited(null));
        var pauses = new List<bool>();
        var reports = new List<string>();
        var checks = 0;

        // The eleventh round in a row is refused at once, without waiting; a contact resets the count.
        var spent = new ContactFrequencyCooldown(10);
        Assert.False(await spent.WaitBeforeRetryAsync(() => checks++, pauses.Add, reports.Add, default));
        Assert.Empty(pauses);
        spent.MarkContactConfirmed();
        Assert.Equal(0, spent.ConsecutiveWaits);

        // A round is three minutes; a stop during it restores the per-creator timeout and retries nothing.
        using var stop = new CancellationTokenSource();
        var last = new ContactFrequencyCooldown(9);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => last.WaitBeforeRetryAsync(
            () => checks++, pauses.Add, m => { reports.Add(m); stop.Cancel(); }, stop.Token));
        Assert.Equal(["联系操作频繁，第 10/10 次冷却，还剩 3:00"], reports);
        Assert.Equal(new[] { true, false }, pauses);
        Assert.Equal(0, checks);
    }
}
