/*
 * Runs the creator-square actions of this panel and the self-tests built on them. RunAsync works
 * out a resume offset, locks the controls and dispatches to reading, detail collection, contact
 * collection or sending. Each action readies the client's square page with PrepareSquareAsync,
 * reads a list with ReadSquareAsync and filters it locally into the grid with ShowCandidates. It
 * then works through the admitted creators either with a BdRunner or, for contacts, with the
 * per-creator steps in ContactStepsAsync. Progress goes into _consumed, so RunAsync's finally
 * block can record where an interrupted run should pick up. Contact collection and sending can
 * move through a ShopRotationQueue when a shop's allowance runs out.
 */
using System.Text.Json;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Web;

namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    /// <summary>本轮因客户端或本机状态停下，消息给用户看。</summary>
    private sealed class RunStopException(string message) : Exception(message);

    /// <summary>读到的列表里被条件收下的一位：表格行号、在列表中的位置、达人。</summary>
    private sealed record Candidate(int Row, int ReadIndex, Talent Talent);

    /// <summary>
    /// Replaced only by a successful RefreshLoggedInShopsAsync, and empty until then; each run
    /// builds its ShopRotationQueue from this list.
    /// </summary>
    private IReadOnlyList<LoggedInShop> _loggedInShops = [];
    // How far into the read list the current run got; a resumed run starts after it.
    private int _consumed;

    private void TryHold(Action action)
    {
        // Runs start from button clicks; whatever they throw before their first await ends up here.
        try { action(); }
        catch (Exception ex) { ShowStatus("已停止：" + ex.Message); }
    }

    public void Stop()
    {
        // While the daily tasks own the panel, 急停 stops them; MainForm then calls RequestStop.
        if (_dailyOwned) { ShowStatus("正在停止每日任务…"); DailyStopRequested?.Invoke(); return; }
        // With no token source there is no manual run to cancel, so only a message is shown.
        if (_cts is null) { ShowStatus("当前没有执行中的任务。"); return; }
        RequestStop();
    }

    public void RequestStop()
    {
        // After a run finishes its token source is disposed and nulled, and repeated clicks during
        // stopping find it already cancelled, so Cancel is reached at most once per run.
        if (_cts is null || _cts.IsCancellationRequested) return;
        // Cancellation is cooperative: the runners check the token between creators, so the one in
        // progress finishes first.
        _cts.Cancel();
        ShowStatus("正在停止；当前这一位结束后停下，已保存的数据保留。");
    }

    public void BeginDailyOwnership()
    {
        // RunAsync also refuses to start while this flag is set, so the controls being disabled is
        // not the only guard.
        _dailyOwned = true;
        ApplyHold();
        ShowStatus("每日任务正在使用达人广场；手动动作已暂停，急停可结束每日任务。");
    }

    public void EndDailyOwnership()
    {
        _dailyOwned = false;
        ApplyHold();
        ShowStatus("每日任务已结束，可继续手动操作。");
    }

    private void SetBusy(bool busy)
    {
        // The controls follow both this flag and the daily-ownership flag through ApplyHold.
        _busy = busy;
        ApplyHold();
    }

    private void ApplyHold()
    {
        // Controls are enabled only when neither a manual run nor the daily tasks hold the panel.
        var free = !_busy && !_dailyOwned;
        foreach (var control in _holdableActions) control.Enabled = free;
        foreach (var control in _editableControls) control.Enabled = free;
    }

    private void ShowStatus(string text)
    {
        // While a self-test runs, status lines go into its log, indented, and the label is left
        // alone.
        if (_silent) { _selfLog.Add("   " + text); return; }
        OnUi(() => _status.Text = text);
    }

    private void OnUi(Action action)
    {
        if (IsDisposed) return;
        // Continuations after awaits can run off the UI thread, so the update is posted with
        // BeginInvoke, which does not wait for it to run.
        if (InvokeRequired) BeginInvoke(action); else action();
    }

    public async Task RunAsync(string mode, int? startOffset = null)
    {
        if (_dailyOwned || _dailySliceRunning) { ShowStatus("每日任务正在使用达人广场，手动动作暂不可用。"); return; }
        if (_busy) { ShowStatus("已有任务在执行，请等它结束或先急停。"); return; }
        var options = CurrentOptions();
        // The key joins the action name and the serialized conditions, so changing any condition
        // or choosing another action prevents a resume.
        var filterKey = mode + "|" + JsonSerializer.Serialize(options);
        // Without an explicit start, an interrupted run of the same action and conditions resumes
        // after the creators it already went through.
        var offset = startOffset ?? (_lastRunInterrupted && _lastFilterJson == filterKey ? _lastStartOffset : 0);
        // Counts creators gone through relative to this run's offset, not from the top of the
        // list.
        _consumed = 0;
        // Starts as true so that every exception path records the run as interrupted; only a
        // normal return replaces it, with whether the token was cancelled.
        var interrupted = true;
        _activeFilterOptions = options;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetBusy(true);
        // The grid is emptied before anything can fail, so rows from an earlier run never mix with
        // this one.
        _rows.Clear();
        _bs.ResetBindings(false);
        try
        {
            RequireAuthorization();
            // Only contact collection and sending may rotate shops; the pattern covers both mode
            // names, and the checkbox must also be ticked.
            _activeShopQueue = new ShopRotationQueue(_loggedInShops, SelectedStartShopId,
                _autoSwitchShops.Checked && mode is "collectcontacts" or "send_only");
            ShowStatus($"正在准备达人广场（{StartShopDescription}）…");
            // An unknown mode becomes a faulted task, so it ends in the general catch below
            // instead of escaping.
            await (mode switch
            {
                "read" => ReadOnlyAsync(options, offset, ct),
                "collect" => CollectDetailsAsync(options, offset, ct),
                "collectcontacts" => CollectContactsAsync(options, offset, ct),
                "send_only" => SendAsync(options, offset, ct),
                _ => Task.FromException(new ArgumentOutOfRangeException(nameof(mode), mode, "未知动作"))
            });
            interrupted = ct.IsCancellationRequested;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { ShowStatus("已急停；已保存的数据保留。"); }
        catch (Exception ex) when (ex is ActivationRequiredException or RunStopException)
        {
            ShowStatus("已停止：" + ex.Message);
            _log.Add("达人广场", null, false, "已停止：" + ex.Message);
        }
        catch (Exception ex)
        {
            ShowStatus("执行异常，已停止：" + ex.Message);
            _log.Add("达人广场", null, false, "执行异常：" + ex.Message);
        }
        finally
        {
            // Example: a run started at offset 40 that went through 25 creators stores 65, and a
            // later interrupted run with the same key resumes there.
            _lastFilterJson = filterKey;
            _lastRunInterrupted = interrupted;
            _lastStartOffset = offset + _consumed;
            _activeShopQueue = null;
            // Nulling the source is what lets Stop report that nothing is running and makes
            // RequestStop return early.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>连上客户端并准备好广场：有店铺 id 时进入该店，否则让当前店铺的广场就绪。</summary>
    private async Task<CdpClient> PrepareSquareAsync(string? shopId, CancellationToken ct)
    {
        // Authorization is checked again after the reconnect because the awaited reconnect may
        // take a while.
        RequireAuthorization();
        if (_getCdp() is not { IsConnected: true } && _reconnect is not null) await _reconnect();
        ct.ThrowIfCancellationRequested();
        RequireAuthorization();
        // A shop id is honoured only when a shop selector exists; if neither delegate is present,
        // ready stays null and no readiness check is made.
        var ready = shopId is not null && _selectShop is not null ? await _selectShop(shopId, ct)
            : _ensureSquareReady is not null ? await _ensureSquareReady(ct) : null;
        // A square page that is there but not ready (in the shop asked for) gets the client's
        // recovery before the run stops.
        if (ready is { Recovered: false } && _pinSquare is not null && _recoverSquare is not null
            && (shopId is null || _getCdp() is { } bound && ShopTargetScope.Get(bound)?.Shop.Id == shopId)
            && (await _pinSquare(ct)).ok)
            ready = await _recoverSquare(ct);
        // Still not recovered after the optional recovery, so the run stops with the client's own
        // detail text.
        if (ready is { Recovered: false }) throw new RunStopException(ready.Detail);
        // A final connection check, since selecting, pinning or recovering may have replaced or
        // lost the client connection.
        return _getCdp() is { IsConnected: true } cdp ? cdp
            : throw new RunStopException("CONNECTION_LOST:未连接小店客户端，请到「客户端」页连接");
    }

    /// <summary>抓当前筛选并按页读取；请求头留给详情采集。</summary>
    private async Task<List<Talent>> ReadSquareAsync(CdpClient cdp, int want, CancellationToken ct)
    {
        RequireAuthorization();
        // The reader checks authorization itself during its requests, and its progress text goes
        // to the status line.
        var reader = new SquareReader(cdp) { CheckAuthorization = RequireAuthorization };
        reader.Progress += ShowStatus;
        // The list request can only be made after the square's current filter has been captured
        // from the client.
        var (_, rawOrError) = await reader.CaptureFilterAsync();
        if (!reader.HasFilter) throw new RunStopException("未取得达人广场筛选条件：" + rawOrError);
        ct.ThrowIfCancellationRequested();
        RequireAuthorization();
        var (talents, total, error) = await reader.FetchTalentsAsync(want);
        // Copied into a separate dictionary because CollectDetailsAsync passes them to the runner
        // after this reader is gone.
        _lastHeaders = reader.Headers.ToDictionary(p => p.Key, p => p.Value);
        // A partial list that came with an error is still used; the error is only appended to the
        // status text.
        if (talents.Count == 0 && error is not null) throw new RunStopException(error);
        ShowStatus($"已读取 {talents.Count} 位（平台共 {total} 位）{(error is null ? "" : "；" + error)}");
        return talents;
    }

    /// <summary>条件在本机筛选，读的人数要比想处理的多一些。</summary>
    private static int FetchCount(int offset, int limit) => offset + Math.Min(2000, limit >= 700 ? 2000 : limit * 3);

    /// <summary>把读到的达人列进表格并标出跳过原因，返回要处理的（最多 limit 位）。</summary>
    private List<Candidate> ShowCandidates(IReadOnlyList<Talent> read, int offset, SquareFilterOptions options,
        int limit, SentHistoryStore? sent = null, string? shopId = null, Func<Talent, string?>? extraSkip = null)
    {
        // The blacklist is loaded fresh on every call, so edits take effect on the next read.
        var blacklist = new BlacklistStore(_db).LoadMatcher();
        var admitted = new List<Candidate>();
        _rows.Clear();
        // Only creators from the offset onward become rows, and reading stops as soon as limit
        // creators have been admitted.
        for (var i = offset; i < read.Count && admitted.Count < limit; i++)
        {
            var talent = read[i];
            // The displayed number is one-based, while the Candidate below keeps the zero-based
            // grid index used by UpdateRow.
            var row = new Row(_rows.Count + 1, talent, options.SalesMetric);
            // The first reason found wins: the filter conditions, then blacklist, known-creator
            // and sent-history checks, then the caller's extra check.
            var reason = SquareConditions.Reject(talent, options)
                ?? SquareConditions.SkipReason(talent, blacklist, _talents, sent, options.SentSkipScope, shopId)
                ?? extraSkip?.Invoke(talent);
            if (reason is null) admitted.Add(new Candidate(_rows.Count, i, talent));
            row.Result = reason is null ? "待处理" : "跳过：" + reason;
            _rows.Add(row);
        }
        _bs.ResetBindings(false);
        return admitted;
    }

    private void UpdateRow(int index, string result, string? contact = null)
    {
        OnUi(() =>
        {
            // The bounds check runs inside the UI callback, because the grid may have been cleared
            // before the callback is executed.
            if (index < 0 || index >= _rows.Count) return;
            _rows[index].Result = result;
            if (!string.IsNullOrEmpty(contact)) _rows[index].Contact = contact!;
            _bs.ResetItem(index);
        });
    }

    private static int Consumed(List<Candidate> candidates, IEnumerable<string> processed, int offset)
    {
        // Returns the read position just past the furthest processed candidate, relative to
        // offset. Example: offset 10 with processed candidates at read indexes 12 and 15 gives 16
        // - 10 = 6; with none processed the default offset gives 0.
        var done = new HashSet<string>(processed, StringComparer.Ordinal);
        var last = candidates.Where(c => done.Contains(c.Talent.TalentAppid)).Select(c => c.ReadIndex + 1).DefaultIfEmpty(offset).Max();
        return last - offset;
    }

    private async Task ReadOnlyAsync(SquareFilterOptions options, int offset, CancellationToken ct)
    {
        var cdp = await PrepareSquareAsync(SelectedStartShopId, ct);
        var read = await ReadSquareAsync(cdp, FetchCount(offset, options.Want), ct);
        var candidates = ShowCandidates(read, offset, options, options.Want);
        // Every admitted creator is stored; none are opened in the client.
        var (inserted, updated) = _talents.Upsert(candidates.Select(c => c.Talent));
        foreach (var c in candidates) UpdateRow(c.Row, "✓ 已登记");
        var text = $"读取 {read.Count} 位，符合条件 {candidates.Count} 位，已登记（新增 {inserted}，更新 {updated}）。";
        ShowStatus(text);
        _log.Add("达人广场", null, true, text);
        // The resume point moves past the last admitted creator, so creators that were skipped
        // before it are not read again.
        _consumed = candidates.Count == 0 ? 0 : candidates[candidates.Count - 1].ReadIndex + 1 - offset;
    }

    /// <summary>
    /// Null when no switch target is configured, and the runner then gets no switch function.
    /// </summary>
    private Func<string, string?, CancellationToken, Task<(bool ok, string error)>>? RunnerSwitch =>
        _switchTarget is null ? null : (keyword, exclude, ct) => _switchTarget(keyword, exclude!, ct);

    private BdRunner NewRunner(List<Candidate> candidates, SendStepStore? sendSteps = null, string? runId = null,
        string? shopId = null, ContactFrequencyCooldown? cooldown = null)
    {
        var runner = new BdRunner(() => _getCdp(), _talents, _log, new ScriptStore(_db), new MaterialStore(_db),
            _reconnect, RunnerSwitch, sendSteps)
        {
            CheckAuthorization = RequireAuthorization, StatisticsRunId = runId, SendShopId = shopId,
            ContactCooldown = cooldown ?? new ContactFrequencyCooldown(0)
        };
        runner.Progress += ShowStatus;
        // The runner reports by its own list position, which matches candidates because its list
        // is built from them in the same order; the position is mapped to the grid row here.
        runner.RowUpdate += (i, result, contact) => UpdateRow(candidates[i].Row, result, contact);
        return runner;
    }

    private async Task CollectDetailsAsync(SquareFilterOptions options, int offset, CancellationToken ct)
    {
        var cdp = await PrepareSquareAsync(SelectedStartShopId, ct);
        var read = await ReadSquareAsync(cdp, FetchCount(offset, options.Want), ct);
        var candidates = ShowCandidates(read, offset, options, options.Want);
        var runner = NewRunner(candidates);
        // These are the headers captured by the ReadSquareAsync call just above.
        runner.DetailHeaders = _lastHeaders;
        var result = await runner.RunAsync(candidates.Select(c => c.Talent).ToList(), false, null, false, ct, autoPaginate: true);
        // The resume point is stored before a possible abort below, so an aborted run still
        // resumes after what it finished.
        _consumed = Consumed(candidates, result.ProcessedAppids, offset);
        ShowStatus(Flat(result.Summary));
        if (result.AbortReason is not null) throw new RunStopException(result.AbortReason);
    }

    /// <summary>
    /// A blank line between paragraphs becomes two spaces and any other line break one space, so
    /// the summary fits the status line.
    /// </summary>
    private static string Flat(string text) => text.Replace("\r\n\r\n", "  ").Replace("\r\n", " ");

    /// <summary>
    /// Builds the condition text stored with a send-statistics run, joining the parts with dots;
    /// optional parts appear only when their condition is active.
    /// </summary>
    private string FilterSummary(SquareFilterOptions options)
    {
        var parts = new List<string> { _creatorTypeBox.Text, _salesMetricBox.Text + " " + options.MinimumWan + "–"
            + (options.UnlimitedMaximum ? "不限" : options.MaximumWan.ToString()) + "万元" };
        if (options.PlatformContact != SquareContactFilter.All) parts.Add("平台联系方式" + _platformContactBox.Text);
        if (options.Categories.Count > 0) parts.Add("类目 " + string.Join("、", options.Categories));
        if (options.SkipSent) parts.Add("跳过已发送（" + _sentSkipScopeBox.Text + "）");
        return string.Join(" · ", parts);
    }

    private void ShowStatistics()
    {
        OnUi(() => _statisticsPanel.ShowRun(_statisticsRunId));
    }

    private async Task SendAsync(SquareFilterOptions options, int offset, CancellationToken ct)
    {
        SendFlow? flow = null;
        // A flow chosen in the options that has since been deleted stops the run instead of
        // sending without it.
        if (options.FlowId is { } flowId)
            flow = new SendFlowStore(_db).List().FirstOrDefault(f => f.Id == flowId)
                ?? throw new RunStopException("所选发送序列已不存在，请重新选择");
        // 发至额度用完 applies only to a flow that actually sends something.
        var untilQuota = _sendUntilQuota.Checked && flow?.Steps.Any(s => s.Kind is SendStepKind.Text or SendStepKind.File) == true;
        // int.MaxValue marks "no count limit" and is never decremented below.
        var remaining = untilQuota ? int.MaxValue : options.Want;
        // Set by RunAsync before dispatching, so it is non-null here.
        var queue = _activeShopQueue!;
        // One cooldown is shared by every shop in the run, so a rate limit hit in one shop carries
        // into the next.
        var cooldown = new ContactFrequencyCooldown(0);
        // The statistics run starts once the first list is read, so a square that is not ready leaves no empty run.
        SquareSendStatistics? statistics = null;
        // Any exit that does not set another state is recorded as interrupted.
        var state = SendRunState.Interrupted;
        var detail = "";
        int done = 0, contacts = 0, sessions = 0, sent = 0, failed = 0;
        try
        {
            // A null shop id means the client's current shop is used.
            var shopId = queue.Current?.Id;
            var startPosition = 0;
            while (true)
            {
                var cdp = await PrepareSquareAsync(shopId, ct);
                var boundShop = ShopTargetScope.Get(cdp)?.Shop.Id;
                // Skipping by current shop needs a bound shop id; without one the sent history
                // cannot be matched to a shop.
                if (options.SkipSent && options.SentSkipScope == SentSkipScope.CurrentShop && boundShop is null)
                    throw new RunStopException("NEEDS_SHOP_OPEN:未确认当前店铺身份，无法按“仅当前店铺”跳过已发送");
                // In send-until-quota mode a fixed 2000 creators beyond the offset are read, since
                // there is no count to derive a size from.
                var read = await ReadSquareAsync(cdp, untilQuota ? offset + 2000 : FetchCount(offset, remaining), ct);
                var candidates = ShowCandidates(read, offset, options, remaining, options.SkipSent ? _sentHistory : null, boundShop);
                // Created on the first pass only; later shops append to the same statistics run.
                if (statistics is null)
                {
                    statistics = new SquareSendStatistics(_sendStatistics,
                        _sendStatistics.CreateRun(flow?.Name ?? "仅建会话", FilterSummary(options), untilQuota ? 0 : options.Want));
                    _statisticsRunId = statistics.RunId;
                    statistics.Changed += ShowStatistics;
                    ShowStatistics();
                }
                // Positions continue across shops: after a first shop with 30 candidates, the
                // second starts at 30.
                statistics.StartPosition = startPosition;
                statistics.Total = candidates.Count;
                statistics.ShopId = boundShop;
                var runner = NewRunner(candidates, new SendStepStore(_db), statistics.RunId, boundShop, cooldown);
                statistics.Attach(runner);
                var result = await runner.RunAsync(candidates.Select(c => c.Talent).ToList(), true, flow, false, ct, autoPaginate: true);
                ShowStatus(Flat(result.Summary));
                (done, contacts, sessions, sent, failed) = (done + result.Done, contacts + result.ContactGot,
                    sessions + result.SessionMade, sent + result.Sent, failed + result.Failed);
                _consumed = Consumed(candidates, result.ProcessedAppids, offset);
                // Only sends with a count limit are decremented, by the creators the runner
                // finished.
                if (remaining != int.MaxValue) remaining -= result.Done;
                startPosition += candidates.Count;
                detail = result.AbortReason ?? result.Summary;
                if (ct.IsCancellationRequested) { state = SendRunState.Stopped; detail = "用户已停止本次执行"; break; }
                // Only an explicit quota moves the send to the next shop.
                if (result.Fault == ClientFault.QuotaExhausted)
                {
                    // A new shop's list is read from its start, so the offset resets to zero.
                    if (remaining > 0 && queue.MoveNext())
                    {
                        _log.Add("达人广场", null, true, $"额度已用完，换到下一家店铺：{queue.Current?.Name}");
                        shopId = queue.Current?.Id;
                        offset = 0;
                        continue;
                    }
                    // Running out of quota with no further shop counts as a completed send.
                    state = SendRunState.Completed;
                    break;
                }
                if (result.AbortReason is not null) throw new RunStopException(result.AbortReason);
                state = SendRunState.Completed;
                break;
            }
            ShowStatus($"本轮合计：处理 {done} 位｜联系方式 {contacts}｜建会话 {sessions}｜发送 {sent}｜失败 {failed}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { state = SendRunState.Stopped; detail = "用户已停止本次执行"; throw; }
        catch (Exception ex) { detail = ex.Message; throw; }
        finally
        {
            // A failure while finishing the statistics is logged and swallowed so it cannot hide
            // the exception already on its way out.
            try { statistics?.Finish(state, detail); }
            catch (Exception ex) { _log.Add("发送统计", null, false, "本轮统计收尾失败：" + ex.Message); }
        }
    }

    /// <summary>一位达人的联系方式采集结果：是否计入本店人数，以及需要换店或停下时的文本。</summary>
    private sealed record ContactOutcome(bool Counted, bool Collected, string? Quota = null, string? Stop = null);

    /// <summary>
    /// Collects contacts creator by creator, counting views against both the overall target and a
    /// per-shop limit, and moves to the next shop when a shop's limit or quota is reached.
    /// </summary>
    private async Task CollectContactsAsync(SquareFilterOptions options, int offset, CancellationToken ct)
    {
        var queue = _activeShopQueue!;
        var perShop = (int)_contactShopLimit.Value;
        var cooldown = new ContactFrequencyCooldown(0);
        // counted includes views the platform charged even when no contact came back; collected
        // counts only saved contacts.
        int counted = 0, collected = 0;
        var shopId = queue.Current?.Id;
        while (true)
        {
            var cdp = await PrepareSquareAsync(shopId, ct);
            // Contacts are recorded under the bound shop; the queue's shop stands in when the
            // client has not bound one.
            var shop = ShopTargetScope.Get(cdp)?.Shop ?? queue.Current
                ?? throw new RunStopException("NEEDS_SHOP_OPEN:未确认当前店铺身份，请先读取已登录店铺并选择起始店铺");
            // The read size shrinks with the target still open on later shops.
            var read = await ReadSquareAsync(cdp, FetchCount(offset, options.Want - counted), ct);
            var known = await ServerKnownContactsAsync(options, read, ct);
            // No limit is passed here because the loop below enforces both the overall and
            // per-shop counts.
            var candidates = ShowCandidates(read, offset, options, int.MaxValue, extraSkip: t =>
                HasLocalContact(t) ? "本地已有联系方式" : known.Contains(t.TalentAppid) ? "服务器已有联系方式" : null);
            int inShop = 0;
            string? quota = null;
            foreach (var candidate in candidates)
            {
                if (counted >= options.Want || inShop >= perShop) break;
                ct.ThrowIfCancellationRequested();
                ShowStatus($"[{shop.Name}] {candidate.Talent.Nickname}：采集联系方式（本店 {inShop}/{perShop}，共 {counted}/{options.Want}）…");
                var outcome = await CollectContactAsync(candidate, shop, cooldown, ct);
                // Updated before the outcome is inspected, so a creator that stops the run is
                // still treated as gone through.
                _consumed = candidate.ReadIndex + 1 - offset;
                if (outcome.Counted) { inShop++; counted++; }
                if (outcome.Collected) collected++;
                if (outcome.Stop is not null) throw new RunStopException(outcome.Stop);
                // Quota ends this shop's loop; the check below decides whether another shop takes
                // over.
                if (outcome.Quota is not null) { quota = outcome.Quota; break; }
            }
            var text = $"[{shop.Name}] 本店采集/查看 {inShop} 位；本轮共采到联系方式 {collected} 位，查看 {counted} 位。";
            _log.Add("采联系方式", shop.Name, true, text + (quota is null ? "" : " " + quota));
            ShowStatus(text + (quota is null ? "" : " " + quota));
            // Moves on only when the target is still open and this shop hit its limit or quota;
            // running out of candidates simply ends the run.
            if (counted < options.Want && (inShop >= perShop || quota is not null) && queue.MoveNext())
            {
                shopId = queue.Current?.Id;
                offset = 0;
                continue;
            }
            return;
        }
    }

    /// <summary>
    /// True when a stored record has any one of WeChat id, phone or contact note filled in.
    /// </summary>
    private bool HasLocalContact(Talent talent) => _talents.GetByAppid(talent.TalentAppid) is { } t &&
        !(string.IsNullOrEmpty(t.WechatId) && string.IsNullOrEmpty(t.Phone) && string.IsNullOrEmpty(t.ContactNote));

    /// <summary>服务器去重：账号服务器已有联系方式的达人。</summary>
    private async Task<HashSet<string>> ServerKnownContactsAsync(SquareFilterOptions options, List<Talent> read, CancellationToken ct)
    {
        var known = new HashSet<string>(StringComparer.Ordinal);
        // In any other dedup mode the empty set means no creator is skipped for server-side
        // contacts.
        if (options.ContactDedup != ContactDedupMode.Server) return known;
        if (_cloud is null) throw new RunStopException("缺少账号服务，无法服务器去重");
        // Blank and duplicate appids are dropped before lookup.
        var appids = read.Select(t => t.TalentAppid).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        // Looked up in batches of 100: 250 appids make batches of 100, 100 and 50.
        for (var i = 0; i < appids.Count; i += 100)
        {
            RequireAuthorization();
            var result = await _cloud.LookupContactsAsync(appids.Skip(i).Take(100).ToList(), ct);
            // One failed batch stops the run, so no creator is processed against an incomplete
            // dedup set.
            if (result.Error is not null || result.Items is null) throw new RunStopException("服务器去重失败：" + (result.Error ?? "无应答"));
            // Only creators reported as present are skipped; other statuses are treated as unknown
            // to the server.
            foreach (var item in result.Items.Where(p => p.Status == ContactPresenceStatus.Present)) known.Add(item.Appid);
        }
        return known;
    }

    /// <summary>打开详情 → 建会话 → 进入该会话 → 读联系方式并记到店铺；不发送任何消息。</summary>
    private async Task<ContactOutcome> CollectContactAsync(Candidate candidate, LoggedInShop shop,
        ContactFrequencyCooldown cooldown, CancellationToken ct)
    {
        RequireAuthorization();
        // Uses the live connection, otherwise tries one reconnect; a failed reconnect gives null.
        var cdp = _getCdp() is { IsConnected: true } current ? current
            : _reconnect is not null && await _reconnect() && _getCdp() is { IsConnected: true } again ? again
            : null;
        if (cdp is null) return new(false, false, Stop: "CONNECTION_LOST:与小店客户端的连接断开，已停止");
        var outcome = await ContactStepsAsync(new ClientOps(cdp, RunnerSwitch, () => _getCdp()), candidate, shop, cooldown, ct);
        // The list is put back after every creator except when the run has to stop where it is.
        if (outcome.Stop is null && !ct.IsCancellationRequested) await BackToListAsync(ct);
        return outcome;
    }

    private async Task<ContactOutcome> ContactStepsAsync(ClientOps ops, Candidate candidate, LoggedInShop shop,
        ContactFrequencyCooldown cooldown, CancellationToken ct)
    {
        var t = candidate.Talent;
        // The creator is stored first so a local record id exists for the room id and the contact.
        _talents.Upsert([t]);
        var talent = _talents.GetByAppid(t.TalentAppid);
        if (talent is null) return new(false, false, Stop: "LOCAL_STORAGE_ERROR:本地达人记录保存失败");
        var open = await ops.OpenTalentDetailByClickAsync(t.Nickname, t.TalentAppid, ct);
        // Up to three page turns are tried while the client says the creator is not on its current
        // page.
        for (var turn = 0; turn < 3 && open is not null && open.Contains("不在客户端当前这一页"); turn++)
        {
            RequireAuthorization();
            if (!(await ops.NextListPageAsync(ct)).ok) break;
            open = await ops.OpenTalentDetailByClickAsync(t.Nickname, t.TalentAppid, ct);
        }
        // A non-null result is an error: a missing creator is skipped without counting, anything
        // else goes through Failed.
        if (open is not null)
        {
            if (!open.Contains("不在客户端当前这一页")) return Failed(candidate, "详情页", open);
            UpdateRow(candidate.Row, "— 跳过：列表里找不到");
            return new(false, false);
        }
        string? room = null, error = null;
        // Retries only while the error is a contact-frequency limit and the cooldown allows
        // another wait; any other error leaves the loop with room still null.
        while (room is null)
        {
            RequireAuthorization();
            (room, error) = await ops.CreateSessionAndGetRoomIdAsync(true, ct, t.TalentAppid);
            // A confirmed session tells the cooldown that contact operations are working again.
            if (room is not null) { cooldown.MarkContactConfirmed(); break; }
            if (!ContactFrequencyCooldown.IsLimited(error)) break;
            if (!await cooldown.WaitBeforeRetryAsync(RequireAuthorization, _ => { }, m => UpdateRow(candidate.Row, m), ct))
                return new(false, false, Stop: "CONTACT_FREQUENCY_STOP:联系操作频繁，连续冷却后仍未恢复，已停止");
        }
        if (room is null) return Failed(candidate, "建会话", error);
        _talents.UpdateRoomId(talent.Id, room);
        if (_switchTarget is not null)
        {
            var (ok, message) = await _switchTarget(ClientOps.ConversationUrlKeyword, null!, ct);
            // Messages with no recognized fault, or an unknown canvas fault, become
            // connection-lost stops; a classified message is passed on unchanged so its own fault
            // code applies.
            if (!ok) return new(false, false, Stop: ClientRecovery.Classify(message) is ClientFault.None or ClientFault.CanvasUnknown
                ? "CONNECTION_LOST:切到会话台目标失败：" + message : message);
        }
        if (_getCdp() is not { IsConnected: true } chatCdp) return new(false, false, Stop: "CONNECTION_LOST:会话台连接断开");
        var chat = new ChatOps(chatCdp);
        chat.Progress += m => ShowStatus($"  {t.Nickname}：{m}");
        if (await chat.EnsureBusinessTabAsync(ct) is { } notReady) return Failed(candidate, "会话列表", notReady);
        var (switched, switchError) = await chat.SwitchToRoomAsync(room, t.Nickname, ct, t.TalentAppid);
        if (!switched) return Failed(candidate, "进入会话", switchError);
        RequireAuthorization();
        var viewed = false;
        // The callback records whether the view button was clicked, which decides whether a failed
        // read still counts against the shop.
        var (wx, phone, content, fail) = await chat.ReadContactAsync(ct, onViewClicked: () => viewed = true);
        // A view the platform counted uses up the shop's allowance even when nothing came back.
        if (fail is not null) return Failed(candidate, "联系方式", fail) with { Counted = viewed };
        // Each saved contact gets a fresh 32-hex-digit id and is tied to the shop it was collected
        // in.
        _talents.SaveCollectedContact(talent.Id, wx, phone, content, Guid.NewGuid().ToString("N"), shop.Id, shop.Name);
        // The grid shows the WeChat id and phone joined by a space, leaving out blank ones.
        UpdateRow(candidate.Row, "✓ 已采集联系方式", string.Join(" ", new[] { wx, phone }.Where(v => !string.IsNullOrWhiteSpace(v))));
        _log.Add("采联系方式", t.Nickname, true, $"[{shop.Name}] 已采集");
        return new(true, true);
    }

    /// <summary>按客户端文本分流：额度用完换店，其他终止性故障停下，其余只算这一位失败。</summary>
    private ContactOutcome Failed(Candidate candidate, string step, string? error)
    {
        // A failure never counts against the shop here; ContactStepsAsync overrides Counted when
        // the view was charged.
        var fault = ClientRecovery.Classify(error);
        UpdateRow(candidate.Row, $"✗ {step}：{error}");
        _log.Add("采联系方式", candidate.Talent.Nickname, false, $"{step}：{error}");
        if (fault == ClientFault.QuotaExhausted) return new(false, false, Quota: error);
        // Non-terminal faults fail only this creator, and the run goes on with the next.
        return ClientRecovery.IsTerminalFault(fault) ? new(false, false, Stop: error) : new(false, false);
    }

    /// <summary>关掉多余页签并回到广场列表；回不去时停下，下一位不能从未确认的页面开始。</summary>
    private async Task BackToListAsync(CancellationToken ct)
    {
        if (_getCdp() is not { IsConnected: true } cdp) throw new RunStopException("CONNECTION_LOST:处理后连接断开");
        var ops = new ClientOps(cdp, RunnerSwitch, () => _getCdp());
        // The text returned by the tab cleanup is checked below for a leading ★, which is treated
        // as an unconfirmed cleanup.
        var tabs = await ops.CloseExtraTabsAsync(ct, 2);
        var back = await ops.BackToSquareAsync(ct);
        // Either an unconfirmed cleanup or a failed return to the list stops the run.
        if (back is not null || tabs.StartsWith("★", StringComparison.Ordinal))
            throw new RunStopException(back ?? "LIST_CHANGED:清理页签未确认：" + tabs);
    }

    private async Task<string> DiagnoseAsync(string title, Func<CancellationToken, Task> body)
    {
        // Refuses to run alongside a manual run or the daily tasks, since it would replace their
        // token source.
        if (IsExecuting || _dailyOwned) return title + "\r\n✗ 当前有任务在执行，自检未运行";
        _selfLog.Clear();
        _selfLog.Add(title);
        // Redirects status text into the self-test log until the finally block clears it.
        _silent = true;
        // The fifteen-minute timeout and a manual 急停 cancel through the same token, since
        // RequestStop acts on _cts.
        _cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        SetBusy(true);
        try { await body(_cts.Token); }
        catch (Exception ex) when (ex is ActivationRequiredException or RunStopException) { _selfLog.Add("✗ 已停止：" + ex.Message); }
        catch (OperationCanceledException) { _selfLog.Add("✗ 已停止或超时"); }
        catch (Exception ex) { _selfLog.Add("✗ 异常：" + ex.Message); }
        finally
        {
            _silent = false;
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
        // The log is returned as one text, one entry per line.
        return string.Join("\r\n", _selfLog);
    }

    public Task<string> SelfTestAsync(int take) => DiagnoseAsync($"达人广场自检：读取 {take} 位（不发送）", async ct =>
    {
        var cdp = await PrepareSquareAsync(null, ct);
        _selfLog.Add("✅ 客户端已连接，广场已就绪");
        var read = await ReadSquareAsync(cdp, take, ct);
        _selfLog.Add($"✅ 读取 {read.Count} 位；请求头 {_lastHeaders.Count} 项");
        var options = CurrentOptions();
        var blacklist = new BlacklistStore(_db).LoadMatcher();
        foreach (var t in read.Take(take))
        {
            // Evaluated without sent history or shop, so the result shows conditions, blacklist
            // and known creators only.
            var reason = SquareConditions.Reject(t, options) ?? SquareConditions.SkipReason(t, blacklist, _talents, null, options.SentSkipScope, null);
            _selfLog.Add($"  · {t.Nickname}（{t.TalentAppid}）销售额 {SquareConditions.MetricText(t, options.SalesMetric) ?? "—"}，"
                + $"平台联系方式 {t.HasContact?.ToString() ?? "未知"} → {reason ?? "符合条件"}");
        }
    });

    public Task<string> RunPagedSelfTestAsync(int take) => DiagnoseAsync($"页同步演练：{take} 位，跨页自动翻页（不建会话、不发送）", async ct =>
    {
        var cdp = await PrepareSquareAsync(null, ct);
        var read = await ReadSquareAsync(cdp, take, ct);
        // Row and read index are both the list position, since the dry run does not build grid
        // rows of its own.
        var candidates = read.Take(take).Select((t, i) => new Candidate(i, i, t)).ToList();
        _selfLog.Add($"读取 {read.Count} 位，演练 {candidates.Count} 位");
        var runner = NewRunner(candidates);
        // This handler writes each row result to the self-test log, numbered from one.
        runner.RowUpdate += (i, result, _) => _selfLog.Add($"  [{i + 1}] {candidates[i].Talent.Nickname}：{result}");
        var result = await runner.RunAsync(candidates.Select(c => c.Talent).ToList(), false, null, true, ct, autoPaginate: true);
        _selfLog.Add("结果：" + Flat(result.Summary));
    });

    public Task<string> SeqAlignCheckAsync(int pages) => DiagnoseAsync($"列表对齐只读自检：走 {pages} 页", async ct =>
    {
        var cdp = await PrepareSquareAsync(null, ct);
        // The baseline covers all the pages to be walked, so every re-read can be compared against
        // the same list.
        var want = pages * SquareSendStatistics.PageSize;
        var baseline = (await ReadSquareAsync(cdp, want, ct)).Select(t => t.TalentAppid).ToList();
        _selfLog.Add($"基准：{baseline.Count} 位");
        var ops = new ClientOps(cdp, RunnerSwitch, () => _getCdp());
        bool aligned = true, compared = false;
        // Page 1 is the baseline itself; walking stops at the first mismatch or when paging fails.
        for (var page = 2; page <= pages && aligned; page++)
        {
            RequireAuthorization();
            var (moved, detail) = await ops.NextListPageAsync(ct);
            if (!moved) { _selfLog.Add($"第 {page} 页：没有翻过去（{detail ?? "没有下一页"}）"); break; }
            var again = (await ReadSquareAsync(_getCdp() ?? cdp, want, ct)).Select(t => t.TalentAppid).ToList();
            // Counts matching leading positions: baseline A, B, C against A, B, D gives 2, so the
            // report says the difference starts at position 3.
            var same = baseline.Zip(again, (a, b) => a == b).TakeWhile(x => x).Count();
            // Aligned when the matching prefix covers the whole of the shorter list.
            aligned = same == Math.Min(baseline.Count, again.Count);
            compared = true;
            _selfLog.Add(aligned ? $"✅ 第 {page} 页：列表顺序与基准一致" : $"✗ 第 {page} 页：自第 {same + 1} 位起与基准不一致");
        }
        RequireAuthorization();
        var back = await ops.BackToSquareAsync(ct);
        _selfLog.Add("回到列表：" + (back is null ? "✅" : "✗ " + back));
        _selfLog.Add(!aligned ? "结论：列表发生变化，执行时会停下重新对齐"
            : compared ? "结论：列表保持对齐" : "结论：没有翻到下一页，未能核对对齐");
    });

    public Task<string> TabCleanTestAsync() => DiagnoseAsync("标签页清理自检（不发送）", async ct =>
    {
        RequireAuthorization();
        // Only reconnects; the square page is not readied for this test.
        if (_getCdp() is not { IsConnected: true } && _reconnect is not null) await _reconnect();
        if (_getCdp() is not { IsConnected: true } cdp) throw new RunStopException("CONNECTION_LOST:未连接小店客户端");
        var ops = new ClientOps(cdp, RunnerSwitch, () => _getCdp());
        RequireAuthorization();
        _selfLog.Add("清理结果：" + await ops.CloseExtraTabsAsync(ct, 2));
        RequireAuthorization();
        var back = await ops.BackToSquareAsync(ct);
        _selfLog.Add("回到列表：" + (back is null ? "✅" : "✗ " + back));
    });

    private async Task RefreshLoggedInShopsAsync()
    {
        // Without a shop reader delegate the panel only shows a note and keeps its current shop
        // list.
        if (_readLoggedInShops is null) { _shopsText.Text = "未接入客户端店铺读取"; return; }
        _shopsText.Text = "正在读取已登录店铺…";
        LoggedInShopSnapshot snapshot;
        // Not tied to any run token, so a manual stop does not interrupt this read.
        try { snapshot = await _readLoggedInShops(CancellationToken.None); }
        catch (Exception ex) { _shopsText.Text = "读取已登录店铺失败：" + ex.Message; return; }
        // The panel may have been closed during the await, so no control is touched after that.
        if (IsDisposed) return;
        if (!snapshot.Success)
        {
            _shopsText.Text = snapshot.Error ?? "未读取到已登录店铺";
            ShowStatus(_shopsText.Text);
            return;
        }
        _loggedInShops = snapshot.Shops;
        var keep = SelectedStartShopId;
        // Raised while the items are rebuilt and always cleared by the finally, even if rebuilding
        // throws.
        _updatingShopChoices = true;
        try
        {
            _startShopBox.Items.Clear();
            _startShopBox.Items.Add(new ShopChoice(null, "当前店铺（自动识别）"));
            foreach (var shop in snapshot.Shops)
                _startShopBox.Items.Add(new ShopChoice(shop.Id, shop.Name + (shop.Selected ? "（当前）" : "")));
            var index = snapshot.Shops.ToList().FindIndex(s => s.Id == keep);
            // Item 0 is the automatic current-shop choice, so a shop found at list index i sits at
            // i + 1; a shop no longer logged in gives -1 + 1 = 0, the automatic choice.
            _startShopBox.SelectedIndex = index + 1;
        }
        finally { _updatingShopChoices = false; }
        _shopsText.Text = $"已登录 {snapshot.Shops.Count} 家：" + string.Join("、", snapshot.Shops.Select(s => s.Name));
        // The tooltip carries the full text, since a long list of shop names may not fit in the
        // label.
        _categoryTip.SetToolTip(_shopsText, _shopsText.Text);
    }
}
