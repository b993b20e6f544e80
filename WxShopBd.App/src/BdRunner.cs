/*
 * Runs a batch outreach pass over a list of talents, one at a time, against the connected shop
 * client. For each talent it opens the detail page from the square list, paging forward if
 * allowed, then optionally creates a chat session and stores its room id, switches to the business
 * chat and plays a send flow of text, wait and file steps. Each real send step is wrapped in a
 * ledger record that is begun just before the client side effect and confirmed afterwards, so an
 * unconfirmed step blocks resends and leaves the talent pending review. Per-talent failures are
 * counted and the loop moves on, while terminal faults, list changes, storage errors and daily
 * boundaries set an abort reason that ends the run. Authorization failures escape as exceptions.
 * Callers watch through events and callbacks and receive a RunResult built from the loop's shared
 * counters.
 */
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Web;
using WxShopBd.Core.Tasks;
using StepKind = WxShopBd.Core.Domain.SendStepKind;

namespace WxShopBd.App;

/// <summary>
/// 一键 BD 执行器（没有 UI，由调用方放在后台任务中运行）。
/// 对达人列表逐位：达人广场打开详情页 → 建会话（可选）→ 发送序列。
/// 单位失败只记这一位然后继续；遇到客户端故障或列表变化时停止整轮。
/// </summary>
public sealed class BdRunner
{
    /// <summary>
    /// Built once at the end of RunAsync from its local counters. The init-only members carry the
    /// stop details. Fault is never left at None when AbortReason is set, because RunAsync turns an
    /// unclassified stop into CanvasUnknown.
    /// </summary>
    public sealed record RunResult(int Done, int ContactGot, int SessionMade, int Sent, int Failed, string Summary)
    {
        /// <summary>
        /// 本次已处理的达人 AppId。界面只会把这里的当前筛选快照继续写入“已联系”统计。
        /// </summary>
        public IReadOnlyList<string> ProcessedAppids { get; init; } = [];

        /// <summary>停止原因。null 表示本轮自然处理完所有选中项。</summary>
        public string? AbortReason { get; init; }

        /// <summary>终止原因对应的客户端失败类型。</summary>
        public WxShopBd.Core.Recovery.ClientFault Fault { get; init; }

        /// <summary>发送结果待核验、已跳过且没有继续新发送的目标数量。</summary>
        public int PendingReviewCount { get; init; }

        /// <summary>每日任务边界的结果；普通 BD 路径保持 null。</summary>
        public WxShopBd.Core.Tasks.DailyWorkResult? DailyResult { get; init; }
    }

    /// <summary>
    /// Called each time a client is needed rather than cached once. Reconnecting and target
    /// switching can replace the connection, and every later check reads whatever client is current
    /// at that moment.
    /// </summary>
    private readonly Func<CdpClient?> _getCdp;
    /// <summary>
    /// Each talent is upserted and then read back so the stored Id and RoomId are available. The
    /// run also writes the new room id and the sent mark here.
    /// </summary>
    private readonly TalentStore _talents;
    private readonly OpLogStore _log;
    /// <summary>
    /// Scripts are looked up by a step's RefId at send time. A script deleted mid-run therefore
    /// fails only the talents reached after the deletion.
    /// </summary>
    private readonly ScriptStore _scripts;
    private readonly MaterialStore _materials;
    /// <summary>
    /// May be null. Record-only runs and dry runs work without it, but real sends refuse to start:
    /// SendFlowAsync returns a failure and SendRecordedStepAsync throws.
    /// </summary>
    private readonly SendStepStore? _sendSteps;
    /// <summary>重连委托：连接断开时调用。</summary>
    private readonly Func<Task<bool>>? _reconnect;
    /// <summary>
    /// 按 (目标页 displaySuffix, hash) 切换页签的委托。
    /// 详情页打不开时用它自愈回达人广场页；为空时跳过自愈。
    /// </summary>
    private readonly Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? _switchTarget;

    /// <summary>本轮发送步骤记录所带的运行标识。</summary>
    public string? StatisticsRunId { get; init; } = null;
    /// <summary>执行前绑定的发送店铺；会话切换后用它二次确认，防止发往新店铺。</summary>
    public string? SendShopId { get; init; } = null;
    /// <summary>工作计划提供的稳定步骤身份。</summary>
    public string? SendStepIdentity { get; init; } = null;

    /// <summary>
    /// Returns null when no shop is bound. Otherwise it compares the current shop scope's id with
    /// SendShopId and returns a NEEDS_SHOP_OPEN message on any mismatch. It runs before the ledger
    /// is consulted and again inside the begin callback, just before the client side effect.
    /// </summary>
    private string? SendShopError()
    {
        // Only a null SendShopId skips the check. An empty or blank id falls through to the next
        // test and always counts as a mismatch.
        if (SendShopId is null) return null;
        var cdp = _getCdp();
        // A missing client, or a scope that yields no shop, also counts as a mismatch, so a send
        // is refused whenever the shop cannot be read.
        if (string.IsNullOrWhiteSpace(SendShopId) || cdp is null ||
            ShopTargetScope.Get(cdp)?.Shop.Id != SendShopId)
            return "NEEDS_SHOP_OPEN:发送店铺身份与本轮记录不一致，未执行发送";
        return null;
    }

    /// <summary>
    /// Invokes every subscriber of a multicast delegate one by one. A throwing observer is logged
    /// and skipped, so it cannot stop the others or abort the send path that raised the event.
    /// </summary>
    private void NotifyStatistics<TDelegate>(TDelegate? observers,
        Action<TDelegate> notify) where TDelegate : System.Delegate
    {
        if (observers is null) return;
        foreach (var subscribed in observers.GetInvocationList())
        {
            // GetInvocationList returns plain Delegate values, so each one is cast back to the
            // event's type before notify can call it.
            var observer = (TDelegate)subscribed;
            try { notify(observer); }
            catch (Exception e) { LogStatisticsException(e); }
        }
    }

    /// <summary>
    /// Logs only the exception's type name. A failure to write this log entry is swallowed as well,
    /// so statistics problems never surface to the caller.
    /// </summary>
    private void LogStatisticsException(Exception exception)
    {
        try { _log.Add("发送统计", null, false, $"统计观察异常：{exception.GetType().Name}"); }
        catch { /* 日志也是可选统计，不能反压发送边界 */ }
    }

    /// <summary>收尾清理标签页时保留的标签数。</summary>
    public int TabBaseline { get; set; } = 2;

    /// <summary>联系限频时的冷却与重试状态。</summary>
    public ContactFrequencyCooldown ContactCooldown { get; init; } = new ContactFrequencyCooldown(0);

    public event Action<string>? Progress;
    public event Action<int, string, string>? RowUpdate; // index, result, contact
    public event Action<int, Talent>? TargetStarted;
    /// <summary>
    /// Raised for every target that raised TargetStarted, through the finally blocks, including
    /// targets skipped as pending review and targets interrupted by a stop.
    /// </summary>
    public event Action<int, Talent, SendTargetState, string?>? TargetFinished;
    /// <summary>
    /// Raised only after the ledger has confirmed a real send step. Dry runs never raise it.
    /// </summary>
    public event Action? MessageConfirmed;
    /// <summary>
    /// Receives the talent's app id after detail collection reports that it updated the stored
    /// record.
    /// </summary>
    public Action<string>? OnTalentUpdated { get; set; }
    /// <summary>登录/订阅确认后再次确认本地授权仍可用；为 null 时拒绝执行。</summary>
    public Action? CheckAuthorization { get; init; }
    /// <summary>每个客户端动作发起前执行；为空时旧入口不受额外限制。</summary>
    public Action? CheckActionBoundary { get; init; }
    /// <summary>单条消息发送前复核身份、授权和本次计划。</summary>
    public Action<long, string, string>? CheckMessageBoundary { get; init; }
    /// <summary>发送起点需要在产生首个客户端副作用前确认预约。</summary>
    public Action<string, string>? ReserveMessage { get; init; }
    /// <summary>
    /// Receives the ledger key when ReserveMessage has already run but the ledger refused to begin
    /// the step. This lets the reservation be undone before anything reaches the client.
    /// </summary>
    public Action<string>? ReleaseUnstartedMessage { get; init; }

    /// <summary>
    /// Called when the target chat holds an unsent draft, just before the talent is skipped. If it
    /// throws, the exception leaves SendFlowAsync instead of the skip result.
    /// </summary>
    public Action? CheckDraftBoundary { get; init; }

    /// <summary>
    /// 处理完一位并回到列表后验证当前筛选仍然可信；返回非 null 表示列表需要重新对齐。
    /// </summary>
    public Func<CancellationToken, Task<string?>>? CheckListAlignmentAsync { get; init; }

    /// <summary>
    /// A missing delegate is treated as having no authorization and throws. Otherwise the delegate
    /// is expected to throw on its own to stop work. It is called at the top of each talent, before
    /// session creation, before each flow step and inside the begin callback.
    /// </summary>
    private void RequireAuthorization()
    {
        if (CheckAuthorization is null)
            throw new ActivationRequiredException("缺少使用权限校验，已停止操作");
        CheckAuthorization();
    }

    /// <summary>
    /// Only the first five arguments are required. Without reconnect there is no automatic
    /// reconnection, without switchTarget there is no self-heal or chat-target switch, and without
    /// sendSteps no real message can be sent.
    /// </summary>
    public BdRunner(Func<CdpClient?> getCdp, TalentStore talents, OpLogStore log, ScriptStore scripts,
                    MaterialStore materials, Func<Task<bool>>? reconnect = null,
                    Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? switchTarget = null,
                    SendStepStore? sendSteps = null)
    {
        _getCdp = getCdp; _talents = talents; _log = log; _scripts = scripts; _materials = materials;
        _reconnect = reconnect; _switchTarget = switchTarget; _sendSteps = sendSteps;
    }

    /// <summary>自愈：打开详情页失败时把连接切回达人广场页。</summary>
    private async Task<bool> TryHealTargetAsync(CancellationToken ct)
    {
        // Without a switch delegate the detail-page failure stays a plain per-talent failure.
        if (_switchTarget is null) return false;
        Progress?.Invoke("详情页打不开，正在重新定位客户端的达人广场页…");
        try
        {
            // Asks for the target whose display suffix is findersquare with the finder-detail
            // hash. Both failure and exception are logged and reported as false.
            var (ok, err) = await _switchTarget("findersquare", "finder-detail", ct);
            if (ok) { _log.Add("BD", null, true, "自愈：已把连接切回达人广场页"); return true; }
            _log.Add("BD", null, false, $"自愈失败：{err}");
        }
        catch (Exception e) { _log.Add("BD", null, false, $"自愈异常：{e.Message}"); }
        return false;
    }

    /// <summary>
    /// 取当前 CDP 客户端；连接已断时走重连委托，最多重试 3 次。
    /// </summary>
    private async Task<CdpClient?> EnsureCdpAsync(int idx, int total, CancellationToken ct)
    {
        // Reuses the current client while it is connected. Otherwise it makes up to three
        // reconnect attempts, waiting 3 s after each failed one, so three failures cost about 9 s
        // before it returns null. Cancellation also returns null, and RunAsync treats null as a
        // lost connection.
        var c = _getCdp();
        if (c != null && c.IsConnected) return c;
        if (_reconnect == null) return null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            if (ct.IsCancellationRequested) return null;
            Progress?.Invoke($"连接断开，正在重连（第 {attempt}/3 次）…停在第 {idx + 1}/{total} 位之前");
            // Reconnect exceptions are ignored. Success is judged only by reading _getCdp again
            // and checking IsConnected.
            try { await _reconnect(); } catch { }
            c = _getCdp();
            if (c != null && c.IsConnected)
            {
                _log.Add("BD", null, true, $"连接断开后已自动重连成功，从第 {idx + 1}/{total} 位继续");
                return c;
            }
            try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { return null; }
        }
        return null;
    }

    /// <summary>详情页数据采集用的请求头映射；为空时不采集。</summary>
    public IReadOnlyDictionary<string, string>? DetailHeaders { get; set; }

    /// <summary>逐位处理达人列表，返回本轮统计。</summary>
    public async Task<RunResult> RunAsync(IReadOnlyList<Talent> talents, bool createSession,
        SendFlow? flow, bool dryRun, CancellationToken ct, bool autoPaginate = false)
    {
        // contacts and the other counters feed both the summary text and the RunResult.
        int done = 0, contacts = 0, sessions = 0, sent = 0, fail = 0;
        string? abortReason = null;
        // Ordinal set, so a talent added more than once still appears once in ProcessedAppids.
        var processed = new HashSet<string>(StringComparer.Ordinal);
        var fault = WxShopBd.Core.Recovery.ClientFault.None;
        WxShopBd.Core.Tasks.DailyWorkResult? dailyResult = null;
        // Count of back-to-back failed talents. At 5 it triggers the cooldown and list check.
        // Successes and a completed cooldown reset it, while skips for a missing talent leave it
        // unchanged.
        int consecutiveFailures = 0;
        string consecutiveFailureText = "";
        int pendingReviews = 0;
        // Counts talents not found on the current list. It is kept apart from failures and is
        // reset as soon as a talent is found.
        int consecutiveMissing = 0;
        // Allows one self-heal retry of the detail page at a time. It is cleared only by a
        // successful talent or a completed cooldown, so repeated failures in between do not retry
        // again.
        bool detailRetried = false;
        for (int i = 0; i < talents.Count; i++)
        {
            // abortReason is checked first because it can be set inside the previous iteration's
            // finally, for example by a failed cleanup, and the run must stop before touching the
            // next talent.
            if (abortReason is not null || ct.IsCancellationRequested) break;
            RequireAuthorization();
            int targetIndex = i;
            var t = talents[i];
            // Start and finish events are raised only for real session-creating runs with a usable
            // app id, so dry runs and record-only runs report nothing to statistics observers.
            bool announceTarget = !dryRun && createSession &&
                !string.IsNullOrWhiteSpace(t.TalentAppid);
            if (announceTarget) NotifyStatistics(TargetStarted,
                observer => observer(targetIndex, t));
            // A talent with an unconfirmed ledger step is never contacted again. It counts as
            // processed and pending review, not as failed. The finally block reports it even
            // though continue skips the rest of the body, including the pacing delay at the
            // bottom.
            if (!dryRun && flow is not null &&
                (_sendSteps?.HasPending(t.TalentAppid) ?? false))
            {
                try
                {
                    pendingReviews++; processed.Add(t.TalentAppid);
                    RowUpdate?.Invoke(i, "待核验：已有发送结果未确认，已跳过本位，继续下一位", "");
                    _log.Add("BD", t.Nickname, false,
                        "待核验：已有发送结果未确认，已跳过本位，继续下一位");
                    continue;
                }
                finally
                {
                    if (announceTarget) NotifyStatistics(TargetFinished,
                        observer => observer(targetIndex, t, SendTargetState.PendingReview,
                            "待核验：已有发送结果未确认，已跳过本位，继续下一位"));
                }
            }
            // Resolves a connected client before any client action for this talent, reconnecting
            // if needed.
            var c = await EnsureCdpAsync(i, talents.Count, ct);
            if (c is null)
            {
                fault = WxShopBd.Core.Recovery.ClientFault.ConnectionLost;
                // The message counts remaining talents from the current index. Stopping at index 4
                // of 10 reads as stopped before the 5th, with 6 remaining.
                abortReason = $"与小店客户端的连接断开且重连失败，已停在第 {i + 1} 位（{talents[i].Nickname}）之前。"
                            + $"已完成 {done} 位，剩余 {talents.Count - i} 位【未处理，不是失败】。";
                abortReason += "请确认客户端还开着，到「客户端」页签重新连接后，勾选剩余的达人继续跑。";
                _log.Add("BD", null, false, abortReason);
                break;
            }
            // After 5 failures in a row, the run waits 10 s, goes back to the square and checks
            // the list's health. If either step fails, the run stops. A None or CanvasUnknown
            // result becomes ListChanged so the caller realigns the filter. A stop during these
            // steps ends the run with this talent reported as interrupted.
            if (consecutiveFailures >= 5)
            {
                Progress?.Invoke($"连续 {consecutiveFailures} 位失败，冷却 10 秒后检查列表并继续…");
                _log.Add("BD", null, false, $"连续失败冷却；最后原因：{consecutiveFailureText}");
                string? replacementNavigation;
                CdpClient? healthCdp;
                WxShopBd.Core.Recovery.RecoveryResult recovery;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    RequireAuthorization();
                    // Returns null on success or a message on failure. The health check then reads
                    // a fresh client, because the return to the square may have switched targets.
                    replacementNavigation = await new ClientOps(c, _switchTarget, _getCdp)
                        .BackToSquareAsync(ct);
                    healthCdp = _getCdp();
                    recovery = healthCdp is { IsConnected: true }
                        ? await ClientOps.CheckSquareHealthAsync(healthCdp, ct)
                        : new WxShopBd.Core.Recovery.RecoveryResult(
                            false, WxShopBd.Core.Recovery.ClientFault.ConnectionLost,
                            "CONNECTION_LOST:冷却后连接未恢复", 0);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    if (announceTarget) NotifyStatistics(TargetFinished,
                        observer => observer(targetIndex, t, SendTargetState.Interrupted, "用户已停止本次执行"));
                    break;
                }
                // A failed return to the square or a failed health check ends the run. A message
                // from the return to the square takes precedence over the health result.
                if (replacementNavigation is not null || !recovery.Recovered)
                {
                    abortReason = replacementNavigation ?? recovery.Detail;
                    fault = replacementNavigation is null
                        ? recovery.Fault
                        : WxShopBd.Core.Recovery.ClientRecovery.Classify(replacementNavigation);
                    if (fault is WxShopBd.Core.Recovery.ClientFault.None or
                        WxShopBd.Core.Recovery.ClientFault.CanvasUnknown)
                    {
                        fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                    }
                    break;
                }
                // The client confirmed by the health check is used for the rest of the run.
                c = healthCdp!;
                consecutiveFailures = 0;
                detailRetried = false;
                Progress?.Invoke("列表已确认，继续下一位；本轮失败项不会重复联系");
            }
            // Rebuilt for each talent so it wraps the client resolved above. A self-heal replaces
            // it mid-talent.
            var ops = new ClientOps(c, _switchTarget, _getCdp);
            bool closeSessionNavigation = false;
            bool createdSessionForCurrent = false;
            // Counter snapshot taken before the talent is handled. The finally block compares
            // against it to infer a final state when no handler set one.
            var localStatsBefore = new
            {
                Processed = done,
                Failed = fail,
                Pending = pendingReviews
            };
            SendTargetState? currentTargetState = null;
            string? currentTargetDetail = null;
            // A flow that contains any file step gets a 1200 s budget per talent instead of 120 s.
            bool hasFileStep = flow?.Steps.Any(step => step.Kind == StepKind.File) == true;
            var perTalentSec = hasFileStep ? 1200 : 120;
            // Linked to the run token, so either a user stop or the per-talent timeout cancels
            // ptToken. The catch blocks tell them apart by checking ct. Disposed at the end of
            // each iteration.
            using var perTalent = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perTalent.CancelAfter(TimeSpan.FromSeconds(perTalentSec));
            var ptToken = perTalent.Token;
            try
            {
                try
                {
                    Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：打开详情页…");
                    // Upserts and then reads back. A null read means the store did not keep the
                    // record, and the run stops rather than act on a talent it cannot record.
                    _talents.Upsert([t]);
                    var talent = _talents.GetByAppid(t.TalentAppid);
                    if (talent is null)
                    {
                        abortReason = "本地达人记录保存失败，无法可靠记录后续操作";
                        fault = WxShopBd.Core.Recovery.ClientFault.LocalStorageError;
                        RowUpdate?.Invoke(i, $"已停止：{abortReason}", "");
                        // Leaving the loop here still runs the outer finally, which reports the
                        // target and may clean up tabs.
                        break;
                    }
                    string contactShown = "";
                    // 不建会话且已有会话 ID 时不再打开详情页。
                    string? roomId = createSession ? null : talent.RoomId;
                    // The detail page is opened whenever a session is to be created or no room id
                    // is stored yet.
                    if (createSession || string.IsNullOrWhiteSpace(roomId))
                    {
                        // Set before the detail page is opened, so the finally block closes extra
                        // tabs and returns to the list even if a later step fails.
                        closeSessionNavigation = true;
                        CheckActionBoundary?.Invoke();
                        var open = await ops.OpenTalentDetailByClickAsync(t.Nickname, t.TalentAppid, ptToken);
                        // Paging is tried only for the specific not-on-this-page result and only
                        // when autoPaginate is set. Other open errors go on to classification.
                        if (autoPaginate && open is not null && open.Contains("不在客户端当前这一页"))
                        {
                            // Allows at least 3 extra pages. For a list shorter than one page,
                            // count / PageSize is 0, so the limit is Math.Max(3, 2) = 3.
                            int maxExtra = Math.Max(3, talents.Count / SquareSendStatistics.PageSize + 2);
                            for (int extra = 0; extra < maxExtra && !ptToken.IsCancellationRequested; extra++)
                            {
                                Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：翻到下一页找…");
                                var turned = await ops.NextListPageAsync(ptToken);
                                // A failed page turn, including reaching the last page, ends the
                                // search and keeps the previous not-found result.
                                if (!turned.ok) { _log.Add("BD", t.Nickname, false, $"翻页找不到该达人：{turned.detail ?? "没有下一页"}"); break; }
                                CheckActionBoundary?.Invoke();
                                open = await ops.OpenTalentDetailByClickAsync(t.Nickname, t.TalentAppid, ptToken);
                                if (open is null || !open.Contains("不在客户端当前这一页")) break;
                            }
                        }
                        // Still not found after paging. The talent is skipped without counting a
                        // failure, and the finally block still adds it to processed because no
                        // abort was set.
                        if (open is not null && open.Contains("不在客户端当前这一页"))
                        {
                            // 不是客户端故障（列表已翻过或该达人被移出）→ 跳过、不截停整轮。
                            consecutiveMissing++;
                            currentTargetState = SendTargetState.Skipped;
                            currentTargetDetail = open;
                            var mark = "— 跳过：列表里找不到（可能已翻过或被移出）";
                            RowUpdate?.Invoke(i, mark, "");
                            _log.Add("BD", t.Nickname, false, open);
                            // 连续 3 个都找不到 = 当前列表已经变化，停下重新对齐。
                            if (consecutiveMissing >= 3)
                            {
                                abortReason = $"LIST_CHANGED:连续 {consecutiveMissing} 位未在当前列表找到，正在重新对齐筛选";
                                fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                                _log.Add("BD", null, false, abortReason);
                                break;
                            }
                            // This continue skips the pacing delay at the bottom of the loop, so
                            // PaceAsync is called here first.
                            await PaceAsync(ct); continue;
                        }
                        // Any other outcome, including a failed open, counts as found.
                        consecutiveMissing = 0;
                        if (open is not null)
                        {
                            // Any classified fault other than CanvasUnknown stops the run at once.
                            // CanvasUnknown is treated as an ordinary page failure that may be
                            // healed.
                            var route = WxShopBd.Core.Recovery.ClientRecovery.Classify(open);
                            if (route != WxShopBd.Core.Recovery.ClientFault.CanvasUnknown)
                            {
                                abortReason = open; fault = route;
                                RowUpdate?.Invoke(i, $"暂停：{open}", ""); _log.Add("BD", t.Nickname, false, open); break;
                            }
                        }
                        // 每轮只自愈重试一次：切回达人广场、清理标签页并回列表后再打开详情页。
                        if (open is not null && !detailRetried && await TryHealTargetAsync(ct))
                        {
                            // Tab cleanup signals failure with a leading ★, and the return to the
                            // list signals failure with a non-null message. Either one stops the
                            // run before the retry.
                            var tabCleanup = await ops.CloseExtraTabsAsync(ptToken, TabBaseline);
                            var listCleanup = await ops.BackToSquareAsync(ptToken);
                            if (tabCleanup.StartsWith("★", StringComparison.Ordinal) || listCleanup is not null)
                            {
                                abortReason = "LIST_CHANGED:详情重试前列表清理未确认";
                                fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                                break;
                            }
                            // Set only after cleanup is confirmed, so a failed cleanup stops the
                            // run rather than using up the retry.
                            detailRetried = true;
                            var healedCdp = _getCdp();
                            // If the healed connection is not usable, open keeps the first error
                            // and the talent is counted as failed below.
                            if (healedCdp is { IsConnected: true })
                            {
                                ops = new ClientOps(healedCdp, _switchTarget, _getCdp);
                                c = healedCdp;
                                CheckActionBoundary?.Invoke();
                                open = await ops.OpenTalentDetailByClickAsync(t.Nickname, t.TalentAppid, ptToken);
                            }
                        }
                        // Checked again because the retried open can return a different,
                        // classified fault.
                        if (open is not null)
                        {
                            var route = WxShopBd.Core.Recovery.ClientRecovery.Classify(open);
                            if (route != WxShopBd.Core.Recovery.ClientFault.CanvasUnknown)
                            {
                                abortReason = open; fault = route;
                                RowUpdate?.Invoke(i, $"暂停：{open}", ""); _log.Add("BD", t.Nickname, false, open); break;
                            }
                            var err = $"✗ 详情页：{Short(open)}";
                            // A detail page that will not open counts toward the five-in-a-row
                            // cooldown.
                            fail++;
                            consecutiveFailures++;
                            consecutiveFailureText = $"详情页打不开：{open}";
                            RowUpdate?.Invoke(i, err, "");
                            _log.Add("BD", t.Nickname, false, $"详情页打不开：{open}");
                            await PaceAsync(ct);
                            continue;
                        }

                        // 详情页数据采集失败不影响发送——仅记日志，不推高 fail。
                        if (DetailHeaders is not null && DetailHeaders.Count > 0)
                        {
                            try
                            {
                                // The collector is given the same authorization check. An
                                // authorization exception is rethrown so it still stops the run,
                                // and every other error is swallowed.
                                var dc = new DetailCollector(c, _talents, _log) { CheckAuthorization = RequireAuthorization };
                                if (await dc.CollectOneAsync(DetailHeaders, talent, ptToken))
                                    OnTalentUpdated?.Invoke(t.TalentAppid);
                            }
                            catch (ActivationRequiredException) { throw; }
                            catch { /* 采集失败不影响发送 */ }
                        }
                        // createSession=false：只录入达人，不建会话。
                        if (!createSession)
                        {
                            var mark = "✓ 已记录";
                            done++;
                            processed.Add(t.TalentAppid);
                            consecutiveFailures = 0;
                            detailRetried = false;
                            RowUpdate?.Invoke(i, mark, contactShown);
                            await PaceAsync(ct);
                            continue;
                        }
                        Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：建会话…");

                        RequireAuthorization();
                        // Set before the first attempt, so the finally block adds the talent to
                        // processed even if the run stops during session creation.
                        createdSessionForCurrent = true;
                        string? createdRoom = null;
                        string? createErr = null;
                        // Only frequency-limit errors are retried. Success marks the cooldown as
                        // confirmed. Any other error leaves the loop with createdRoom null. A
                        // refused wait also leaves it, with a CONTACT_FREQUENCY_STOP message.
                        while (true)
                        {
                            ptToken.ThrowIfCancellationRequested();
                            RequireAuthorization();
                            CheckActionBoundary?.Invoke();
                            (createdRoom, createErr) = await ops.CreateSessionAndGetRoomIdAsync(
                                true, ptToken, t.TalentAppid);
                            if (createdRoom is not null)
                            {
                                ContactCooldown.MarkContactConfirmed();
                                break;
                            }
                            if (!ContactFrequencyCooldown.IsLimited(createErr))
                                break;
                            _log.Add("BD", t.Nickname, false,
                                $"联系限频；已完成 {ContactCooldown.ConsecutiveWaits}/10 次冷却");
                            // The pause callback switches the per-talent timeout off while a
                            // cooldown wait runs and restarts the full budget afterwards, so
                            // waiting does not use up the talent's 120 s or 1200 s.
                            if (!await ContactCooldown.WaitBeforeRetryAsync(RequireAuthorization,
                                    paused => perTalent.CancelAfter(paused
                                        ? Timeout.InfiniteTimeSpan
                                        : TimeSpan.FromSeconds(perTalentSec)),
                                    message => { Progress?.Invoke(message); RowUpdate?.Invoke(i, message, contactShown); }, ptToken))
                            {
                                createErr = "CONTACT_FREQUENCY_STOP:联系操作频繁，连续冷却 10 次（每次 3 分钟）后仍未恢复，已停止本次任务";
                                break;
                            }
                        }
                        if (createdRoom is null)
                        {
                            // A terminal classification of the creation error stops the run.
                            // Anything else fails only this talent.
                            if (WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(
                                    WxShopBd.Core.Recovery.ClientRecovery.Classify(createErr)))
                            {
                                abortReason = createErr;
                                fault = WxShopBd.Core.Recovery.ClientRecovery.Classify(createErr);
                                RowUpdate?.Invoke(i, $"已停止：{createErr}", contactShown);
                                break;
                            }
                            var err2 = $"✗ 建会话：{Short(createErr ?? "")}";
                            fail++;
                            consecutiveFailures++;
                            consecutiveFailureText = $"建会话失败：{createErr}";
                            RowUpdate?.Invoke(i, err2, contactShown);
                            _log.Add("BD", t.Nickname, false, $"建会话失败：{createErr}");
                            await PaceAsync(ct);
                            continue;
                        }
                        // Stored so a later run without session creation can reuse it and skip the
                        // detail page.
                        roomId = createdRoom;
                        _talents.UpdateRoomId(talent.Id, roomId);
                        sessions++;
                        closeSessionNavigation = true;
                    }
                    else
                    {
                        // This branch runs only when createSession is false and a room id is
                        // stored. The talent is recorded without opening the detail page.
                        Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：已有会话，跳过详情页…");
                        if (!createSession)
                        {
                            var mark = "✓ 已记录（已有会话）";
                            done++;
                            processed.Add(t.TalentAppid);
                            consecutiveFailures = 0;
                            detailRetried = false;
                            RowUpdate?.Invoke(i, mark, contactShown);
                            await PaceAsync(ct);
                            continue;
                        }
                    }

                    Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：切到会话…");
                    // Stops the whole run instead of typing into an unverified chat.
                    if (string.IsNullOrWhiteSpace(roomId))
                    {
                        abortReason = "当前店铺未取得可核验的会话号，已停止发送";
                        fault = WxShopBd.Core.Recovery.ClientFault.CanvasUnknown;
                        break;
                    }
                    // 发送前切到会话台目标；失败则停止，不在未确认的页面上输入。
                    if (_switchTarget is not null)
                    {
                        // On failure, an unclassified or CanvasUnknown error is promoted to
                        // ConnectionLost and prefixed, so callers treat it as a lost connection
                        // and not a canvas problem.
                        var (lOk, lErr) = await _switchTarget("collab/im", null, ptToken);
                        if (lOk && _getCdp() is { } leftCdp && leftCdp.IsConnected) c = leftCdp;
                        else if (!lOk)
                        {
                            fault = WxShopBd.Core.Recovery.ClientRecovery.Classify(lErr);
                            if (fault is WxShopBd.Core.Recovery.ClientFault.None or
                                WxShopBd.Core.Recovery.ClientFault.CanvasUnknown)
                                fault = WxShopBd.Core.Recovery.ClientFault.ConnectionLost;
                            abortReason = fault == WxShopBd.Core.Recovery.ClientFault.ConnectionLost
                                ? $"CONNECTION_LOST:切到会话台目标失败：{lErr}" : lErr;
                            _log.Add("BD", t.Nickname, false, abortReason); break;
                        }
                    }
                    // The chat helper's progress messages are forwarded, prefixed with the
                    // talent's nickname.
                    var chat = new ChatOps(c); chat.Progress += m => { Progress?.Invoke("  " + t.Nickname + "：" + m); };
                    // A null result means the business chat list is ready. Any message stops the
                    // run with the same promotion to ConnectionLost.
                    var chatNotReady = await chat.EnsureBusinessTabAsync(ptToken);
                    if (chatNotReady is not null)
                    {
                        fault = WxShopBd.Core.Recovery.ClientRecovery.Classify(chatNotReady);
                        if (fault is WxShopBd.Core.Recovery.ClientFault.None or
                            WxShopBd.Core.Recovery.ClientFault.CanvasUnknown)
                            fault = WxShopBd.Core.Recovery.ClientFault.ConnectionLost;
                        abortReason = fault == WxShopBd.Core.Recovery.ClientFault.ConnectionLost
                            ? $"CONNECTION_LOST:商务会话列表未就绪：{chatNotReady}" : chatNotReady;
                        _log.Add("BD", t.Nickname, false, abortReason); break;
                    }
                    // A failed room switch does not stop the run here. It becomes the failed send
                    // result below. SendFlowAsync switches to the room again itself before
                    // sending.
                    var (sOk, sMsg) = await chat.SwitchToRoomAsync(roomId, t.Nickname, ptToken, t.TalentAppid);
                    string? switchErr = sOk ? null : sMsg;
                    if (switchErr != null) _log.Add("BD", t.Nickname, false, $"发送前切换会话失败：{switchErr}");

                    // With no flow the talent is done once the session exists.
                    if (flow is null)
                    {
                        currentTargetState = SendTargetState.Completed;
                        currentTargetDetail = "已建会话，未配置发送序列";
                        var mark = "✓ 已建会话" + (contactShown.Length > 0 ? "·有联系方式" : "");
                        done++;
                        processed.Add(t.TalentAppid);
                        consecutiveFailures = 0;
                        detailRetried = false;
                        RowUpdate?.Invoke(i, mark, contactShown);
                        await PaceAsync(ct);
                        continue;
                    }

                    Progress?.Invoke($"[{i + 1}/{talents.Count}] {t.Nickname}：{(dryRun ? "演练" : "发送")}序列…");
                    var r = switchErr is null
                        ? await SendFlowAsync(c, talent, roomId, flow, dryRun, ptToken)
                        : (ok: false, detail: switchErr);
                    string resultMark;
                    if (r.ok)
                    {
                        sent++; consecutiveFailures = 0;
                        detailRetried = false;
                        resultMark = (dryRun ? "✓[演练] " : "✓ ") + r.detail;
                        if (!dryRun) _talents.MarkSent(t.TalentAppid);
                        currentTargetState = SendTargetState.Completed;
                        currentTargetDetail = r.detail;
                    }
                    else
                    {
                        fail++; consecutiveFailures++;
                        consecutiveFailureText = r.detail;
                        // An unconfirmed send becomes PendingReview rather than a failure state. A
                        // user stop during the send gives Interrupted, anything else Failed.
                        // Either way fail is still incremented.
                        var reviewRequired = WxShopBd.Core.Recovery.ClientRecovery.Classify(r.detail) ==
                            WxShopBd.Core.Recovery.ClientFault.UnknownSendConfirmation;
                        currentTargetState = reviewRequired ? SendTargetState.PendingReview :
                            ct.IsCancellationRequested ? SendTargetState.Interrupted : SendTargetState.Failed;
                        currentTargetDetail = r.detail;
                        if (reviewRequired)
                        {
                            pendingReviews++;
                            // Drops the first eight characters, which for the UNKNOWN: messages
                            // built in SendRecordedStepAsync is exactly that prefix.
                            resultMark = $"⚠ 待人工确认：{r.detail[8..]}";
                        }
                        else resultMark = $"✗ {r.detail}";
                        // Pending-review results never abort the run. Other terminal faults set
                        // the abort reason, and the run stops after this talent is recorded.
                        if (!reviewRequired && WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(
                            WxShopBd.Core.Recovery.ClientRecovery.Classify(r.detail)))
                        {
                            abortReason = r.detail;
                            fault = WxShopBd.Core.Recovery.ClientRecovery.Classify(r.detail);
                        }
                    }
                    done++; // 发送成功/失败都算「已处理达人」
                    processed.Add(t.TalentAppid);
                    RowUpdate?.Invoke(i, resultMark, contactShown);
                    _log.Add(dryRun ? "BD演练" : "BD发送", t.Nickname, r.ok, r.detail);
                    if (WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(fault)) break;
                }
                catch (DailyExecutionBoundaryException boundary)
                {
                    // The daily boundary ends the run without an abort reason, so the talent is
                    // still added to processed. The boundary's result is returned as DailyResult.
                    dailyResult = boundary.Result;
                    currentTargetState = SendTargetState.Interrupted;
                    currentTargetDetail = boundary.Result.Detail;
                    break;
                }
                catch (ActivationRequiredException ex)
                {
                    // The target is reported and the exception is rethrown after the finally block
                    // runs. RunAsync then throws instead of returning a RunResult.
                    currentTargetState = SendTargetState.Interrupted;
                    currentTargetDetail = ex.Message;
                    fault = WxShopBd.Core.Recovery.ClientFault.AuthorizationRequired;
                    RowUpdate?.Invoke(i, $"已停止：{ex.Message}", "");
                    _log.Add("BD", t.Nickname, false, $"使用权限失效，已停止新操作：{ex.Message}");
                    throw;
                }
                catch (Microsoft.Data.Sqlite.SqliteException ex)
                {
                    // There is no break here. The finally block runs, and the abortReason check at
                    // the top of the next iteration ends the loop.
                    currentTargetState = SendTargetState.Interrupted;
                    currentTargetDetail = "本地操作记录写入失败";
                    abortReason = "本地操作记录写入失败，已停止以保留可核验的发送状态";
                    fault = WxShopBd.Core.Recovery.ClientFault.LocalStorageError;
                    _log.Add("BD", t.Nickname, false, $"数据库错误：{ex.SqliteErrorCode}");
                    RowUpdate?.Invoke(i, $"已停止：{abortReason}", "");
                }
                catch (OperationCanceledException)
                {
                    // A user stop ends the run. Otherwise the per-talent timeout fired, which
                    // counts as a failure, and the run continues with the next talent.
                    if (ct.IsCancellationRequested)
                    {
                        currentTargetState = SendTargetState.Interrupted;
                        currentTargetDetail = "用户已停止本次执行";
                        break;
                    }
                    fail++;
                    consecutiveFailures++;
                    consecutiveFailureText = $"该达人超过 {perTalentSec} 秒未完成";
                    currentTargetState = SendTargetState.Failed;
                    currentTargetDetail = consecutiveFailureText;
                    var err = $"✗ 超时（>{perTalentSec}秒）已跳过";
                    RowUpdate?.Invoke(i, err, "");
                    _log.Add("BD", t.Nickname, false, consecutiveFailureText + "，已跳过继续下一位");
                }
                catch (Exception ex)
                {
                    // Any other exception fails only this talent and counts toward the
                    // consecutive-failure cooldown.
                    currentTargetState = SendTargetState.Failed;
                    currentTargetDetail = ex.Message;
                    fail++;
                    consecutiveFailures++; consecutiveFailureText = "异常：" + ex.Message;
                    RowUpdate?.Invoke(i, $"✗ 异常：{Short(ex.Message)}", "");
                    _log.Add("BD", t.Nickname, false, $"异常：{ex.Message}");
                }
            }
            finally
            {
                if (announceTarget)
                {
                    // When no handler set an explicit state, it is worked out from what changed in
                    // the counters since the snapshot. A new pending review wins over a new
                    // failure, a failure wins over a processed talent, and anything else counts as
                    // Interrupted.
                    var finalState = currentTargetState ??
                        (pendingReviews > localStatsBefore.Pending ||
                         fault == WxShopBd.Core.Recovery.ClientFault.UnknownSendConfirmation
                            ? SendTargetState.PendingReview
                            : fail > localStatsBefore.Failed ? SendTargetState.Failed
                            : done > localStatsBefore.Processed ? SendTargetState.Completed
                            : SendTargetState.Interrupted);
                    // For a failed target the detail is the last failure text. Otherwise it is the
                    // abort reason, or a note saying whether the user stopped or the target was
                    // left unfinished.
                    var finalDetail = currentTargetDetail ?? (finalState != SendTargetState.Failed
                        ? abortReason ?? (ct.IsCancellationRequested ? "用户已停止本次执行" : "目标处理未完成")
                        : consecutiveFailureText);
                    // A Failed or Interrupted target that still has an open ledger record is reported
                    // as PendingReview. If that record cannot be read, it is reported as Interrupted
                    // with a note asking for a check.
                    if (finalState is SendTargetState.Failed or SendTargetState.Interrupted)
                    {
                        try
                        {
                            if (_sendSteps?.HasPending(t.TalentAppid) ?? false)
                            {
                                finalState = SendTargetState.PendingReview;
                                finalDetail = "有尚未确认的发送步骤；" + finalDetail;
                            }
                        }
                        catch (Exception e)
                        {
                            finalState = SendTargetState.Interrupted;
                            finalDetail = "统计未能读取发送凭据，目标结果待核对";
                            LogStatisticsException(e);
                        }
                    }
                    // Observer errors are caught inside NotifyStatistics, so cleanup below always
                    // runs.
                    NotifyStatistics(TargetFinished,
                        observer => observer(targetIndex, t, finalState, finalDetail));
                }
                // A talent whose handling triggered an abort, without any session attempt, is left
                // out of processed so a later run picks it up again.
                if (createdSessionForCurrent || abortReason is null)
                    processed.Add(t.TalentAppid);
                // Cleanup runs only if this talent navigated, the user has not stopped, and the
                // fault is not terminal. It has its own 25 s budget linked to the run token.
                if (closeSessionNavigation && !ct.IsCancellationRequested &&
                    !WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(fault))
                {
                    using var cleanupBoundary = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cleanupBoundary.CancelAfter(TimeSpan.FromSeconds(25));
                    var cleanupToken = cleanupBoundary.Token;
                    try
                    {
                        var cdp = _getCdp();
                        if (cdp is { IsConnected: true })
                        {
                            var cleanup = new ClientOps(cdp, _switchTarget, _getCdp);
                            Progress?.Invoke($"[{i + 1}/{talents.Count}] 清理会话标签页…");
                            var pageCleanup = await cleanup.CloseExtraTabsAsync(cleanupToken, TabBaseline);
                            _log.Add("BD", null, !pageCleanup.StartsWith("★"), $"清理标签页：{pageCleanup}");
                            Progress?.Invoke($"[{i + 1}/{talents.Count}] 回到达人广场列表…");
                            var listCleanup = await cleanup.BackToSquareAsync(cleanupToken);
                            // Either cleanup failure stops the run. A terminal classification of
                            // the list message keeps its fault, and everything else, including a
                            // tab-only failure where the list message is null, becomes
                            // ListChanged.
                            if (listCleanup is not null || pageCleanup.StartsWith("★", StringComparison.Ordinal))
                            {
                                _log.Add("BD", null, false, $"清理或回列表失败：{listCleanup ?? pageCleanup}");
                                var cleanupFault = WxShopBd.Core.Recovery.ClientRecovery.Classify(listCleanup);
                                if (WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(cleanupFault))
                                {
                                    abortReason = listCleanup;
                                    fault = cleanupFault;
                                }
                                else
                                {
                                    abortReason = "LIST_CHANGED:清理或返回列表未确认：" + (listCleanup ?? pageCleanup);
                                    fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                                }
                            }
                            else if (abortReason is null && CheckListAlignmentAsync is not null)
                            {
                                RequireAuthorization();
                                var listError = await CheckListAlignmentAsync(cleanupToken);
                                if (listError is not null)
                                {
                                    abortReason = $"LIST_CHANGED:详情返回后列表需要重新对齐：{listError}";
                                    fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                                }
                            }
                        }
                        else
                        {
                            // A connection lost after the talent was handled stops the run before
                            // the next talent.
                            abortReason = "CONNECTION_LOST:处理后连接断开，正在恢复列表";
                            fault = WxShopBd.Core.Recovery.ClientFault.ConnectionLost;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                    catch (Exception ex)
                    {
                        abortReason = "LIST_CHANGED:清理或回列表未完成，需恢复后继续";
                        fault = WxShopBd.Core.Recovery.ClientFault.ListChanged;
                        _log.Add("BD", null, false, $"清理/回列表异常：{ex.Message}");
                    }
                }
            }
            // Random pause between talents. Paths that use continue skip it, and those paths call
            // PaceAsync themselves except for the pending-review skip.
            await PaceAsync(ct);
        }
        // The contacts count stays as it started.
        var summary = $"处理 {done} 位｜联系方式 {contacts}｜建会话 {sessions}｜{(dryRun ? "演练" : "发送")} {sent}｜失败 {fail}";
        if (pendingReviews > 0)
            summary += $"\r\n\r\n⚠ {pendingReviews} 位发送结果待核验，已单独保留并跳过；其他达人继续处理。" +
                        "这些消息不会自动重发，可在会话中核对。";
        if (abortReason is not null) summary += "\r\n\r\n⚠ " + abortReason;
        _log.Add("BD", null, fail == 0 && abortReason is null, summary);
        // Guarantees a non-None fault whenever an abort reason is reported. Fault stays None only
        // for a natural finish, a user stop, or a daily boundary.
        if (fault == WxShopBd.Core.Recovery.ClientFault.None && abortReason is not null)
            fault = WxShopBd.Core.Recovery.ClientFault.CanvasUnknown;
        return new RunResult(done, contacts, sessions, sent, fail, summary)
        {
            ProcessedAppids = processed.ToArray(),
            AbortReason = abortReason,
            Fault = fault,
            PendingReviewCount = pendingReviews,
            DailyResult = dailyResult
        };
    }

    /// <summary>切会话 → 依次发送序列的每一步。返回 (成功, 摘要)。</summary>
    private async Task<(bool ok, string detail)> SendFlowAsync(CdpClient cdp, Talent t, string roomId,
                                                                SendFlow flow, bool dryRun, CancellationToken ct)
    {
        // Switches to the room, refuses to overwrite a draft, then runs the steps in StepNo order.
        // It returns at the first failing step, with a message that keeps any terminal prefix for
        // RunAsync to classify.
        RequireAuthorization();
        if (!dryRun && _sendSteps is null)
            return (false, "发送步骤记账未初始化，已停止真发");
        var chat = new ChatOps(cdp); chat.Progress += s => Progress?.Invoke($"  {t.Nickname}：{s}");
        var (sOk, sMsg) = await chat.SwitchToRoomAsync(roomId, t.Nickname, ct, t.TalentAppid);
        // Terminal switch errors are returned unchanged so their prefix can still be classified.
        // Other errors are wrapped and shortened.
        if (!sOk)
            return (false, WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(
                WxShopBd.Core.Recovery.ClientRecovery.Classify(sMsg)) ? sMsg! : $"切到该达人会话失败：{Short(sMsg ?? "")}");
        var (hasDraft, draftError) = await chat.HasDraftAsync();
        // A failed draft check fails the talent rather than risk typing over unknown input.
        if (draftError is not null)
            return (false, $"检查草稿失败：{Short(draftError)}");
        // A draft means text the user has not sent yet. The talent is skipped so that text is not
        // overwritten.
        if (hasDraft)
        {
            CheckDraftBoundary?.Invoke();
            return (false, "该会话有你未发送的草稿，已跳过（不覆盖）");
        }   // 不覆盖人家还没发出去的话

        int done = 0;
        // Steps run in ascending StepNo, whatever order the flow stores them in.
        foreach (var step in flow.Steps.OrderBy(s => s.StepNo))
        {
            try
            {
                RequireAuthorization();
            }
            catch (ActivationRequiredException ex)
            {
                // Adds how many steps already went out, so the operator checks the chat before
                // rerunning a half-sent sequence.
                throw new ActivationRequiredException(
                    $"{ex.Message}；当前达人已完成 {done} 步，请先人工核对已发送内容，勿直接重跑整段序列。");
            }
            // Cancellation between steps returns a failure with the step count instead of
            // throwing.
            if (ct.IsCancellationRequested)
                return (false, $"急停（已完成 {done} 步）");
            switch (step.Kind)
            {
                case StepKind.Text:
                    var item = _scripts.List().FirstOrDefault(s => s.Id == step.RefId);
                    if (item is null) return (false, $"第{step.StepNo}步话术已被删除，中止");
                    string text;
                    try
                    {
                        // Both placeholder names map to the talent's nickname. A rendering error
                        // fails only this talent.
                        text = WxShopBd.Core.Text.PlaceholderRenderer.Render(item.Body, new Dictionary<string,string> {
                            ["昵称"] = t.Nickname, ["达人昵称"] = t.Nickname });
                    }
                    catch (WxShopBd.Core.Text.PlaceholderException ex)
                    {
                        return (false, $"第{step.StepNo}步：{ex.Message}");
                    }
                    // The rendered text's hash goes into the ledger call. It is part of the key
                    // when SendStepStore.Key builds it, so edited text gives a different key in
                    // that form.
                    var textResult = await SendRecordedStepAsync(
                        t.TalentAppid, roomId, flow.Id, step.Id, "Text",
                        SendStepStore.PayloadHash(text), dryRun, ct,
                        begin => chat.TypeAndSendAsync(text, dryRun, roomId, ct, begin));
                    if (!textResult.ok)
                        return (false, StepError(step.StepNo, textResult.err));
                    done++;
                    break;
                case StepKind.Wait:
                    // RefText is read as seconds and clamped to 1–120, so 300 gives 120 s and 0
                    // gives 1 s. Text that is not a number gives 3 s. Wait steps are never
                    // recorded in the ledger.
                    await Task.Delay((int.TryParse(step.RefText, out var sec) ? Math.Clamp(sec, 1, 120) : 3) * 1000, ct);
                    done++;
                    break;
                case StepKind.File:
                    var mat = _materials.List().FirstOrDefault(m => m.Id == step.RefId);
                    if (mat is null) return (false, $"第{step.StepNo}步引用的文件素材已被删除，中止");
                    // Checked before hashing, so a missing file fails the talent with its path
                    // instead of throwing.
                    if (!File.Exists(mat.FilePath)) return (false, $"第{step.StepNo}步的文件不在了：{mat.FilePath}");
                    using (var stream = new FileStream(
                        mat.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // SHA-256 of the file content, combined with the file name, forms the
                        // payload hash. Renaming or editing the file therefore changes it. The
                        // stream is used only for hashing, and the send itself is given the path.
                        var contentHash = Convert.ToHexStringLower(await System.Security.Cryptography
                            .SHA256.HashDataAsync(stream, ct));
                        var payloadHash = SendStepStore.PayloadHash(
                            $"{Path.GetFileName(mat.FilePath)}:{contentHash}");
                        var (ok, err) = await SendRecordedStepAsync(
                            t.TalentAppid, roomId, flow.Id, step.Id, "File",
                            payloadHash, dryRun, ct,
                            begin => chat.SendFileAsync(mat.FilePath, dryRun, roomId, ct, begin));
                        if (!ok) return (false, StepError(step.StepNo, err));
                        done++;
                    }
                    break;
                case StepKind.Card:
                    // Card steps are not supported. Any flow that contains one fails every talent
                    // when that step is reached.
                    return (false, $"第{step.StepNo}步是发名片——尚未接入，请先去掉该步");
            }
            // Random.Next excludes its upper bound, so the gap between steps is 700–1499 ms.
            await Task.Delay(Random.Shared.Next(700, 1500), ct);     // 步间节奏
        }
        return (true, $"完成 {done} 步");
    }

    /// <summary>
    /// For a terminal error, the step number is inserted after the first colon so the prefix stays
    /// in front for classification. For example, CONNECTION_LOST:x at step 2 becomes
    /// CONNECTION_LOST:第 2 步：x. Any other error gets the plain step-failure wording.
    /// </summary>
    private static string StepError(int step, string? error)
    {
        var fault = WxShopBd.Core.Recovery.ClientRecovery.Classify(error);
        if (WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(fault))
        {
            // 保留底层安全类型，避免统计与恢复逻辑把发送失败误判为普通业务失败。
            var separator = error!.IndexOf(':');
            if (separator >= 0)
                return error[..(separator + 1)] + $"第 {step} 步：" + error[(separator + 1)..];
        }
        return $"第 {step} 步发送失败：{error}";
    }

    /// <summary>
    /// Runs one send step under the ledger. It looks up the step's key, treats a confirmed record
    /// as already sent, blocks on a pending record, begins the record inside the begin callback
    /// right before the client action, and confirms it after success. A step that has begun but is
    /// not confirmed is reported as UNKNOWN or LOCAL_STORAGE_ERROR.
    /// </summary>
    private async Task<(bool ok, string? err)> SendRecordedStepAsync(
        string appid, string room, long flow, long step, string kind,
        string payloadHash, bool dryRun, CancellationToken ct,
        Func<Func<bool>, Task<(bool Ok, string? Err)>> send)
    {
        ct.ThrowIfCancellationRequested();
        // Dry runs skip the ledger and every boundary check, and the send is given no begin
        // callback.
        if (dryRun) return await send(null!);

        var ledger = _sendSteps ?? throw new InvalidOperationException("发送步骤记账未初始化");
        if (SendShopError() is { } shopError) return (false, shopError);
        // A plan-supplied step identity switches to the daily message key. Otherwise the key is
        // built from the step's content and the bound shop.
        var key = SendStepIdentity is null
            ? SendStepStore.Key(appid, flow, step, kind, payloadHash, SendShopId)
            : DailyTaskExecution.MessageKey(SendStepIdentity, appid, flow, step, kind);
        // When a shop is bound, the shop-less form of the key is also passed, so a record stored
        // under that form still blocks or confirms the step.
        var compatibilityKey = SendShopId is null ? null :
            SendStepStore.Key(appid, flow, step, kind, payloadHash, null);
        var decision = ledger.Inspect(key, appid, compatibilityKey);
        // When the identity key finds nothing, the content-and-shop key is checked too, so a step
        // recorded under either form is not sent twice.
        if (decision == SendStepDecision.Proceed &&
            SendStepIdentity is not null && SendShopId is not null)
        {
            decision = ledger.Inspect(
                SendStepStore.Key(appid, flow, step, kind, payloadHash, SendShopId),
                appid, compatibilityKey);
        }
        // A step the ledger already confirmed counts as done without sending again, which lets a
        // rerun skip delivered steps.
        if (decision == SendStepDecision.Confirmed) return (true, null);
        if (decision == SendStepDecision.Pending)
            return (false, "UNKNOWN:存在尚未核验的发送步骤，已阻止重复发送。");

        // Boundaries are checked here and again inside the callback, because time passes between
        // preparing the send and its first side effect.
        CheckActionBoundary?.Invoke();
        CheckMessageBoundary?.Invoke(step, kind, payloadHash);
        bool started = false;
        try
        {
            // The callback runs just before the client side effect. Its order is cancellation,
            // authorization, shop identity, boundaries, reservation and ledger begin. Returning
            // false tells the send not to proceed.
            var result = await send(() =>
            {
                ct.ThrowIfCancellationRequested();
                RequireAuthorization();
                if (SendShopError() is { } changedShopError)
                    throw new InvalidOperationException(changedShopError);
                CheckActionBoundary?.Invoke();
                CheckMessageBoundary?.Invoke(step, kind, payloadHash);
                ReserveMessage?.Invoke(key, appid);
                started = ledger.TryBegin(key, appid, room, flow, step, payloadHash,
                    StatisticsRunId, SendShopId);
                if (!started) ReleaseUnstartedMessage?.Invoke(key);
                return started;
            });
            // Without a begun record, a reported success cannot be trusted and becomes UNKNOWN. A
            // failure is passed through unchanged.
            if (!started)
                return result.Ok ? (false, "UNKNOWN:未取得发送步骤记录，已停止") : result;
            if (result.Ok)
            {
                // If the confirm write fails, the record stays pending, so the talent is treated
                // as pending review on later runs.
                try { ledger.Confirm(key); }
                catch
                {
                    return (false, "LOCAL_STORAGE_ERROR:发送已返回成功但本地确认记录保存失败，" +
                                   "保留待核验记录并停止新操作");
                }
                NotifyStatistics(MessageConfirmed, observer => observer());
                return result;
            }
            // Terminal errors pass through with their prefix. Any other failure after the step
            // began is UNKNOWN and leaves the pending record in place.
            if (WxShopBd.Core.Recovery.ClientRecovery.IsTerminalFault(
                    WxShopBd.Core.Recovery.ClientRecovery.Classify(result.Err)))
                return result;
            return (false, "UNKNOWN:发送步骤已开始但没有确认成功，已保留待核验记录。" + result.Err);
        }
        catch (Microsoft.Data.Sqlite.SqliteException) when (started)
        {
            return (false, "LOCAL_STORAGE_ERROR:发送开始后本地记录不可用，保留待核验记录并停止新操作");
        }
        catch (Exception exception) when (started)
        {
            return (false, "UNKNOWN:发送步骤开始后中断，已保留待核验记录。" + exception.Message);
        }
    }

    // 每位之间停顿 1.5–3.2 秒；被取消时直接返回。
    private static async Task PaceAsync(CancellationToken ct)
    { try { await Task.Delay(Random.Shared.Next(1500, 3200), ct); } catch (OperationCanceledException) { } }

    /// <summary>
    /// Cuts text longer than 40 characters to the first 40 and adds an ellipsis, so a 55-character
    /// message shows 40 characters plus …; shorter text is returned as is.
    /// </summary>
    private static string Short(string s) => s.Length > 40 ? s[..40] + "…" : s;
}
