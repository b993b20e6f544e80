using WxShopBd.Core.Data;

namespace WxShopBd.Core.Tasks;

/// <summary>每日任务协调器：按 DailyTaskStore 的规则取待办、执行、记录结果。</summary>
public sealed class DailyTaskCoordinator
{
    private readonly DailyTaskStore _store;
    private readonly Func<DailyWorkItem, CancellationToken, Task<DailyWorkResult>> _execute;

    public DailyTaskCoordinator(DailyTaskStore store, Func<DailyWorkItem, CancellationToken, Task<DailyWorkResult>> execute)
    {
        _store = store;
        _execute = execute;
    }

    public event Action<string>? StatusChanged;
    public event Action? ProgressChanged;
    public event Action<DailyTaskLifecycleEvent>? LifecycleChanged;

    public bool IsRunning { get; private set; }

    public Task RunAsync(CancellationToken ct) => throw new NotImplementedException("[daily]");

    public void Stop(bool disableResume)
    {
        // Nothing runs yet: the exit path calls Stop(false) on an idle coordinator.
        if (!IsRunning && !disableResume) return;
        throw new NotImplementedException("[daily]");
    }
}
