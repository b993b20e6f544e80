using WxShopBd.Core.Domain;
using WxShopBd.Web;

namespace WxShopBd.App;

/// <summary>复用达人广场页自己的列表请求，按页读取达人。</summary>
public sealed class SquareReader(CdpClient cdp)
{
    private readonly CdpClient _cdp = cdp;

    public event Action<string>? Progress;
    public Action? CheckAuthorization { get; init; }
    public bool HasFilter => throw new NotImplementedException("[page-ops]");
    public IReadOnlyDictionary<string, string> Headers => throw new NotImplementedException("[page-ops]");

    public Task<(bool ok, string? rawOrError)> CaptureFilterAsync() => throw new NotImplementedException("[page-ops]");

    public Task<(List<Talent> talents, int total, string? error)> FetchTalentsAsync(int want) =>
        throw new NotImplementedException("[page-ops]");
}
