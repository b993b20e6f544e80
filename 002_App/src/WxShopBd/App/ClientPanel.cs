using WxShopBd.Core.Data;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>「客户端」页：连接官方客户端（DevTools 端口 9333）并显示连接状态。</summary>
public sealed class ClientPanel : UserControl
{
    private readonly TalentStore _talents;
    private readonly OpLogStore _log;
    private readonly CloudService _cloud;
    private readonly SettingsStore _settings;

    public ClientPanel(TalentStore talents, OpLogStore log, CloudService cloud, SettingsStore settings)
    {
        _talents = talents; _log = log; _cloud = cloud; _settings = settings;
    }

    public CdpClient? Cdp { get; private set; }

    public Task<bool> EnsureConnectedAsync() => throw new NotImplementedException("[cdp-client]");

    public Task<(bool ok, string msg)> SwitchToTargetAsync(string keyword, string? exclude, CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<(bool ok, string msg, int state)> PinSquareTargetAsync(CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<RecoveryResult> RecoverSquareAsync(CancellationToken ct) => throw new NotImplementedException("[cdp-client]");

    public Task<RecoveryResult> EnsureSquareReadyAsync(CancellationToken ct) => throw new NotImplementedException("[cdp-client]");

    public Task<LoggedInShopSnapshot> ReadLoggedInShopsAsync(CancellationToken ct) => throw new NotImplementedException("[cdp-client]");

    public Task<RecoveryResult> SelectShopAndEnsureSquareAsync(string shopId, CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");
}
