/*
 * Runs a fake shop client and drives the square panels against it. Headless Chromium loads every
 * page under one origin, and its host resolver rule sends that origin to a local TLS listener. The
 * listener serves pages and a small JSON API, writing what each page asked into Asked as "shop
 * what detail". Each shop's square and KF page share a browser context, so a room id posted from a
 * detail page reaches only that shop's KF page. The tests join ClientPanel and SquarePanel as
 * MainForm does, and check Asked, the panel's labels and the stores.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using WxShopBd.App;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using Xunit;

namespace WxShopBd.Tests;

/// <summary>
/// A small fake of the shop client in a headless Chromium. Its shell window (a file page) shows two
/// shop tabs, 甲店 selected, and their KF views; each shop's pages, its KF page and its square, are
/// in a browser context of their own, under the client's origin, served by the test's https
/// listener. The square lists three creators, two to a page, and asks for its list once when it
/// loads; a creator's card opens the detail page, whose 联系达人 shows the platform's notice and,
/// while the shop has contacts left today, opens the conversation in the shop's own KF page. What
/// the pages asked is recorded as "shop what detail".
/// </summary>
public sealed class FakeShopClient : IDisposable
{
    /// <summary>
    /// Every page is loaded under this origin; Chromium's host rule maps its host to the listener's
    /// port.
    /// </summary>
    private const string Origin = "https://store.weixin.qq.com";
    private static readonly (string Id, string Name)[] Shops = [("shop-a", "甲店"), ("shop-b", "乙店")];
    /// <summary>
    /// Two creators to a square page, so page 2 holds only c3.
    /// </summary>
    private static readonly (string Appid, string Nick)[] Creators = [("c1", "达人一"), ("c2", "达人二"), ("c3", "达人三")];

    /// <summary>On every KF page: the shop's id (kept in a cookie of its context), and a conversation opened from a detail page.</summary>
    private const string KfScript = """
        <!doctype html><meta charset="utf-8"><script>
        window.getUUID=function(){var m=/(?:^|; )s=([^;]*)/.exec(document.cookie);return m&&m[1];};
        new BroadcastChannel('kf').onmessage=function(e){location.href='/shop/kf/collab/im?mode=business&roomId='+e.data;};
        </script>
        """;
    /// <summary>
    /// Appended to the square page: a click inside an element carrying data-appid opens that
    /// creator's detail page in a new window. Popups are allowed by a Chromium flag.
    /// </summary>
    private const string SquareClick = """
        <script>app.onclick=function(e){var c=e.target.closest('[data-appid]');
        if(c)window.open('/shop/findersquare/finder-detail?talentAppid='+c.dataset.appid);};</script>
        """;
    /// <summary>
    /// The button sends the page's query to /api/contact and shows the notice. If a room id came
    /// back, it posts that id on the 'kf' channel 1.5 s later, so a KF page of the same context
    /// opens the conversation.
    /// </summary>
    private const string DetailPage = """
        <!doctype html><meta charset="utf-8"><button>联系达人</button><p></p><script>
        document.querySelector('button').onclick=function(){fetch('/api/contact'+location.search).then(function(r){return r.json();}).then(function(a){
          document.querySelector('p').textContent=a.notice;
          if(a.roomId)setTimeout(function(){new BroadcastChannel('kf').postMessage(a.roomId);},1500);});};
        </script>
        """;
    /// <summary>The business conversation of one room: its list row, title, editor, file input, creator card with the contact popover, upload dialog.</summary>
    private const string ConversationPage = """
        <div id="app"><div class="session-section"><div class="session-tab"><div class="tab-list-item active"><span class="tab-title">商务</span></div></div>
        <div class="session-item-container" data-room-id="__ROOM__"><div class="session-list-card current">__NICK__</div></div></div>
        <div class="session-content"><div class="chat-title"><span class="chat-customer-account">@__NICK__</span></div>
        <textarea class="text-area"></textarea><div class="chat_icon"><input type="file" id="collab-file2"></div></div>
        <div class="talent-info-panel"><div class="talent-info-card"><div class="weui-desktop-popover__wrp">
        <a class="kf-link action-link">联系方式</a><div class="contact-popover" hidden></div></div></div></div>
        <div class="file-upload-dialog" hidden><button>取消</button><button>发送</button></div></div><script>
        var room='__ROOM__',q=function(s){return document.querySelector(s);},dialog=q('.file-upload-dialog');
        q('#app')._vnode={component:{type:{__name:'TalentInfoCard'},props:{roomId:room,info:{talentAppid:'__APPID__',nickName:'__NICK__'}},subTree:{el:q('.talent-info-card')}}};
        function post(what,body){body.room=room;return fetch('/api/'+what,{method:'POST',body:JSON.stringify(body)}).then(function(r){return r.json();});}
        function refresh(){fetch('/api/user_get_room_msg?room_id='+room);}
        q('.kf-link').onclick=function(){post('view',{}).then(function(values){var p=q('.contact-popover');p.hidden=false;
          values.forEach(function(v){var d=p.appendChild(document.createElement('div'));d.className='contact-popover__value';d.textContent=v;});});};
        q('textarea').onkeydown=function(e){if(e.key!=='Enter')return;post('text',{content:this.value}).then(refresh);this.value='';};
        q('input').onchange=function(){dialog.hidden=false;};
        dialog.lastChild.onclick=function(){dialog.hidden=true;post('file',{name:q('input').files[0].name}).then(refresh);};
        </script>
        """;

    /// <summary>
    /// Holds the certificate files and the shell page; removed on Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wxshopbd-client-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the system pick a free loopback port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The DevTools connection to the browser endpoint, used for creating contexts and targets.
    /// </summary>
    private readonly ClientWebSocket _browser = new();
    /// <summary>
    /// Sent messages by room, each kept as the JSON row that user_get_room_msg returns.
    /// </summary>
    private readonly List<(string Room, string Json)> _messages = [];
    private X509Certificate2? _certificate;
    private TestChromium? _chromium;
    /// <summary>
    /// Contacts used so far, by shop id.
    /// </summary>
    private readonly Dictionary<string, int> _contacts = [];
    /// <summary>
    /// Ids of DevTools commands, so each reply can be matched to its command.
    /// </summary>
    private int _calls;

    /// <summary>
    /// The port Chromium serves DevTools on.
    /// </summary>
    public int Port => _chromium!.Port;
    /// <summary>Each shop's square page, by shop id.</summary>
    public Dictionary<string, string> Squares { get; } = [];
    public List<string> Asked { get; } = [];
    /// <summary>How many creators each shop may contact today.</summary>
    public int ContactsPerShop { get; set; } = 20;

    /// <summary>
    /// Steps run in order: certificate, listener, accept loop, Chromium pointed at the listener's
    /// port, then the pages. Any failure disposes what was built and rethrows.
    /// </summary>
    public FakeShopClient()
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // A self-signed certificate for the origin's host; Chromium accepts it through
            // --ignore-certificate-errors.
            Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=store.weixin.qq.com -keyout key.pem -out cert.pem");
            // Mono reads a PKCS#12 file only with the older encryption.
            Run("pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:x -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            _certificate = new X509Certificate2(Path.Combine(_folder, "cert.pfx"), "x");
            _listener.Start();
            _ = AcceptAsync();
            _chromium = new TestChromium("--ignore-certificate-errors --disable-popup-blocking --host-resolver-rules=\"MAP store.weixin.qq.com 127.0.0.1:"
                + ((IPEndPoint)_listener.LocalEndpoint).Port + "\"");
            OpenPagesAsync().GetAwaiter().GetResult();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Runs openssl in the working folder. Stderr is read before waiting for exit, so a full pipe
    /// cannot stall the child; a non-zero exit throws with that output.
    /// </summary>
    private void Run(string arguments)
    {
        using var openssl = Process.Start(new ProcessStartInfo("openssl", arguments)
            { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardError = true })!;
        var error = openssl.StandardError.ReadToEnd();
        openssl.WaitForExit();
        if (openssl.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + ": " + error);
    }

    /// <summary>The shell, then each shop's KF page and square in a new browser context; each square shows its list before the next shop opens.</summary>
    private async Task OpenPagesAsync()
    {
        // The shell is written under resources/app.asar/out/renderer in the working folder.
        var shell = Path.Combine(_folder, "resources", "app.asar", "out", "renderer", "index.html");
        Directory.CreateDirectory(Path.GetDirectoryName(shell)!);
        // One header tab per shop, the first marked selected, and one webview per shop with its
        // own partition. The script gives each webview a getURL that returns its src, and makes a
        // click select that tab alone.
        File.WriteAllText(shell, "<!doctype html><meta charset=\"utf-8\"><div class=\"header-tabs\">" + string.Concat(Shops.Select((s, i) =>
                $"<div class=\"tab{(i == 0 ? " selected" : "")}\" data-uuid=\"{s.Id}\"><span class=\"nickname\"><span class=\"title\">{s.Name}</span></span></div>"))
            + "</div>" + string.Concat(Shops.Select(s =>
                $"<webview class=\"kf-webview\" id=\"{s.Id}\" data-uuid=\"{s.Id}\" partition=\"persist:{s.Id}\" src=\"{Origin}/shop/kf\"></webview>"))
            + "<script>document.querySelectorAll('webview').forEach(function(v){v.getURL=function(){return v.getAttribute('src');};});"
            + "var tabs=document.querySelectorAll('.tab');tabs.forEach(function(t){t.onclick=function(){"
            + "tabs.forEach(function(o){o.classList.toggle('selected',o===t);});};});</script>");
        // /json/version gives the browser's WebSocket endpoint.
        using (var http = new HttpClient())
            await _browser.ConnectAsync(new Uri(JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{Port}/json/version"))
                .RootElement.GetProperty("webSocketDebuggerUrl").GetString()!), default);
        await BrowserAsync("Target.createTarget", new { url = new Uri(shell).AbsoluteUri });
        foreach (var (id, _) in Shops)
        {
            // A fresh context per shop keeps each shop's cookie apart from the other's.
            var context = (await BrowserAsync("Target.createBrowserContext", new { })).GetProperty("browserContextId").GetString();
            // The s query makes the listener set the shop's cookie, which the KF script reads back
            // through getUUID.
            await BrowserAsync("Target.createTarget", new { url = $"{Origin}/shop/kf?s={id}", browserContextId = context });
            // The square's target id is kept so tests can tell which shop's square a connection
            // chose.
            Squares[id] = (await BrowserAsync("Target.createTarget", new { url = $"{Origin}/shop/findersquare?once&s={id}", browserContextId = context }))
                .GetProperty("targetId").GetString()!;
            // Waits up to 15 s for "<id> list 1", so shop-a's square has asked for its list before
            // shop-b's opens.
            for (var sw = Stopwatch.StartNew(); !Saw(id + " list 1"); await Task.Delay(50))
                if (sw.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException(id + "'s square did not load");
        }
    }

    /// <summary>One DevTools command on the browser's own endpoint.</summary>
    private async Task<JsonElement> BrowserAsync(string method, object parameters)
    {
        // Replies are matched by id; events and other replies read meanwhile are dropped.
        var id = ++_calls;
        await _browser.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters })),
            WebSocketMessageType.Text, true, default);
        // A 64 KiB buffer, with the frames of one message gathered until EndOfMessage.
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult part;
            do { part = await _browser.ReceiveAsync(new ArraySegment<byte>(buffer), default); message.Write(buffer, 0, part.Count); }
            while (!part.EndOfMessage);
            var reply = JsonDocument.Parse(message.ToArray()).RootElement;
            if (reply.TryGetProperty("id", out var n) && n.GetInt32() == id)
                return reply.TryGetProperty("result", out var result) ? result : throw new InvalidOperationException(method + ": " + reply);
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Accepting throws once the listener is stopped, which ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One HTTP/1.1 request per connection.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var ssl = new SslStream(client.GetStream());
            // TLS 1.2 only, no client certificate, no revocation check.
            await ssl.AuthenticateAsServerAsync(_certificate!, false, SslProtocols.Tls12, false);
            var head = new StringBuilder();
            // Reads the head one byte at a time, so no body byte is consumed, until the blank line
            // that ends the headers.
            for (var one = new byte[1]; head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n"; head.Append((char)one[0]))
                if (await ssl.ReadAsync(one, 0, 1) == 0) return;
            var lines = head.ToString().Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
            string Header(string name) => lines.Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault() ?? "";
            // A missing or unreadable Content-Length means no body.
            var body = new byte[int.TryParse(Header("Content-Length"), out var length) ? length : 0];
            for (int read = 0, n; read < body.Length; read += n)
                if ((n = await ssl.ReadAsync(body, read, body.Length - read)) == 0) return;
            var target = lines[0].Split(' ')[1];
            // The query keeps its leading '?', which Param's pattern needs. For example,
            // "/shop/kf?s=shop-a" gives path "/shop/kf" and query "?s=shop-a".
            var (path, query) = target.IndexOf('?') is var q and >= 0 ? (target.Substring(0, q), target.Substring(q)) : (target, "");
            // The s query wins over the cookie; the reply then sets that cookie, so the context's
            // later requests carry the shop.
            var shop = Param(query, "s") ?? Regex.Match(Header("Cookie"), "(?:^|; )s=([^;]*)").Groups[1].Value;
            // A body is parsed as JSON whenever one was sent.
            var (type, answer) = Answer(path, query, shop, body.Length > 0 ? JsonDocument.Parse(body).RootElement : default);
            var bytes = Encoding.UTF8.GetBytes(answer ?? "");
            var reply = Encoding.UTF8.GetBytes($"HTTP/1.1 {(answer is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: {type}; charset=utf-8\r\n"
                + $"Content-Length: {bytes.Length}\r\n" + (Param(query, "s") is { } s ? $"Set-Cookie: s={s}; Path=/\r\n" : "")
                + "Connection: close\r\n\r\n").Concat(bytes).ToArray();
            await ssl.WriteAsync(reply, 0, reply.Length);
        }
        catch (Exception e) when (e is not (IOException or AuthenticationException or ObjectDisposedException)) { Record("error " + e.Message); }
        catch { }
        finally { client.Close(); }
    }

    /// <summary>
    /// The first value of name after '?' or '&amp;', unescaped; null when absent.
    /// </summary>
    private static string? Param(string query, string name) =>
        Regex.Match(query, $"[?&]{name}=([^&]*)") is { Success: true } m ? Uri.UnescapeDataString(m.Groups[1].Value) : null;

    /// <summary>
    /// Requests are served on pool threads, so Asked is read and written under its own lock.
    /// </summary>
    private void Record(string what) { lock (Asked) Asked.Add(what); }

    private bool Saw(string what) { lock (Asked) return Asked.Contains(what); }

    private (string Type, string? Body) Answer(string path, string query, string shop, JsonElement body)
    {
        // The room comes from the POST body first, then from roomId or room_id in the query.
        var room = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("room", out var r) ? r.GetString()! : Param(query, "roomId") ?? Param(query, "room_id") ?? "";
        // A room "room-c3" gives appid c3; otherwise the talentAppid query is used.
        var appid = room.StartsWith("room-") ? room.Substring(5) : Param(query, "talentAppid") ?? "";
        const string html = "text/html", json = "application/json";
        switch (path)
        {
            case "/shop/kf": return (html, KfScript);
            case "/shop/kf/collab/im":
                // The conversation is filled with its room, appid and nickname. First throws for
                // an appid with no creator, and that error is recorded.
                return (html, KfScript + ConversationPage.Replace("__ROOM__", room).Replace("__APPID__", appid)
                    .Replace("__NICK__", Creators.First(c => c.Appid == appid).Nick));
            // The square's own markup comes from PageOpsBrowser.SquarePage, with the click script
            // added.
            case "/shop/findersquare": return (html, PageOpsBrowser.SquarePage + SquareClick);
            case "/shop/findersquare/finder-detail": return (html, DetailPage);
            case "/api/getSquareTalentList":
                // Page N answers with creators from index 2N − 2: page 1 gives c1 and c2, page 2
                // gives c3, and the total is 3.
                var page = body.GetProperty("pageNum").GetInt32();
                Record($"{shop} list {page}");
                return (json, JsonSerializer.Serialize(new { totalNum = Creators.Length, list = Creators.Skip(page * 2 - 2).Take(2)
                    .Select(c => new { talentAppid = c.Appid, finderInfo = new { nickname = c.Nick } }) }));
            case "/api/contact":
                Record($"{shop} contact {appid}");
                int left;
                // Counts this contact and computes what is left. With 20 allowed, the first
                // contact leaves 19; with 1 allowed, the first leaves 0 and still opens a room,
                // and the second leaves −1 and gets the limit notice.
                lock (_contacts) left = ContactsPerShop - (_contacts[shop] = _contacts.TryGetValue(shop, out var used) ? used + 1 : 1);
                return (json, left < 0 ? "{\"notice\":\"今日联系达人次数已达上限，请明日再试\"}"
                    : JsonSerializer.Serialize(new { roomId = "room-" + appid, notice = $"今日联系达人次数未达上限，还可联系 {left} 位" }));
            case "/api/view":
                Record($"{shop} view {appid}");
                // Contact values built from the appid: c1 gives wx_c1 and 13800000001.
                return (json, JsonSerializer.Serialize(new[] { "wx_" + appid, "1380000000" + appid.Substring(1) }));
            case "/api/text" or "/api/file":
                // Text arrives as content and is stored as content; a file arrives as name and is
                // stored as file_name, with a send time and is_fail 0.
                var (kind, field) = path == "/api/text" ? ("text", "content") : ("file", "file_name");
                var value = body.GetProperty(kind == "text" ? "content" : "name").GetString();
                Record($"{shop} {kind} {room} {value}");
                lock (_messages) _messages.Add((room, JsonSerializer.Serialize(new Dictionary<string, object?>
                    { ["room_id"] = room, [field] = value, ["send_time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["is_fail"] = 0 })));
                return (json, "{}");
            case "/api/user_get_room_msg":
                // The room's messages in the order sent, as the page's refresh asks for them.
                lock (_messages) return (json, "{\"msg_list\":[" + string.Join(",", _messages.Where(m => m.Room == room).Select(m => m.Json)) + "]}");
            // Any other path is answered 404.
            default: return (html, null);
        }
    }

    /// <summary>
    /// Also runs after a failed constructor, so it handles resources that were never created; a
    /// folder still in use is left behind.
    /// </summary>
    public void Dispose()
    {
        _browser.Dispose();
        _chromium?.Dispose();
        _listener.Stop();
        _certificate?.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

/// <summary>The square's runs from the panels joined as MainForm joins them, against the fake client.</summary>
public sealed class SquareRunTests
{
    /// <summary>
    /// The single control with that name anywhere below root; Single throws if none or several
    /// match.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>
    /// The bottom-docked label, where the panel writes its status.
    /// </summary>
    private static string Status(SquarePanel panel) => panel.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Bottom).Text;

    /// <summary>
    /// Both panels share the talent and log stores. The ClientPanel uses Chromium's DevTools port,
    /// and the SquarePanel reaches the browser only through delegates into that client.
    /// </summary>
    private static (ClientPanel, SquarePanel) Join(TempDb temp, CloudService cloud, FakeShopClient shop)
    {
        var talents = new TalentStore(temp.Db);
        var log = new OpLogStore(temp.Db);
        var client = new ClientPanel(talents, log, cloud, new SettingsStore(temp.Db)) { Port = shop.Port };
        return (client, new SquarePanel(temp.Db, talents, log,
            () => client.Cdp!,
            () => client.EnsureConnectedAsync(),
            (kw, ex, ct) => client.SwitchToTargetAsync(kw, ex, ct),
            ct => client.PinSquareTargetAsync(ct),
            cloud,
            ct => client.RecoverSquareAsync(ct),
            ct => client.EnsureSquareReadyAsync(ct),
            ct => client.ReadLoggedInShopsAsync(ct),
            (shopId, ct) => client.SelectShopAndEnsureSquareAsync(shopId, ct)));
    }

    /// <summary>读取已登录店铺, as the user clicks it; the start shop stays 当前店铺（自动识别）.</summary>
    private static async Task ReadShopsAsync(SquarePanel panel)
    {
        Find<Button>(panel, "squareRefreshShops").PerformClick();
        var shops = Find<Label>(panel, "squareLoggedInShops");
        // Waits up to 15 s for both shops to be listed, failing with the label's text.
        for (var sw = Stopwatch.StartNew(); shops.Text != "已登录 2 家：甲店、乙店"; await Task.Delay(100))
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15), shops.Text);
    }

    [Fact]
    public async Task OnlyContactsReadsFromPageOneAndRecordsEachContactUnderTheShopWhosePagesGotIt()
    {
        using var temp = new TempDb();
        using var shop = new FakeShopClient();
        var cloud = await SquareTests.Licensed(temp);
        await UiThread.Run(async () =>
        {
            var (client, panel) = Join(temp, cloud, shop);
            using (client)
            using (panel)
            {
                // 连接客户端 connects to 乙店's square; 甲店 is the shop selected in the client.
                Find<Button>(client, "clientConnect").PerformClick();
                // Waits until the connection has chosen a target.
                for (var sw = Stopwatch.StartNew(); client.Cdp?.CurrentTarget is null; await Task.Delay(100))
                    Assert.True(sw.Elapsed < TimeSpan.FromSeconds(15));
                // The connection lands on shop-b's square, the last page opened, even though 甲店 is
                // selected in the shell.
                Assert.Equal(shop.Squares["shop-b"], client.Cdp.CurrentTarget.Id);
                await ReadShopsAsync(panel);
                Find<NumericUpDown>(panel, "squareMaximumCount").Value = 2;
                await panel.RunAsync("collectcontacts", 0);
                // The run works in 甲店 and reports two contacts collected and two viewed.
                Assert.Equal("[甲店] 本店采集/查看 2 位；本轮共采到联系方式 2 位，查看 2 位。", Status(panel));
            }
        });
        // 甲店's square asked page 1 before the hook, page 2 for the reload, page 1 turning back, then
        // pages 1 and 2 were read; both creators were contacted (the first past the notice
        // 「今日联系达人次数未达上限，还可联系 19 位」) and viewed in 甲店's pages.
        Assert.Equal(["shop-a list 1", "shop-b list 1", "shop-a list 2", "shop-a list 1", "shop-a list 1", "shop-a list 2",
            "shop-a contact c1", "shop-a view c1", "shop-a contact c2", "shop-a view c2"], shop.Asked);
        // One day row for today, recorded under shop-a, 甲店, with two contacts.
        Assert.Equal(("shop-a", "甲店", 2), new AccountStatisticsStore(temp.Db).ReadCollectedByShopAndDay(1)
            .Select(d => (d.ShopId, d.ShopName, d.Contacts)).Single());
        // Each queued upload names the creator, its contact values and the shop whose pages got
        // them.
        var uploads = new SyncQueueStore(temp.Db).NextBatch(10)!.Items.Select(i => JsonDocument.Parse(i.Payload).RootElement)
            .Select(p => string.Join(" ", new[] { "appid", "wechatId", "phone", "shopId", "shopName" }.Select(k => p.GetProperty(k).GetString())));
        Assert.Equal(["c1 wx_c1 13800000001 shop-a 甲店", "c2 wx_c2 13800000002 shop-a 甲店"], uploads);
    }

    [Fact]
    public async Task TrueSendDeliversEachStepOfTheFlowToEachCreatorAndMovesToTheNextShopOnAnExplicitContactQuota()
    {
        using var temp = new TempDb();
        // Each shop may contact one creator today; the second creator is blacklisted, so the third,
        // on the square's second page, is the next one.
        using var shop = new FakeShopClient { ContactsPerShop = 1 };
        // c2 is blacklisted, so the next creator after c1 is c3 on page 2.
        new BlacklistStore(temp.Db).Add(BlacklistKind.Appid, "c2");
        var file = Path.Combine(temp.Folder, "报价单.pdf");
        File.WriteAllText(file, "%PDF-1.4");
        // A flow with a text step whose script has a {昵称} placeholder, then a file step.
        new SendFlowStore(temp.Db).Add("开场+报价", [
            new() { Kind = SendStepKind.Text, RefId = new ScriptStore(temp.Db).Add("开场", "你好，{昵称}") },
            new() { Kind = SendStepKind.File, RefId = new MaterialStore(temp.Db).Add("报价单", file) }]);
        var cloud = await SquareTests.Licensed(temp);
        await UiThread.Run(async () =>
        {
            var (client, panel) = Join(temp, cloud, shop);
            using (client)
            using (panel)
            {
                await ReadShopsAsync(panel);
                // Index 1 is the flow just added.
                Find<ComboBox>(panel, "squareSendFlow").SelectedIndex = 1;
                // Sending until the quota is on by default.
                Assert.True(Find<CheckBox>(panel, "squareSendUntilQuota").Checked);
                var strip = Find<Label>(panel, "sendStatisticsText");
                var counts = new List<string>();
                // Keeps only the run-count part of the strip on every change; Distinct below drops
                // repeats.
                strip.TextChanged += (_, _) => counts.Add(Regex.Match(strip.Text, @"本轮 \d+ 个账号 \d+ 条消息").Value);
                await panel.RunAsync("send_only", 0);
                Assert.Equal("本轮合计：处理 2 位｜联系方式 0｜建会话 2｜发送 2｜失败 0", Status(panel));
                // The strip counted each message as it was confirmed and the third creator once in each shop; a
                // run without a maximum shows no "/0".
                Assert.Equal(["本轮 0 个账号 0 条消息", "本轮 1 个账号 1 条消息", "本轮 1 个账号 2 条消息", "本轮 2 个账号 3 条消息", "本轮 2 个账号 4 条消息"],
                    counts.Distinct());
                Assert.Matches(@"^执行「开场\+报价」已完成 [^｜]*｜已处理 3 · 失败 0 · 待核验 0 · 跳过 0\r\n", strip.Text);
                // A second run starts again in 甲店, whose KF page the first run kept, and skips the sent creators.
                await panel.RunAsync("send_only", 0);
                // The second run finds every reachable creator already sent and processes none.
                Assert.Equal("本轮合计：处理 0 位｜联系方式 0｜建会话 0｜发送 0｜失败 0", Status(panel));
            }
        });
        // Each shop sent its creator the text, with the nickname filled in, then the file, in flow
        // order.
        Assert.Equal(["shop-a text room-c1 你好，达人一", "shop-a file room-c1 报价单.pdf", "shop-b text room-c3 你好，达人三", "shop-b file room-c3 报价单.pdf"],
            shop.Asked.Where(a => Regex.IsMatch(a, " (text|file) ")));
    }
}
