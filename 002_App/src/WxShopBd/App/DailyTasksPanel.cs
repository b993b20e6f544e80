using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

/// <summary>每日任务里可选的发送序列。</summary>
public sealed record DailyFlowChoice(long Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>「每日任务」页：每店一行计划与进度。</summary>
public sealed class DailyTasksPanel : UserControl
{
    public event Action<string, long?>? EditShopMessageRequested;
    public event EventHandler? ReadShopsRequested;
    public event EventHandler? SaveRequested;
    public event EventHandler? StartRequested;
    public event EventHandler? StopRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler? RetryRequested;

    public bool RepeatDaily => throw new NotImplementedException("[main-window]");
    public bool HasUnsavedChanges => throw new NotImplementedException("[main-window]");

    public void LoadPlans(IReadOnlyList<DailyShopPlan> plans, IReadOnlyList<DailyTaskProgress> progress, DailyRunConfiguration configuration) =>
        throw new NotImplementedException("[main-window]");

    public void SetFlowChoices(IEnumerable<DailyFlowChoice> choices) => throw new NotImplementedException("[main-window]");

    public void UpdateProgress(IReadOnlyList<DailyTaskProgress> progress) => throw new NotImplementedException("[main-window]");

    public void SetStatus(string message, bool error = false) => throw new NotImplementedException("[main-window]");

    public void SetRunning(bool running) => throw new NotImplementedException("[main-window]");

    public void UpsertShops(IEnumerable<string> shopNames) => throw new NotImplementedException("[daily]");

    public IReadOnlyList<DailyShopPlan> GetEditedPlans(Func<string, long?, string> captureExecutionJson) =>
        throw new NotImplementedException("[daily]");

    public void SelectShopFlow(string shopName, long flowId) => throw new NotImplementedException("[daily]");
}
