using WxShopBd.Core.Data;

namespace WxShopBd.App;

/// <summary>广场表格下方的发送统计条：当前或最近一轮的快照。</summary>
public sealed class SendStatisticsPanel : UserControl
{
    private readonly SendStatisticsStore _store;

    public SendStatisticsPanel(SendStatisticsStore store) => _store = store;

    /// <summary>显示某一轮（null 为最近一轮）并刷新。</summary>
    public void ShowRun(string? runId) => throw new NotImplementedException("[tabs]");
}
