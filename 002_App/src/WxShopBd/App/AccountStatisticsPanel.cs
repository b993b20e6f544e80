using WxShopBd.Core.Data;

namespace WxShopBd.App;

/// <summary>「数据统计」页：按店铺与日期的联系方式采集数，以及发送统计。</summary>
public sealed class AccountStatisticsPanel : UserControl
{
    private readonly AccountStatisticsStore _accounts;
    private readonly SendStatisticsStore _sends;

    public AccountStatisticsPanel(AccountStatisticsStore accounts, SendStatisticsStore sends)
    {
        _accounts = accounts; _sends = sends;
    }

    public Task RefreshAsync() => throw new NotImplementedException("[tabs]");
}
