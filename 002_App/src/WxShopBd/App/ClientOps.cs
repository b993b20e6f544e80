using WxShopBd.Core.Recovery;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>客户端达人广场页上的操作：打开详情、翻页、回列表、关多余页签、建会话。</summary>
public sealed class ClientOps
{
    private readonly CdpClient _cdp;
    private readonly Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? _switchTarget;
    private readonly Func<CdpClient?> _getCdp;

    public ClientOps(CdpClient cdp, Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? switchTarget, Func<CdpClient?> getCdp)
    {
        _cdp = cdp; _switchTarget = switchTarget; _getCdp = getCdp;
    }

    public Task<string?> OpenTalentDetailByClickAsync(string nickname, string talentAppid, CancellationToken ct) =>
        throw new NotImplementedException("[page-ops]");

    public Task<(bool ok, string? detail)> NextListPageAsync(CancellationToken ct) => throw new NotImplementedException("[page-ops]");

    public Task<string?> BackToSquareAsync(CancellationToken ct) => throw new NotImplementedException("[page-ops]");

    public Task<string> CloseExtraTabsAsync(CancellationToken ct, int baseline) => throw new NotImplementedException("[page-ops]");

    public Task<(string? roomId, string? error)> CreateSessionAndGetRoomIdAsync(bool openWorkspace, CancellationToken ct, string talentAppid) =>
        throw new NotImplementedException("[page-ops]");

    public static Task<RecoveryResult> CheckSquareHealthAsync(CdpClient cdp, CancellationToken ct) =>
        throw new NotImplementedException("[page-ops]");
}
