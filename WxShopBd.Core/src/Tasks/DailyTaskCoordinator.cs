using WxShopBd.Core.Data;

namespace WxShopBd.Core.Tasks;

/// <summary>每日任务协调器：按 DailyTaskStore 的规则取待办、执行、记录结果。</summary>
public sealed class DailyTaskCoordinator
{
    // One slice may run this long; it is then cancelled and its gains are kept by RecordResult.
    private static readonly TimeSpan SliceLimit = TimeSpan.FromMinutes(30);
    // Longer than one contact-frequency cooldown (3 min), which reports no list progress.
    private static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(15);
    // Retry All (重试) can make work due while idle, so the store is asked again at least this often.
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(30);

    private readonly DailyTaskStore _store;
    private readonly Func<DailyWorkItem, CancellationToken, Task<DailyWorkResult>> _execute;
    private readonly TimeSpan _sliceLimit;
    private readonly TimeSpan _stallLimit;
    private readonly TimeSpan _exitWait;
    private readonly object _gate = new();
    private CancellationTokenSource? _run;

    public DailyTaskCoordinator(DailyTaskStore store, Func<DailyWorkItem, CancellationToken, Task<DailyWorkResult>> execute)
        : this(store, execute, SliceLimit, StallLimit, ExitWait) { }

    /// <summary>Runs slices under the given limits; the program uses the constructor above.</summary>
    public DailyTaskCoordinator(DailyTaskStore store, Func<DailyWorkItem, CancellationToken, Task<DailyWorkResult>> execute,
        TimeSpan sliceLimit, TimeSpan stallLimit, TimeSpan exitWait)
    {
        _store = store;
        _execute = execute;
        _sliceLimit = sliceLimit;
        _stallLimit = stallLimit;
        _exitWait = exitWait;
    }

    public event Action<string>? StatusChanged;
    public event Action? ProgressChanged;
    public event Action<DailyTaskLifecycleEvent>? LifecycleChanged;

    public bool IsRunning { get; private set; }

    /// <summary>Runs due work until Stop or <paramref name="ct"/>; execute runs on the caller's context.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate)
        {
            if (_run is not null) { run.Dispose(); throw new InvalidOperationException("每日任务已在执行。"); }
            _run = run;
            IsRunning = true;
        }
        try
        {
            // A Running row left by a crash or a kill would block every task.
            _store.RecoverInterrupted(DateTimeOffset.UtcNow);
            ProgressChanged?.Invoke();
            string? idleText = null;
            while (!run.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                var work = _store.GetDueWork(now);
                if (work is null)
                {
                    var (wait, text) = NextCheck(now);
                    if (text != idleText) StatusChanged?.Invoke(idleText = text);
                    await Pause(wait, run.Token);
                    continue;
                }
                try { _store.MarkRunning(work, now); }
                catch (InvalidOperationException)
                {
                    // The plan, day or configuration changed between the two reads: ask again.
                    await Pause(TimeSpan.FromSeconds(1), run.Token);
                    continue;
                }
                idleText = null;
                await RunSliceAsync(work, run.Token);
            }
        }
        finally
        {
            lock (_gate) { _run = null; IsRunning = false; }
            run.Dispose();
        }
    }

    public void Stop(bool disableResume)
    {
        lock (_gate)
        {
            // Nothing runs: the exit path calls Stop(false) on an idle coordinator.
            try { _run?.Cancel(); } catch (ObjectDisposedException) { }
        }
        // The run is cancelled before this write, so a failing disk cannot keep it going.
        if (disableResume && _store.ReadConfiguration() is { Enabled: true } configuration)
            _store.SetConfiguration(false, configuration.RepeatDaily, DateTimeOffset.UtcNow);
    }

    private async Task RunSliceAsync(DailyWorkItem work, CancellationToken runToken)
    {
        using var slice = CancellationTokenSource.CreateLinkedTokenSource(runToken);
        var started = DateTimeOffset.UtcNow;
        Raise(DailyTaskLifecycleStage.Started, work);
        StatusChanged?.Invoke($"[{work.Plan.ShopName}] {(work.Kind == DailyTaskKind.Contacts ? "采集联系方式" : "真发")}进行中…");
        ProgressChanged?.Invoke();
        var execution = Execute(work, slice.Token);
        // Raised by whoever stops the run (Stop or the caller's token), while the slice is still inside execute.
        using var stopping = runToken.Register(() => Raise(DailyTaskLifecycleStage.StopCancelling, work));
        DailyTaskLifecycleStage? reason = null;
        DateTimeOffset? stopAt = null;
        var tick = TimeSpan.FromTicks(Math.Max(TimeSpan.FromMilliseconds(10).Ticks,
            Math.Min(TimeSpan.FromSeconds(1).Ticks, Math.Min(_sliceLimit.Ticks, _stallLimit.Ticks) / 4)));
        // The watchdogs only cancel: the next shop never starts before this slice has returned.
        while (!execution.IsCompleted)
        {
            await Task.WhenAny(execution, Task.Delay(tick));
            if (execution.IsCompleted) break;
            var now = DateTimeOffset.UtcNow;
            if (runToken.IsCancellationRequested)
            {
                stopAt ??= now;
                if (now - stopAt >= _exitWait && reason != DailyTaskLifecycleStage.StopWaitingForExit)
                {
                    reason = DailyTaskLifecycleStage.StopWaitingForExit;
                    Raise(DailyTaskLifecycleStage.StopWaitingForExit, work);
                }
            }
            else if (reason is null)
            {
                if (now - started >= _sliceLimit) reason = DailyTaskLifecycleStage.TimedOutCancelling;
                else if (now - (work.DiagnosticAtUtc ?? started) >= _stallLimit) reason = DailyTaskLifecycleStage.UnresponsiveCancelling;
                if (reason is { } stage)
                {
                    Raise(stage, work);
                    slice.Cancel();
                }
            }
        }
        var result = Outcome(execution, reason, runToken.IsCancellationRequested);
        _store.RecordResult(work, result, DateTimeOffset.UtcNow);
        var recorded = _store.ReadProgress(DateTimeOffset.UtcNow)
            .FirstOrDefault(p => p.Day == work.Day && p.ShopName == work.Plan.ShopName && p.Kind == work.Kind);
        Raise(DailyTaskLifecycleStage.ResultRecorded, work, result.Outcome, recorded);
        StatusChanged?.Invoke($"[{work.Plan.ShopName}] {result.Detail}");
        ProgressChanged?.Invoke();
    }

    private Task<DailyWorkResult> Execute(DailyWorkItem work, CancellationToken ct)
    {
        try { return _execute(work, ct); }
        catch (Exception ex) { return Task.FromException<DailyWorkResult>(ex); }
    }

    /// <summary>
    /// A cancelled slice is recorded by why it was cancelled; a result the slice gave on its own
    /// (other than Stopped) is kept, since it knows better what happened.
    /// </summary>
    private static DailyWorkResult Outcome(Task<DailyWorkResult> execution, DailyTaskLifecycleStage? reason, bool stopped)
    {
        if (execution.Status == TaskStatus.RanToCompletion && execution.Result is { } given &&
            (reason is null || given.Outcome != DailyWorkOutcome.Stopped))
            return given;
        var position = execution.Status == TaskStatus.RanToCompletion ? execution.Result : null;
        DailyWorkResult Cut(DailyWorkOutcome outcome, string detail) =>
            new(outcome, detail, position?.Page ?? 0, position?.Position ?? 0);
        if (stopped) return Cut(DailyWorkOutcome.Stopped, "已停止，进度保留");
        // The store counts a timed-out slice as progress only if the day's count rose.
        if (reason == DailyTaskLifecycleStage.TimedOutCancelling) return Cut(DailyWorkOutcome.Progress, "本轮执行超时，已退出，稍后按剩余目标继续");
        if (reason == DailyTaskLifecycleStage.UnresponsiveCancelling) return Cut(DailyWorkOutcome.Retry, "当前阶段长时间未推进，已退出本轮，稍后重新核验");
        var error = execution.Exception?.GetBaseException();
        return error is Microsoft.Data.Sqlite.SqliteException
            ? new(DailyWorkOutcome.StorageFailure, "本地记录暂不可写：" + error.Message)
            : new(DailyWorkOutcome.NeedsAttention, "执行异常：" + (error?.Message ?? "没有返回结果"));
    }

    private (TimeSpan Wait, string Text) NextCheck(DateTimeOffset now)
    {
        var next = _store.ReadProgress(now)
            .Where(p => p.Target > 0 && p.State is DailyTaskState.Pending or DailyTaskState.WaitingRetry && p.RetryAtUtc > now)
            .Min(p => p.RetryAtUtc);
        var text = next is { } at
            ? $"暂无到期任务，下一次重试 {at.ToOffset(TimeSpan.FromHours(8)):HH:mm:ss} 北京时间"
            : "今日计划暂无可执行任务（已完成、额度用完或需要处理）；保持运行，每天重复时次日继续。";
        var wait = next is { } due && due - now < IdlePoll ? due - now : IdlePoll;
        return (wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait, text);
    }

    private static async Task Pause(TimeSpan wait, CancellationToken ct)
    {
        try { await Task.Delay(wait, ct); }
        catch (OperationCanceledException) { }
    }

    private void Raise(DailyTaskLifecycleStage stage, DailyWorkItem work, DailyWorkOutcome? outcome = null, DailyTaskProgress? recorded = null)
    {
        var diagnostic = work.DiagnosticProgress;
        LifecycleChanged?.Invoke(new DailyTaskLifecycleEvent
        {
            Stage = stage, AtUtc = DateTimeOffset.UtcNow, Day = work.Day, ShopName = work.Plan.ShopName, Kind = work.Kind,
            Outcome = outcome,
            State = recorded?.State ?? diagnostic?.State,
            Page = recorded?.Page ?? diagnostic?.Page,
            Position = recorded?.Position ?? diagnostic?.Position,
            TotalPages = recorded?.TotalPages ?? diagnostic?.TotalPages,
            PageSize = recorded?.PageSize ?? diagnostic?.PageSize,
            FailureCount = recorded?.FailureCount ?? diagnostic?.FailureCount,
            RetryAtUtc = recorded?.RetryAtUtc
        });
    }
}
