using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>带着广场页的请求头在页面里请求达人的核心、粉丝、销售三份详情并保存。</summary>
public sealed class DetailCollector(CdpClient cdp, TalentStore talents, OpLogStore log)
{
    private readonly CdpClient _cdp = cdp;
    private readonly TalentStore _talents = talents;
    private readonly OpLogStore _log = log;

    public event Action<string>? Progress;
    public Action? CheckAuthorization { get; init; }

    public Task<bool> CollectOneAsync(IReadOnlyDictionary<string, string> headers, Talent talent, CancellationToken ct) =>
        throw new NotImplementedException("[page-ops]");

    public Task<(int ok, int failed, string summary)> RunAsync(IReadOnlyList<Talent> talents, bool onlyPending, CancellationToken ct) =>
        throw new NotImplementedException("[page-ops]");
}
