/*
 * Runs one slice of a daily plan for one shop and turns every way the slice can end into a
 * DailyWorkResult category. The slice either collects creators' contact details or sends a saved
 * message sequence. RunDailyWorkAsync parses the saved snapshot, checks the day's target and
 * enters the plan's shop, then hands off to DailyContactsAsync or DailyMessagesAsync. Before each
 * client action, CheckDailyAction throws a DailyExecutionBoundaryException that carries a finished
 * result, and the outer catch returns that result unchanged. ReportDaily updates _dailyPlace and
 * _dailyRowLost, which are reset at the start of each slice, so the result reports the last page
 * and position reached. Cooldown waits go back to the store in finally blocks, so the next slice
 * picks them up.
 */
using System.Globalization;
using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Core.Tasks;
using WxShopBd.Web;

namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    // A cooldown round is 3 minutes (ContactFrequencyCooldown); a slice that ends inside one
    // leaves the shop alone for that long.
    private static readonly TimeSpan DailyCooldownRound = TimeSpan.FromMinutes(3);

    // Where the current daily slice is in the list, for the result it ends with.
    private (int Page, int Position) _dailyPlace;
    // Set when the store refused a progress report: the row is no longer this slice's.
    private bool _dailyRowLost;

    /// <summary>保存每日计划时的广场条件与该店的发送序列。</summary>
    public string CaptureDailyExecutionJson(long? flowId)
    {
        // Saves the panel's conditions together with the chosen flow id, so the plan later runs
        // with these conditions rather than whatever the panel shows at that time.
        var options = CurrentOptions();
        options.FlowId = flowId;
        return JsonSerializer.Serialize(options);
    }

    /// <summary>每日计划的一段执行：进入计划的店铺，按保存的条件采集或真发，结果用 DailyTaskStore 的类别。</summary>
    public async Task<DailyWorkResult> RunDailyWorkAsync(DailyWorkItem work, DailyTaskStore store, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return new(DailyWorkOutcome.Stopped, "已停止，进度保留");
        // Returns before the try, so the finally below never clears a flag that another run set.
        if (_busy || _dailySliceRunning) return new(DailyWorkOutcome.Retry, "达人广场正在执行其他任务，稍后重试");
        _dailySliceRunning = true;
        // Reset for every slice, so a result never carries the place or refusal left by an earlier
        // slice.
        _dailyPlace = (0, 0);
        _dailyRowLost = false;
        try
        {
            var snapshot = DailyExecutionSnapshot.Parse(work.Plan.ExecutionJson);
            // Only message plans need a flow; contact plans never read it.
            if (work.Kind == DailyTaskKind.Messages) snapshot.ValidateFlow(_db, true);
            // Checked before authorization and entering the shop, so a finished plan never touches
            // the client.
            if (DailyTargetReached(work, store)) return DailyEnd(DailyWorkOutcome.TargetReached, "今日目标已完成");
            RequireAuthorization();
            var (shop, cdp) = await EnterDailyShopAsync(work, store, ct);
            return work.Kind == DailyTaskKind.Contacts
                ? await DailyContactsAsync(work, store, snapshot.Options, shop, cdp, ct)
                : await DailyMessagesAsync(work, store, snapshot, shop, cdp, ct);
        }
        catch (DailyExecutionBoundaryException boundary) { return boundary.Result; }
        // Without a stop, a cancellation is some client operation's own time limit: try again later.
        catch (OperationCanceledException)
        {
            return ct.IsCancellationRequested ? DailyEnd(DailyWorkOutcome.Stopped, "已停止，进度保留")
                : DailyEnd(DailyWorkOutcome.Retry, "客户端操作超时，稍后重试");
        }
        catch (ActivationRequiredException ex) { return DailyEnd(DailyWorkOutcome.AuthorizationFailure, ex.Message); }
        catch (Microsoft.Data.Sqlite.SqliteException ex) { return DailyEnd(DailyWorkOutcome.StorageFailure, "本地记录暂不可写：" + ex.Message); }
        catch (RunStopException ex) { return DailyFault(ex.Message, ClientRecovery.Classify(ex.Message)); }
        // A bad saved plan, a deleted flow or a shop identity that does not match needs the user.
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { return DailyEnd(DailyWorkOutcome.NeedsAttention, ex.Message); }
        finally { _dailySliceRunning = false; }
    }

    /// <summary>
    /// Every result built here carries the page and position last reported by ReportDaily, or (0,
    /// 0) if nothing was reported yet.
    /// </summary>
    private DailyWorkResult DailyEnd(DailyWorkOutcome outcome, string detail) =>
        new(outcome, detail, _dailyPlace.Page, _dailyPlace.Position);

    /// <summary>
    /// Code deep inside the runner callbacks ends the slice by throwing this. The first catch in
    /// RunDailyWorkAsync returns its Result as is.
    /// </summary>
    private DailyExecutionBoundaryException DailyBoundary(DailyWorkOutcome outcome, string detail) => new(DailyEnd(outcome, detail));

    /// <summary>客户端文本的故障类别 → 每日结果；其余故障稍后重试。</summary>
    private DailyWorkResult DailyFault(string text, ClientFault fault) => DailyEnd(fault switch
    {
        ClientFault.QuotaExhausted => DailyWorkOutcome.QuotaExhausted,
        ClientFault.ContactFrequencyStop => DailyWorkOutcome.FrequencyStopped,
        ClientFault.LocalStorageError => DailyWorkOutcome.StorageFailure,
        ClientFault.AuthorizationRequired => DailyWorkOutcome.AuthorizationFailure,
        ClientFault.UnknownSendConfirmation or ClientFault.IdentityUnconfirmed => DailyWorkOutcome.NeedsAttention,
        _ => DailyWorkOutcome.Retry
    }, text);

    private static bool DailyTargetReached(DailyWorkItem work, DailyTaskStore store)
    {
        // Counts are kept per shop name and day. Comparing with >= also treats an overshoot as
        // reached.
        var counts = store.ReadCounts(work.Plan.ShopName, work.Day);
        return work.Kind == DailyTaskKind.Contacts
            ? counts.Contacts >= work.Plan.ContactTarget
            : counts.Messages >= work.Plan.MessageTarget;
    }

    /// <summary>按名称找到已登录的计划店铺并进入它的广场；店铺身份记到计划名下。</summary>
    private async Task<(LoggedInShop Shop, CdpClient Cdp)> EnterDailyShopAsync(DailyWorkItem work, DailyTaskStore store, CancellationToken ct)
    {
        if (_readLoggedInShops is null) throw DailyBoundary(DailyWorkOutcome.NeedsAttention, "未接入客户端店铺读取");
        // Reconnects only when the client is not connected and a reconnect action was supplied.
        if (_getCdp() is not { IsConnected: true } && _reconnect is not null) await _reconnect();
        RequireAuthorization();
        var shops = await _readLoggedInShops(ct);
        // A failed read becomes a RunStopException, so DailyFault classifies its text like any
        // other client fault.
        if (!shops.Success) throw new RunStopException(shops.Error!);
        // The client's name is trimmed before the comparison, but the plan's name is compared as
        // stored.
        var shop = shops.Shops.FirstOrDefault(s => s.Name.Trim() == work.Plan.ShopName)
            ?? throw DailyBoundary(DailyWorkOutcome.NeedsAttention, $"店铺「{work.Plan.ShopName}」未在客户端登录，登录后点重试");
        var cdp = await PrepareSquareAsync(shop.Id, ct);
        // Preparing the square is not trusted on its own: the current target scope must name this
        // shop id, or the slice is retried later.
        if (ShopTargetScope.Get(cdp)?.Shop.Id != shop.Id)
            throw DailyBoundary(DailyWorkOutcome.Retry, $"未确认已进入「{work.Plan.ShopName}」，稍后重试");
        // Recorded only after entry is confirmed.
        store.RememberExecutionIdentity(work.Plan.ShopName, shop.Id);
        return (shop, cdp);
    }

    /// <summary>每个客户端动作之前：停止、跨日或店铺已切换都结束本段。</summary>
    private void CheckDailyAction(DailyWorkItem work, string shopId, CancellationToken ct)
    {
        // Order matters: a stop wins over a day rollover, which wins over a lost row, which wins
        // over a shop switch. Work already done on that day is kept as Progress.
        if (ct.IsCancellationRequested) throw DailyBoundary(DailyWorkOutcome.Stopped, "已停止，进度保留");
        if (DailyTaskClock.Day(DateTimeOffset.UtcNow) != work.Day) throw DailyBoundary(DailyWorkOutcome.Progress, "已跨日，本轮结束");
        if (_dailyRowLost) throw DailyBoundary(DailyWorkOutcome.Progress, "计划或执行状态已变更，本轮结束");
        // Catches the user or another flow switching shops between actions.
        if (_getCdp() is not { } cdp || ShopTargetScope.Get(cdp)?.Shop.Id != shopId)
            throw DailyBoundary(DailyWorkOutcome.Retry, "当前店铺已不是计划店铺，本轮结束后重新进入");
    }

    /// <summary>
    /// Never throws from a progress event: a refusal (plan changed, day rolled over) is remembered
    /// and ends the slice at the next action boundary, not in the middle of a send.
    /// </summary>
    private void ReportDaily(DailyWorkItem work, DailyTaskStore store, Candidate candidate, int readCount, string detail)
    {
        var size = SquareSendStatistics.PageSize;
        // Converts the zero-based read index to a one-based page and position. For example, with a
        // page size of 20, ReadIndex 45 gives page 3, position 6.
        _dailyPlace = (candidate.ReadIndex / size + 1, candidate.ReadIndex % size + 1);
        ShowStatus($"[{work.Plan.ShopName}] {detail}");
        // The page count is rounded up: 41 read at 20 per page gives (41 + 19) / 20 = 3 pages. A
        // refused report only sets the flag; CheckDailyAction acts on it.
        if (!store.ReportProgress(work, detail, _dailyPlace.Page, _dailyPlace.Position, (readCount + size - 1) / size, size,
                candidate.Talent.Nickname, DateTimeOffset.UtcNow))
            _dailyRowLost = true;
    }

    /// <summary>
    /// While waits are pending, the shop is blocked until one round from now. A count of 0 clears
    /// the time with null.
    /// </summary>
    private static void SaveDailyCooldown(DailyWorkItem work, DailyTaskStore store, ContactFrequencyCooldown cooldown) =>
        store.SetFrequencyCooldown(work.Plan.ShopName, work.Day, cooldown.ConsecutiveWaits,
            cooldown.ConsecutiveWaits > 0 ? DateTimeOffset.UtcNow + DailyCooldownRound : null);

    private async Task<DailyWorkResult> DailyContactsAsync(DailyWorkItem work, DailyTaskStore store, SquareFilterOptions options,
        LoggedInShop shop, CdpClient cdp, CancellationToken ct)
    {
        var name = work.Plan.ShopName;
        var day = work.Day;
        // Starts from the waits saved by earlier slices of the same day, so consecutive waits keep
        // adding up across slices.
        var cooldown = new ContactFrequencyCooldown(store.ReadFrequencyWaits(name, day));
        var views = 0;
        try
        {
            // At least 1. With a target of 30 and 28 collected, left is 2, and the read covers the
            // larger of 2 and the view limit.
            var left = (int)Math.Max(1, work.Plan.ContactTarget - store.ReadCounts(name, day).Contacts);
            var read = await ReadSquareAsync(cdp, FetchCount(0, Math.Max(left, work.Plan.ViewLimit)), ct);
            var known = await ServerKnownContactsAsync(options, read, ct);
            // No cap on the number of candidates. extraSkip returns a skip reason, or null to keep
            // the creator.
            var candidates = ShowCandidates(read, 0, options, int.MaxValue, extraSkip: t =>
            {
                var now = DateTimeOffset.UtcNow;
                if (store.HasCompletedTalent(name, day, DailyTaskKind.Contacts, t.TalentAppid)) return "今日已采集";
                if (store.HasReservedView(name, day, t.TalentAppid)) return "今日已查看";
                if (store.IsTalentDeferred(name, day, DailyTaskKind.Contacts, t.TalentAppid, now)) return "今日暂缓";
                // Creators with a contact either stored locally or known to the server are not
                // looked up again.
                if (!HasLocalContact(t) && !known.Contains(t.TalentAppid)) return null;
                store.DeferKnownContact(name, day, t.TalentAppid, now);
                return "已有联系方式";
            });
            foreach (var candidate in candidates)
            {
                // Re-read from the store for each candidate, because collected contacts are
                // counted there and not in this loop.
                if (DailyTargetReached(work, store)) return DailyEnd(DailyWorkOutcome.TargetReached, "今日采集目标已完成");
                // The view limit is per slice, so the other shops get their turn; 0 means no limit.
                if (work.Plan.ViewLimit > 0 && views >= work.Plan.ViewLimit)
                    return DailyEnd(DailyWorkOutcome.LocalViewLimit, $"本轮已查看 {views} 位，先轮到其他店铺");
                RequireAuthorization();
                // Reported before the boundary check, so a slice that ends here reports this
                // candidate's page and position.
                ReportDaily(work, store, candidate, read.Count, $"{candidate.Talent.Nickname}：采集联系方式（本轮查看 {views} 位）");
                CheckDailyAction(work, shop.Id, ct);
                var appid = candidate.Talent.TalentAppid;
                // The reservation comes first, so two slices never spend the shop's view on one creator.
                if (!store.TryReserveView(name, day, appid, DateTimeOffset.UtcNow)) continue;
                ContactOutcome outcome;
                try { outcome = await CollectContactAsync(candidate, shop, cooldown, ct); }
                catch { store.ReleaseUnclickedView(name, day, appid, DateTimeOffset.UtcNow); throw; }
                // Only a view that was actually spent is confirmed and counted against the view
                // limit. Any other view goes back for a later try.
                if (outcome.Counted) { store.ConfirmView(name, day, appid, DateTimeOffset.UtcNow); views++; }
                else store.ReleaseUnclickedView(name, day, appid, DateTimeOffset.UtcNow);
                if (outcome.Quota is not null) return DailyEnd(DailyWorkOutcome.QuotaExhausted, outcome.Quota);
                if (outcome.Stop is not null) return DailyFault(outcome.Stop, ClientRecovery.Classify(outcome.Stop));
                // A failed collection that did not stop the slice is deferred, so the same creator
                // is not retried at once.
                if (!outcome.Collected) store.DeferTalent(name, day, DailyTaskKind.Contacts, appid, DateTimeOffset.UtcNow, "采集未成功，稍后再试");
            }
            // Reached when the candidates run out: either the target was met, or the read list was
            // used up without meeting it.
            return DailyTargetReached(work, store)
                ? DailyEnd(DailyWorkOutcome.TargetReached, "今日采集目标已完成")
                : DailyEnd(DailyWorkOutcome.ListExhausted, $"已走完读取的 {read.Count} 位，本轮查看 {views} 位，等待下轮复查");
        }
        finally { SaveDailyCooldown(work, store, cooldown); }
    }

    private async Task<DailyWorkResult> DailyMessagesAsync(DailyWorkItem work, DailyTaskStore store, DailyExecutionSnapshot snapshot,
        LoggedInShop shop, CdpClient cdp, CancellationToken ct)
    {
        var name = work.Plan.ShopName;
        var day = work.Day;
        var target = work.Plan.MessageTarget;
        var options = snapshot.Options;
        // First throws InvalidOperationException when the saved flow no longer exists.
        // RunDailyWorkAsync reports that as NeedsAttention.
        var flow = new SendFlowStore(_db).List().First(f => f.Id == snapshot.FlowId);
        // Refuses to start while the day's budget is used up, counting unconfirmed messages as
        // used.
        if (!store.CanStartMessage(name, day, target))
            return DailyEnd(DailyWorkOutcome.NeedsAttention, "未确认消息占用剩余预算，请核实发送回执");
        var counts = store.ReadCounts(name, day);
        // Unconfirmed messages count against the budget. For example, target 10 with 6 sent and 1
        // pending leaves 3.
        var left = (int)(target - counts.Messages - counts.PendingMessages);
        var read = await ReadSquareAsync(cdp, FetchCount(0, left), ct);
        // The send history is used for skipping only when the saved options ask for it. It is
        // checked within this shop's id.
        var candidates = ShowCandidates(read, 0, options, left, options.SkipSent ? _sentHistory : null, shop.Id, t =>
            store.HasCompletedTalent(name, day, DailyTaskKind.Messages, t.TalentAppid) ? "今日已发送"
            : store.IsTalentDeferred(name, day, DailyTaskKind.Messages, t.TalentAppid, DateTimeOffset.UtcNow) ? "今日暂缓或待核验" : null);
        if (candidates.Count == 0) return DailyEnd(DailyWorkOutcome.ListExhausted, $"读取的 {read.Count} 位里没有可发送的达人，等待下轮复查");
        var cooldown = new ContactFrequencyCooldown(store.ReadFrequencyWaits(name, day));
        var statistics = new SquareSendStatistics(_sendStatistics, _sendStatistics.CreateRun(flow.Name, $"每日任务｜{name}", left))
        {
            Total = candidates.Count, ShopId = shop.Id
        };
        // Remembered so the panel shows this run's statistics.
        _statisticsRunId = statistics.RunId;
        statistics.Changed += ShowStatistics;
        // The runner calls back into the store: it checks the boundary before each action,
        // reserves each message in the budget before sending, and releases reservations for
        // messages that never started.
        var runner = new BdRunner(() => _getCdp(), _talents, _log, new ScriptStore(_db), new MaterialStore(_db),
            _reconnect, RunnerSwitch, new SendStepStore(_db))
        {
            CheckAuthorization = RequireAuthorization, StatisticsRunId = statistics.RunId, SendShopId = shop.Id,
            ContactCooldown = cooldown,
            // One identity per shop and day: a step already sent for a creator today is never sent again.
            SendStepIdentity = $"daily|{name}|{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}",
            CheckActionBoundary = () => CheckDailyAction(work, shop.Id, ct),
            CheckMessageBoundary = (_, _, _) =>
            {
                if (!store.CanStartMessage(name, day, target))
                    throw DailyBoundary(DailyWorkOutcome.TargetReached, "今日真发预算已用完或被待核验消息占用");
            },
            ReserveMessage = (key, appid) =>
            {
                // A refused reservation ends the slice instead of sending past the budget or over
                // an unconfirmed send.
                if (!store.TryReserveMessage(name, day, key, appid, target, DateTimeOffset.UtcNow))
                    throw DailyBoundary(DailyWorkOutcome.Progress, "发送预约未成功（预算已满或该达人有未确认的发送），本轮结束");
            },
            ReleaseUnstartedMessage = key => store.ReleaseUnstartedMessage(name, day, key)
        };
        // Tracks the candidate the runner is on, so progress reports carry that creator's place in
        // the list.
        var current = candidates[0];
        runner.Progress += message => ReportDaily(work, store, current, read.Count, message.Trim());
        runner.TargetStarted += (i, _) => current = candidates[i];
        runner.RowUpdate += (i, result, contact) => UpdateRow(candidates[i].Row, result, contact);
        statistics.Attach(runner);
        ShowStatistics();
        // Stays Interrupted if RunAsync throws, and that state is what the statistics record.
        var state = SendRunState.Interrupted;
        BdRunner.RunResult? result = null;
        try
        {
            result = await runner.RunAsync(candidates.Select(c => c.Talent).ToList(), true, flow, false, ct, autoPaginate: true);
            state = ct.IsCancellationRequested ? SendRunState.Stopped : SendRunState.Completed;
        }
        finally
        {
            // The cooldown is saved even when the run throws. A failure while finishing the
            // statistics is only logged, so it cannot hide the run's own exception.
            SaveDailyCooldown(work, store, cooldown);
            try { statistics.Finish(state, result?.DailyResult?.Detail ?? result?.AbortReason ?? result?.Summary ?? "本段执行中断"); }
            catch (Exception ex) { _log.Add("发送统计", null, false, "每日发送统计收尾失败：" + ex.Message); }
        }
        // result is set here, because RunAsync returned without throwing.
        ShowStatus(Flat(result!.Summary));
        // Precedence: a boundary result first, then a stop, then an abort fault, then a met
        // target.
        if (result.DailyResult is { } boundary) return boundary;
        if (ct.IsCancellationRequested) return DailyEnd(DailyWorkOutcome.Stopped, "已停止，进度保留");
        if (result.AbortReason is not null) return DailyFault(result.AbortReason, result.Fault);
        if (DailyTargetReached(work, store)) return DailyEnd(DailyWorkOutcome.TargetReached, "今日真发目标已完成");
        // Fewer candidates than the remaining budget means the read list could not fill it.
        // Otherwise the slice made progress and leaves the rest for the next one.
        return candidates.Count < left
            ? DailyEnd(DailyWorkOutcome.ListExhausted, $"已走完读取的 {read.Count} 位，等待下轮复查")
            : DailyEnd(DailyWorkOutcome.Progress, Flat(result.Summary));
    }
}
