/*
 * Immutable records and enums that carry one send run, its per-talent targets and the counts shown
 * as statistics. Positional records compare by value.
 */
namespace WxShopBd.Core.Data;

/// <summary>bd_send_runs.state 的取值（按名称存储）。</summary>
public enum SendRunState { Running, Completed, Stopped, Interrupted }

/// <summary>bd_send_run_targets.state 的取值（按名称存储）。</summary>
public enum SendTargetState { Processing, Completed, Failed, PendingReview, Skipped, Interrupted }

/// <summary>
/// Both enums above are stored by name, so renaming a member means rows already written under the
/// old name no longer match it.
/// </summary>
public readonly record struct SendCounts(int Accounts, int Messages);

public sealed record SendRunRecord(string RunId, string FlowName, string FilterSummary, int Maximum,
    DateTimeOffset StartedAtUtc, DateTimeOffset? FinishedAtUtc, SendRunState State, string Detail,
    int CurrentPage, int PagePosition, int PageCount, int TotalPages);

public sealed record SendTargetRecord(string RunId, string TalentAppid, string Nickname, int Page, int Position,
    SendTargetState State, string Detail, DateTimeOffset UpdatedAtUtc, int ConfirmedMessages, string? ShopId);

public sealed record SendStatisticsSnapshot(SendRunRecord? Run, SendCounts Session, SendCounts Today, SendCounts Lifetime,
    int FinishedTargets, int FailedTargets, int PendingReviewTargets, int SkippedTargets);

/// <summary>
/// Total is carried separately from Items, so it need not equal Items.Count.
/// </summary>
public sealed record SendStatisticsPage<T>(IReadOnlyList<T> Items, int Total);
