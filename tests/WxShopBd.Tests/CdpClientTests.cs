using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;
using Xunit;

namespace WxShopBd.Tests;

public sealed class CdpClientTests(CdpClientTests.Browser host) : IClassFixture<CdpClientTests.Browser>
{
    /// <summary>A headless Chromium on a free loopback port and a small site it can load, both stopped after the class.</summary>
    public sealed class Browser : IDisposable
    {
        private readonly Process _browser;
        private readonly HttpListener _site = new();
        private readonly string _profile = Path.Combine(Path.GetTempPath(), "wxshopbd-chromium-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }
        public string SiteUrl { get; }

        public Browser()
        {
            SiteUrl = $"http://127.0.0.1:{FreePort()}/";
            _site.Prefixes.Add(SiteUrl);
            _site.Start();
            _ = ServeAsync();
            Directory.CreateDirectory(_profile);
            _browser = Process.Start(new ProcessStartInfo("chromium",
                "--headless --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 --no-sandbox --disable-gpu " +
                $"--disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir={_profile} about:blank")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
            _browser.BeginErrorReadLine();
            _browser.BeginOutputReadLine();
            var portFile = Path.Combine(_profile, "DevToolsActivePort");
            for (int i = 0; i < 300 && Port == 0; i++)
            {
                Thread.Sleep(100);
                try { if (int.TryParse(File.ReadAllLines(portFile).FirstOrDefault(), out var p)) Port = p; } catch (IOException) { }
            }
            if (Port == 0) { Dispose(); throw new InvalidOperationException("Chromium did not start"); }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_site.IsListening)
            {
                HttpListenerContext c;
                try { c = await _site.GetContextAsync(); } catch { return; }
                string path = c.Request.Url!.AbsolutePath;
                string body = path.StartsWith("/api/")
                    ? "{\"path\":\"" + path + "\"}"
                    : "<html><head><title>测试页</title></head><body><input type=file id=f></body></html>";
                c.Response.ContentType = path.StartsWith("/api/") ? "application/json" : "text/html; charset=utf-8";
                var bytes = Encoding.UTF8.GetBytes(body);
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _browser.Kill(); _browser.WaitForExit(5000); } catch (InvalidOperationException) { }
            _site.Close();
            try { Directory.Delete(_profile, true); } catch (IOException) { }
        }
    }

    private async Task<CdpClient> OpenPageAsync()
    {
        var cdp = new CdpClient();
        var (ok, error) = await cdp.ConnectToTargetAsync(host.Port, t => t.Type == "page", default);
        Assert.True(ok, error);
        await cdp.NavigateAsync(host.SiteUrl + "page");
        await WaitForAsync(async () => await cdp.EvaluateAsync("document.title", 2000) == "测试页");
        return cdp;
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 50; i++) { if (await condition()) return; await Task.Delay(100); }
        Assert.Fail("condition not reached");
    }

    [Fact]
    public async Task ListsConnectsEvaluatesAndNavigates()
    {
        var page = Assert.Single(await CdpClient.ListTargetsAsync(host.Port, default), t => t.Type == "page");
        Assert.StartsWith("ws://127.0.0.1:", page.WsUrl);

        await using var cdp = await OpenPageAsync();
        Assert.True(cdp.IsConnected);
        Assert.Equal(page.Id, cdp.CurrentTarget!.Id);
        Assert.Equal(host.SiteUrl + "page", await cdp.EvaluateAsync("location.href", 2000));
        Assert.Equal("3", await cdp.EvaluateAsync("1+2", 2000));
        Assert.Equal("{\"a\":[1,\"x\"]}", await cdp.EvaluateAsync("({a:[1,'x']})", 2000));
        Assert.Equal("7", await cdp.EvaluateAsync("new Promise(r=>setTimeout(()=>r(7),50))", 2000));
        Assert.Null(await cdp.EvaluateAsync("null", 2000));
        var thrown = await cdp.EvaluateAsync("(function(){throw new Error('坏了');})()", 2000);
        Assert.StartsWith("JS异常:", thrown);
        Assert.Contains("坏了", thrown);

        // No matching target leaves the connection as it was.
        var (ok, error) = await cdp.ConnectToTargetAsync(host.Port, t => t.Url.Contains("findersquare"), default);
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(error));
        Assert.True(cdp.IsConnected);
        Assert.Equal(page.Id, cdp.CurrentTarget!.Id);
    }

    [Fact]
    public async Task TimeoutAndLostConnectionGiveNullNotAnAnswer()
    {
        var cdp = await OpenPageAsync();
        var timer = Stopwatch.StartNew();
        Assert.Null(await cdp.EvaluateAsync("new Promise(function(){})", 300));
        Assert.True(timer.ElapsedMilliseconds < 3000);
        Assert.Equal("2", await cdp.EvaluateAsync("1+1", 2000));
        await cdp.DisposeAsync();
        Assert.False(cdp.IsConnected);
        Assert.Null(await cdp.EvaluateAsync("1+1", 2000));
        Assert.False((await new CdpClient().ConnectToTargetAsync(Browser.FreePort(), _ => true, default)).Ok);
    }

    [Fact]
    public async Task ApiResponseCarriesBodiesOfWatchedUrlsOnly()
    {
        await using var cdp = await OpenPageAsync();
        var seen = new List<(string Url, string Body)>();
        cdp.ApiResponse += (url, body) => { lock (seen) seen.Add((url, body)); };
        cdp.WatchUrlKeyword("Room_Msg");
        await cdp.EnableNetworkAsync();
        Assert.Equal("2", await cdp.EvaluateAsync(
            "Promise.all([fetch('/api/other'),fetch('/api/user_get_room_msg?x=1')].map(p=>p.then(r=>r.text()))).then(a=>a.length)", 5000));
        await WaitForAsync(() => { lock (seen) return Task.FromResult(seen.Count > 0); });
        await Task.Delay(300);
        var hit = Assert.Single(seen);
        Assert.EndsWith("/api/user_get_room_msg?x=1", hit.Url);
        Assert.Equal("{\"path\":\"/api/user_get_room_msg\"}", hit.Body);

        cdp.UnwatchUrlKeyword("Room_Msg");
        Assert.Equal("1", await cdp.EvaluateAsync("fetch('/api/user_get_room_msg').then(r=>r.text()).then(()=>1)", 5000));
        await Task.Delay(500);
        Assert.Single(seen);
    }

    [Fact]
    public async Task IdentitiesAndFileInput()
    {
        await using var cdp = await OpenPageAsync();
        var current = await cdp.ReadCurrentTargetIdentityAsync(default);
        Assert.Equal(cdp.CurrentTarget!.Id, current.TargetId);
        Assert.False(string.IsNullOrEmpty(current.BrowserContextId));
        Assert.Contains(current, await cdp.ReadTargetIdentitiesAsync(default));

        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "x");
            Assert.Equal((true, (string?)null), await cdp.SetFileInputAsync("document.getElementById('f')", [file], 5000));
            Assert.Equal(Path.GetFileName(file), await cdp.EvaluateAsync("document.getElementById('f').files[0].name", 2000));
            var (ok, error) = await cdp.SetFileInputAsync("null", [file], 5000);
            Assert.False(ok);
            Assert.Contains("文件输入框", error);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public Task ClientPanelConnectsReadsNoShopAndSaysWhenUnreachable() => UiThread.Run(async () =>
    {
        using var temp = new TempDb();
        var talents = new TalentStore(temp.Db);
        ClientPanel Panel(int port) =>
            new(talents, new OpLogStore(temp.Db), new CloudService(temp.Db, talents, "1.0.0", null), new SettingsStore(temp.Db)) { Port = port };
        static string Status(ClientPanel p) => p.Controls.Find("clientStatus", true).Single().Text;

        using (var down = Panel(Browser.FreePort()))
        {
            Assert.False(await down.EnsureConnectedAsync());
            Assert.Null(down.Cdp);
            Assert.Contains("连不上客户端", Status(down));
            var shops = await down.ReadLoggedInShopsAsync(default);
            Assert.False(shops.Success);
            Assert.Equal(ClientFault.ConnectionLost, shops.FailureFault);
        }

        using var up = Panel(host.Port);
        Assert.True(await up.EnsureConnectedAsync());
        Assert.True(up.Cdp!.IsConnected);
        Assert.StartsWith("已连接", Status(up));
        var none = await up.ReadLoggedInShopsAsync(default);
        Assert.Equal("未找到已登录的店铺，请先在官方客户端完成登录", none.Error);
        var square = await up.EnsureSquareReadyAsync(default);
        Assert.False(square.Recovered);
        Assert.Equal(ClientFault.NeedsShopOpen, square.Fault);
        Assert.Contains("达人广场", square.Detail);
        await up.Cdp.DisposeAsync();
    });
}
