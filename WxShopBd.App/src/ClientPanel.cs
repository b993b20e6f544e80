using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>「客户端」页：连接官方客户端（DevTools 端口 9333）并显示连接状态。</summary>
public sealed class ClientPanel : UserControl
{
    private readonly OpLogStore _log;
    private readonly Button _connect = new() { Name = "clientConnect", Text = "连接客户端", AutoSize = true };
    private readonly Label _status = new() { Name = "clientStatus", AutoSize = true, Text = "未连接" };
    // Timers, the Shown handler and runs may all ask to connect at once; one connect at a time.
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    private string _statusText = "未连接";

    public ClientPanel(TalentStore talents, OpLogStore log, CloudService cloud, SettingsStore settings)
    {
        _log = log;
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(Ui.Px(8)), WrapContents = true
        };
        _status.Margin = new Padding(Ui.Px(8), Ui.Px(8), 0, 0);
        bar.Controls.Add(_connect);
        bar.Controls.Add(_status);
        Controls.Add(bar);
        _connect.Click += async (_, _) =>
        {
            _connect.Enabled = false;
            try { await ConnectAsync(true, CancellationToken.None); }
            finally { _connect.Enabled = true; }
        };
    }

    /// <summary>官方客户端的 DevTools 端口。</summary>
    public int Port { get; init; } = 9333;

    public CdpClient? Cdp { get; private set; }

    /// <summary>已连着页面时直接返回 true；否则按 达人广场页 → 店铺页 → 任意页面 的顺序连接。</summary>
    public async Task<bool> EnsureConnectedAsync()
    {
        if (Cdp is { IsConnected: true }) return true;
        return await ConnectAsync(false, CancellationToken.None);
    }

    /// <summary>把连接换到 URL 含 keyword、不含 exclude 的页面；已绑定店铺时只在该店铺的页面里找。</summary>
    public async Task<(bool ok, string msg)> SwitchToTargetAsync(string keyword, string? exclude, CancellationToken ct)
    {
        if (!await EnsureConnectedAsync()) return (false, "CONNECTION_LOST:" + _statusText);
        await _connectGate.WaitAsync(ct);
        try
        {
            var cdp = Cdp!;
            var found = (await PagesAsync(Cdp, ct)).Where(t => Holds(t, keyword) && (exclude is null || !Holds(t, exclude))).ToList();
            if (found.Count == 0) return (false, $"客户端里没有 URL 含「{keyword}」的页面");
            return await ConnectToAsync(cdp, found.FirstOrDefault(t => cdp.IsConnected && t.WsUrl == cdp.CurrentTarget?.WsUrl) ?? found[0], ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (InvalidOperationException ex) { return (false, "NEEDS_SHOP_OPEN:" + ex.Message); }
        catch (Exception ex) { return (false, "CONNECTION_LOST:读取客户端页面失败：" + ex.Message); }
        finally { _connectGate.Release(); }
    }

    /// <summary>
    /// 把连接固定在达人广场列表页（不是详情页）。state 为找到的达人广场页个数：
    /// 0 没有；1 已固定；多于 1 时只在当前已连着其中之一时算固定，否则拒绝猜。
    /// </summary>
    public async Task<(bool ok, string msg, int state)> PinSquareTargetAsync(CancellationToken ct)
    {
        if (!await EnsureConnectedAsync()) return (false, "CONNECTION_LOST:" + _statusText, 0);
        List<CdpTarget> squares;
        try { squares = (await PagesAsync(Cdp, ct)).Where(IsSquare).ToList(); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (InvalidOperationException ex) { return (false, "NEEDS_SHOP_OPEN:" + ex.Message, 0); }
        catch (Exception ex) { return (false, "CONNECTION_LOST:读取客户端页面失败：" + ex.Message, 0); }
        if (squares.Count == 0) return (false, "NEEDS_SHOP_OPEN:客户端里没有打开达人广场页，请在官方客户端打开「达人广场」", 0);
        var cdp = Cdp!;
        if (cdp.IsConnected && squares.Any(t => t.WsUrl == cdp.CurrentTarget?.WsUrl)) return (true, "已固定在达人广场页", squares.Count);
        if (squares.Count > 1) return (false, $"NEEDS_SHOP_OPEN:客户端里有 {squares.Count} 个达人广场页，无法确定用哪一个", squares.Count);
        var (ok, msg) = await SwitchToTargetAsync(ClientOps.SquareUrlKeyword, ClientOps.DetailUrlKeyword, ct);
        return (ok, ok ? "已固定在达人广场页" : msg, squares.Count);
    }

    /// <summary>连接断了就重连，再确认达人广场页；最多 3 次，间隔 2 秒。</summary>
    public async Task<RecoveryResult> RecoverSquareAsync(CancellationToken ct)
    {
        RecoveryResult result = null!;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            result = (await EnsureSquareReadyAsync(ct)) with { Attempts = attempt };
            if (result.Recovered) return result;
            if (attempt < 3) await Task.Delay(2000, ct);
        }
        return result;
    }

    /// <summary>已连接、已固定在达人广场页，且列表可用（ClientOps.CheckSquareHealthAsync）。</summary>
    public async Task<RecoveryResult> EnsureSquareReadyAsync(CancellationToken ct)
    {
        var (ok, msg, _) = await PinSquareTargetAsync(ct);
        if (!ok) return new RecoveryResult(false, ClientRecovery.Classify(msg), msg, 1);
        return await ClientOps.CheckSquareHealthAsync(Cdp!, ct);
    }

    public async Task<LoggedInShopSnapshot> ReadLoggedInShopsAsync(CancellationToken ct) =>
        (await ShopTargetScope.ReadAsync(Port, null, ct)).Snapshot;

    /// <summary>在客户端主壳里选中该店铺的标签，核对并绑定它的页面，再确认达人广场页。</summary>
    public async Task<RecoveryResult> SelectShopAndEnsureSquareAsync(string shopId, CancellationToken ct)
    {
        var read = await ShopTargetScope.ReadAsync(Port, null, ct);
        if (!read.Snapshot.Success)
        {
            var fault = read.Snapshot.FailureFault == ClientFault.None ? ClientFault.NeedsShopOpen : read.Snapshot.FailureFault;
            return new RecoveryResult(false, fault, read.Snapshot.Error!, 1);
        }
        var shop = read.Snapshot.Shops.FirstOrDefault(s => s.Id == shopId);
        if (shop is null) return new RecoveryResult(false, ClientFault.NeedsShopOpen, "NEEDS_SHOP_OPEN:客户端里没有登录这个店铺", 1);
        if (!shop.Selected)
        {
            string? clicked = await ClickShopTabAsync(read.ShellWs!, shopId, ct);
            if (clicked is not null) return new RecoveryResult(false, ClientFault.ControlSurfaceUnavailable, clicked, 1);
        }
        ShopTargetBinding binding;
        try { binding = await ShopTargetScope.ResolveAsync(Port, null, shopId, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new RecoveryResult(false, ClientFault.IdentityUnconfirmed, "IDENTITY_UNCONFIRMED:" + ex.Message, 1); }
        if (!await EnsureConnectedAsync()) return new RecoveryResult(false, ClientFault.ConnectionLost, "CONNECTION_LOST:" + _statusText, 1);
        ShopTargetScope.Bind(Cdp!, binding);
        _log.Add("客户端", shop.Name, true, "已选中并绑定店铺");
        return await EnsureSquareReadyAsync(ct);
    }

    /// <summary>点主壳里该店铺的标签，等到它成为选中的那个（最多约 10 秒）；null 为成功。</summary>
    private async Task<string?> ClickShopTabAsync(string shellWs, string shopId, CancellationToken ct)
    {
        string script = "(function(){var id=" + JsonSerializer.Serialize(shopId) + @";
  var tabs=Array.from(document.querySelectorAll('.header-tabs .tab')).filter(function(t){return t.getAttribute('data-uuid')===id;});
  if(tabs.length!==1)return 'ambiguous';
  tabs[0].click();return 'clicked';})();";
        await using (var shell = new CdpClient())
        {
            if (!(await shell.ConnectToTargetAsync(Port, t => t.WsUrl == shellWs, ct)).Ok) return "CONNECTION_LOST:客户端主窗口连接失败";
            string? r = await shell.EvaluateAsync(script, 5000);
            if (r != "clicked") return "NEEDS_SHOP_OPEN:店铺标签未能唯一点中：" + r;
        }
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(500, ct);
            var now = await ShopTargetScope.ReadAsync(Port, null, ct);
            if (now.Snapshot.Success && now.Snapshot.Shops.Any(s => s.Id == shopId && s.Selected)) return null;
        }
        return "NEEDS_SHOP_OPEN:点了店铺标签，但客户端没有切到该店铺";
    }

    /// <summary>
    /// fresh（点「连接客户端」）时换一条新连接：旧连接上的店铺绑定随之作废，
    /// 用户在客户端里换了店铺后仍能连上；其后的发送须重新选店绑定。
    /// </summary>
    private async Task<bool> ConnectAsync(bool fresh, CancellationToken ct)
    {
        await _connectGate.WaitAsync(ct);
        try
        {
            List<CdpTarget> pages;
            try { pages = await PagesAsync(fresh ? null : Cdp, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (InvalidOperationException ex) { return Fail("已绑定店铺的页面无法确认：" + ex.Message); }
            catch (Exception) { return Fail($"连不上客户端：127.0.0.1:{Port} 没有响应，请先启动官方客户端"); }
            var pick = pages.FirstOrDefault(IsSquare) ?? pages.FirstOrDefault(IsShopPage) ?? pages.FirstOrDefault();
            if (pick is null) return Fail("客户端已响应，但没有可连接的页面");
            var old = Cdp;
            var cdp = fresh || old is null ? new CdpClient() : old;
            if (!(await ConnectToAsync(cdp, pick, ct)).ok) return false;
            if (old is not null && old != cdp) await old.DisposeAsync();
            return true;
        }
        finally { _connectGate.Release(); }
    }

    /// <summary>连到 target；已连着它时不重连，免得打断正在用这条连接的操作。</summary>
    private async Task<(bool ok, string msg)> ConnectToAsync(CdpClient cdp, CdpTarget target, CancellationToken ct)
    {
        string text = target.Title.Length == 0 || target.Title == target.Url ? "已连接：" + target.Url : $"已连接：{target.Title}（{target.Url}）";
        if (cdp.IsConnected && cdp.CurrentTarget?.WsUrl == target.WsUrl) { SetStatus(text); return (true, text); }
        var (ok, error) = await cdp.ConnectToTargetAsync(Port, t => t.WsUrl == target.WsUrl, ct);
        if (!ok) { Fail("连接页面失败：" + error); return (false, "CONNECTION_LOST:连接页面失败：" + error); }
        Cdp = cdp;
        SetStatus(text);
        _log.Add("客户端", null, true, text);
        return (true, text);
    }

    /// <summary>可连接的页面；boundBy 已绑定店铺时只含该店铺浏览器上下文里的页面。</summary>
    private async Task<List<CdpTarget>> PagesAsync(CdpClient? boundBy, CancellationToken ct)
    {
        var binding = boundBy is null ? null : ShopTargetScope.Get(boundBy);
        var all = binding is null ? await CdpClient.ListTargetsAsync(Port, ct) : await ShopTargetScope.ListTargetsAsync(Port, binding, ct);
        // The client's shop pages are Electron webviews; browser UI and workers are not pages.
        return all.Where(t => t.Type is "page" or "webview" && t.WsUrl.Length > 0).ToList();
    }

    private bool Fail(string text)
    {
        SetStatus(text);
        _log.Add("客户端", null, false, text);
        return false;
    }

    private void SetStatus(string text)
    {
        _statusText = text;
        if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action(() => _status.Text = text)); return; }
        _status.Text = text;
    }

    private static bool Holds(CdpTarget t, string keyword) => t.Url.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsSquare(CdpTarget t) => Holds(t, ClientOps.SquareUrlKeyword) && !Holds(t, ClientOps.DetailUrlKeyword);

    private static bool IsShopPage(CdpTarget t) => t.Url.StartsWith("https://store.weixin.qq.com/", StringComparison.OrdinalIgnoreCase);
}
