/*
 * Shared types for the daily contact and message tasks: per-shop plans and run settings, stored
 * progress, the result of one run, and lifecycle events for display. DailyWorkItem ties together a
 * day, a shop plan, a kind and the progress read at start. It adds a fresh token and the latest
 * diagnostic snapshot.
 */
namespace WxShopBd.Core.Tasks;

/// <summary>按序号存库（bd_daily_progress.kind）。</summary>
public enum DailyTaskKind { Contacts, Messages }

/// <summary>按序号存库（bd_daily_progress.state）：顺序不能变。</summary>
public enum DailyTaskState { Pending, Running, Completed, WaitingRetry, QuotaExhausted, FrequencyStopped, NeedsAttention, Stopped, LocalViewLimit }

/// <summary>一次执行的结果类别（DailyTaskStore.RecordResult 按它改状态）。</summary>
public enum DailyWorkOutcome
{
    Progress, TargetReached, ListExhausted, Retry, LocalViewLimit, QuotaExhausted,
    FrequencyStopped, NeedsAttention, StorageFailure, AuthorizationFailure, Stopped,
}

public enum DailyTaskLifecycleStage { Started, TimedOutCancelling, UnresponsiveCancelling, StopCancelling, StopWaitingForExit, ResultRecorded }

/// <summary>
/// ExecutionJson is kept as text. The targets and ViewLimit are plain ints, and this record does
/// not check them.
/// </summary>
public sealed record DailyShopPlan(string ShopName, int ContactTarget, int MessageTarget, int ViewLimit, bool Enabled, string ExecutionJson);

public sealed record DailyRunConfiguration(bool Enabled, bool RepeatDaily, DateOnly StartDay);

public sealed record DailyCounts(long Contacts, long Messages, long Views, long PendingMessages);

public sealed record DailyTaskProgress(DateOnly Day, string ShopName, DailyTaskKind Kind, int Target, long Completed, long Views,
    DailyTaskState State, int FailureCount, DateTimeOffset? RetryAtUtc, string Detail, int Page, int Position,
    int TotalPages, int PageSize, string TalentName, DateTimeOffset? UpdatedAtUtc);

public sealed record DailyTaskDiagnosticProgress(DailyTaskState State, int Page, int Position, int TotalPages, int PageSize, int FailureCount);

/// <summary>
/// Page and Position default to 0 when a result does not report where it stopped.
/// </summary>
public sealed record DailyWorkResult(DailyWorkOutcome Outcome, string Detail, int Page = 0, int Position = 0);

/// <summary>一份待执行的每日工作（店铺 + 日 + 种类），带本次执行的进度令牌与诊断进度。</summary>
public sealed class DailyWorkItem(DateOnly day, DailyShopPlan plan, DailyTaskKind kind, DailyTaskProgress progress)
{
    /// <summary>
    /// All four inputs are fixed at construction. Only the diagnostic properties change later.
    /// </summary>
    public DateOnly Day { get; } = day;
    public DailyShopPlan Plan { get; } = plan;
    public DailyTaskKind Kind { get; } = kind;
    public DailyTaskProgress Progress { get; } = progress;
    /// <summary>每份工作一个新令牌，旧执行的进度写不进新执行的行。</summary>
    public string ProgressToken { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The three diagnostic properties stay null until RememberDiagnosticProgress runs, and after
    /// that they always change together. Nothing here locks them.
    /// </summary>
    public DailyTaskDiagnosticProgress? DiagnosticProgress { get; private set; }
    public string? DiagnosticDetail { get; private set; }
    public DateTimeOffset? DiagnosticAtUtc { get; private set; }

    public void RememberDiagnosticProgress(DailyTaskDiagnosticProgress progress, string detail, DateTimeOffset now)
    {
        DiagnosticProgress = progress;
        DiagnosticDetail = detail;
        DiagnosticAtUtc = now;
    }
}

/// <summary>协调器生命周期里的一步，供界面记录。</summary>
public sealed class DailyTaskLifecycleEvent
{
    public DailyTaskLifecycleStage Stage { get; init; }
    public DateTimeOffset AtUtc { get; init; }
    public DateOnly Day { get; init; }
    public string ShopName { get; init; } = "";
    public DailyTaskKind Kind { get; init; }
    public DailyWorkOutcome? Outcome { get; init; }
    public DailyTaskState? State { get; init; }
    public int? Page { get; init; }
    public int? Position { get; init; }
    public int? TotalPages { get; init; }
    public int? PageSize { get; init; }
    public int? FailureCount { get; init; }
    public DateTimeOffset? RetryAtUtc { get; init; }
}
