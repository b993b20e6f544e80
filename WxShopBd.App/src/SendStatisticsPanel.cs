using WxShopBd.Core.Data;

namespace WxShopBd.App;

/// <summary>广场表格下方的发送统计条：当前或最近一轮的快照。</summary>
public sealed class SendStatisticsPanel : UserControl
{
    private readonly SendStatisticsStore _store;
    private readonly Label _text = new()
    {
        Name = "sendStatisticsText", Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(Ui.Px(8), 0, 0, 0)
    };
    private string? _runId;

    public SendStatisticsPanel(SendStatisticsStore store)
    {
        _store = store;
        // The square panel adds this strip without docking it; it sits under the grid.
        Dock = DockStyle.Bottom;
        Height = Ui.Px(46);
        BackColor = Color.FromArgb(248, 249, 251);
        var refresh = new Button { Text = "刷新", AutoSize = true, Dock = DockStyle.Right };
        refresh.Click += (_, _) => ShowRun(_runId);
        Controls.Add(_text);
        Controls.Add(refresh);
        ShowRun(null);
    }

    /// <summary>显示某一轮（null 为最近一轮）并刷新。</summary>
    public void ShowRun(string? runId)
    {
        // Runs report progress from worker threads; the label is touched only on the UI thread.
        if (InvokeRequired) { BeginInvoke(() => ShowRun(runId)); return; }
        _runId = runId;
        try { _text.Text = Describe(_store.ReadSnapshot(runId)); }
        catch (Exception ex) { _text.Text = "发送统计读取失败：" + ex.Message; }
    }

    /// <summary>两行：该轮的序列、状态与目标结果；该轮（本轮）/ 今日 / 累计的账号与消息数。</summary>
    internal static string Describe(SendStatisticsSnapshot s)
    {
        var run = s.Run is null
            ? "还没有发送记录"
            : $"执行「{s.Run.FlowName}」{RunStateText(s.Run.State)}" +
              $" {s.Run.StartedAtUtc.ToLocalTime():MM-dd HH:mm}｜已处理 {s.FinishedTargets}" +
              (s.Run.Maximum > 0 ? "/" + s.Run.Maximum : "") +
              $" · 失败 {s.FailedTargets} · 待核验 {s.PendingReviewTargets} · 跳过 {s.SkippedTargets}";
        return run + "\r\n" +
               $"本轮 {s.Session.Accounts} 个账号 {s.Session.Messages} 条消息｜今日 {s.Today.Accounts} 个账号 {s.Today.Messages} 条" +
               $"｜累计 {s.Lifetime.Accounts} 个账号 {s.Lifetime.Messages} 条";
    }

    internal static string RunStateText(SendRunState state) => state switch
    {
        SendRunState.Running => "进行中",
        SendRunState.Completed => "已完成",
        SendRunState.Stopped => "已停止",
        _ => "已中断",
    };
}
