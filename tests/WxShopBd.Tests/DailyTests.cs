/*
 * Tests the daily task machinery on a TempDb. The first tests cover DailyTaskCoordinator, which
 * takes due work from DailyTaskStore one item at a time, awaits the execute delegate and records
 * each result. They also check how Stop(true), Stop(false) and the slice time limit cancel that
 * delegate. Further tests cover how a saved execution snapshot is parsed and its flow checked, and
 * which outcomes SquarePanel.RunDailyWorkAsync returns before it needs a browser page. The last
 * test edits plans in MainForm's daily tab and checks that they survive a restart. UI tests run
 * through UiThread.Run.
 */
using Microsoft.Data.Sqlite;
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Tasks;
using Xunit;

namespace WxShopBd.Tests;

public sealed class DailyTests
{
    /// <summary>
    /// A time limit long enough never to be reached during a test, so only Stop or a short first
    /// limit can end a slice.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Saves the plans and enables the daily configuration at once, so work is due immediately.
    /// </summary>
    private static DailyTaskStore Plans(TempDb temp, params DailyShopPlan[] plans)
    {
        var store = new DailyTaskStore(temp.Db);
        store.SavePlans(plans);
        store.SetConfiguration(true, false, DateTimeOffset.UtcNow);
        return store;
    }

    /// <summary>
    /// The single progress row for one shop and kind on the current day; Single fails if the row is
    /// missing or repeated.
    /// </summary>
    private static DailyTaskProgress Row(DailyTaskStore store, string shop, DailyTaskKind kind) =>
        store.ReadProgress(DateTimeOffset.UtcNow).Single(p => p.ShopName == shop && p.Kind == kind);

    /// <summary>
    /// Polls up to 500 times, 20 ms apart (about ten seconds), then asserts the condition, so a
    /// timeout fails on the check instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task CoordinatorRunsDueWorkInStoreOrderAndRecordsResults()
    {
        using var temp = new TempDb();
        // A店 has contact target 3 and message target 2; B店 has contact target 1 and message target
        // 0.
        var store = Plans(temp, new DailyShopPlan("B店", 1, 0, 50, true, "{}"), new DailyShopPlan("A店", 3, 2, 50, true, "{}"));
        // A frequency resume time stored for yesterday does not hold back today's work.
        store.SetFrequencyResumeAt("A店", DailyTaskClock.Day(DateTimeOffset.UtcNow).AddDays(-1), DateTimeOffset.UtcNow.AddHours(1));
        var seen = new List<string>();
        var coordinator = new DailyTaskCoordinator(store, (work, _) =>
        {
            seen.Add($"{work.Plan.ShopName}/{work.Kind}");
            // The result depends on how many items were seen, so results follow call order: the
            // first gets progress at page 2, position 5, the second a quota, and the rest need
            // attention.
            return Task.FromResult(seen.Count switch
            {
                1 => new DailyWorkResult(DailyWorkOutcome.Progress, "没有新增", 2, 5),
                2 => new DailyWorkResult(DailyWorkOutcome.QuotaExhausted, "平台额度已用完"),
                _ => new DailyWorkResult(DailyWorkOutcome.NeedsAttention, "需要核实店铺")
            });
        });
        // The run is started but not awaited, and IsRunning is already true when RunAsync returns
        // its task.
        var run = coordinator.RunAsync(default);
        Assert.True(coordinator.IsRunning);
        // Waits for the last expected result before stopping. Stop(true) also turns the daily
        // configuration off, as asserted below.
        await Until(() => Row(store, "B店", DailyTaskKind.Contacts).State == DailyTaskState.NeedsAttention);
        coordinator.Stop(true);
        await run;

        // B店's message target is 0, so it is never due.
        Assert.Equal(["A店/Contacts", "A店/Messages", "B店/Contacts"], seen);
        // A slice that reports progress without raising the day's count backs off 30 s.
        var backedOff = Row(store, "A店", DailyTaskKind.Contacts);
        // The page and position returned by execute are stored on the row with the back-off.
        Assert.Equal((DailyTaskState.WaitingRetry, 1, 2, 5), (backedOff.State, backedOff.FailureCount, backedOff.Page, backedOff.Position));
        // RetryAtUtc is about 30 s after the slice; the range allows for the time the test itself
        // took.
        Assert.InRange((backedOff.RetryAtUtc!.Value - DateTimeOffset.UtcNow).TotalSeconds, 15, 31);
        Assert.Equal(DailyTaskState.QuotaExhausted, Row(store, "A店", DailyTaskKind.Messages).State);
        Assert.Equal("需要核实店铺", Row(store, "B店", DailyTaskKind.Contacts).Detail);
        Assert.False(coordinator.IsRunning);
        Assert.False(store.ReadConfiguration().Enabled);
    }

    [Fact]
    public async Task StopCancelsRunningWorkAndHungWorkIsCancelledByTheTimeLimit()
    {
        using var temp = new TempDb();
        var store = Plans(temp, new DailyShopPlan("A店", 3, 0, 50, true, "{}"));
        var started = new TaskCompletionSource<bool>();
        var stages = new List<DailyTaskLifecycleStage>();
        // Execute signals that it started, then waits until its token is cancelled, so only a stop
        // or a time limit can end it.
        var coordinator = new DailyTaskCoordinator(store, async (_, ct) =>
        {
            started.TrySetResult(true);
            await Task.Delay(Timeout.Infinite, ct);
            return new DailyWorkResult(DailyWorkOutcome.Progress, "");
        }, Long, Long, Long);
        // Lifecycle events are added under a lock because they may arrive on other threads.
        coordinator.LifecycleChanged += e => { lock (stages) stages.Add(e.Stage); };
        var run = coordinator.RunAsync(default);
        await started.Task;
        // Stopping while execute waits cancels its token, and the row keeps its progress with
        // detail "已停止，进度保留".
        coordinator.Stop(true);
        await run;
        Assert.Contains(DailyTaskLifecycleStage.StopCancelling, stages);
        Assert.Equal("已停止，进度保留", Row(store, "A店", DailyTaskKind.Contacts).Detail);
        Assert.False(store.ReadConfiguration().Enabled);
        // Stop(false) on a coordinator whose run has already ended.
        coordinator.Stop(false);

        // An execute that never returns on its own is cancelled when its slice time is up.
        store.SetConfiguration(true, false, DateTimeOffset.UtcNow);
        stages.Clear();
        var hung = new DailyTaskCoordinator(store, async (_, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return new DailyWorkResult(DailyWorkOutcome.Progress, "");
        }, TimeSpan.FromMilliseconds(200), Long, Long);
        hung.LifecycleChanged += e => { lock (stages) stages.Add(e.Stage); };
        run = hung.RunAsync(default);
        await Until(() => stages.Contains(DailyTaskLifecycleStage.ResultRecorded));
        hung.Stop(false);
        await run;
        // Exactly these three stages, in this order, with no stop stage.
        Assert.Equal([DailyTaskLifecycleStage.Started, DailyTaskLifecycleStage.TimedOutCancelling, DailyTaskLifecycleStage.ResultRecorded], stages);
        var row = Row(store, "A店", DailyTaskKind.Contacts);
        Assert.Equal((DailyTaskState.WaitingRetry, 1), (row.State, row.FailureCount));
        Assert.True(store.ReadConfiguration().Enabled);
    }

    [Fact]
    public void SnapshotParsesWhatIsSavedAndValidatesTheFlow()
    {
        using var temp = new TempDb();
        // MinimumWan, Categories and FlowId are read under their property names; a null FlowId
        // stays null.
        var snapshot = DailyExecutionSnapshot.Parse("""{"MinimumWan":5,"Categories":["美妆"],"FlowId":null}""");
        Assert.Equal((5m, "美妆", (long?)null), (snapshot.Options.MinimumWan, snapshot.Options.Categories.Single(), snapshot.FlowId));
        // Text that is not JSON and the JSON literal null both throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => DailyExecutionSnapshot.Parse("not json"));
        Assert.Throws<InvalidOperationException>(() => DailyExecutionSnapshot.Parse("null"));
        // Without the flow requirement, a missing flow passes.
        snapshot.ValidateFlow(temp.Db, false);
        Assert.Contains("必须选择发送序列", Assert.Throws<InvalidOperationException>(() => snapshot.ValidateFlow(temp.Db, true)).Message);

        // Saving a daily shop message creates a flow with a text step, which is then valid.
        var flowId = new DailyShopMessageStore(temp.Db).Save("A店", "你好 {昵称}");
        DailyExecutionSnapshot.Parse($$"""{"FlowId":{{flowId}}}""").ValidateFlow(temp.Db, true);
        Assert.Contains("不存在", Assert.Throws<InvalidOperationException>(() =>
            DailyExecutionSnapshot.Parse($$"""{"FlowId":{{flowId + 1}}}""").ValidateFlow(temp.Db, true)).Message);
        // A material row that points at a file never written to the temp folder.
        Execute(temp, "INSERT INTO materials(title,file_path,created_at,updated_at) VALUES('册子',$path,'','')", ("$path", Path.Combine(temp.Folder, "gone.pdf")));
        // Adds a File step, number 2, to the saved flow.
        Execute(temp, "INSERT INTO send_flow_steps(flow_id,step_no,kind,ref_id) VALUES($flow,2,'File',last_insert_rowid())", ("$flow", flowId));
        // The missing file is reported while the text step's script still exists.
        Assert.Contains("文件不在了", Assert.Throws<InvalidOperationException>(() =>
            DailyExecutionSnapshot.Parse($$"""{"FlowId":{{flowId}}}""").ValidateFlow(temp.Db, true)).Message);
        // With the scripts also gone, the error reported is the deleted script's, not the missing
        // file.
        Execute(temp, "DELETE FROM scripts");
        Assert.Contains("话术已被删除", Assert.Throws<InvalidOperationException>(() =>
            DailyExecutionSnapshot.Parse($$"""{"FlowId":{{flowId}}}""").ValidateFlow(temp.Db, true)).Message);
    }

    /// <summary>
    /// Each call returns its outcome from the store, the snapshot or the licence check alone, and
    /// the panel is never left executing.
    /// </summary>
    [Fact]
    public Task DailySliceEndsWithTheStoreOutcomeBeforeAnyPageIsNeeded() => UiThread.Run(async () =>
    {
        using var temp = new TempDb();
        var store = new DailyTaskStore(temp.Db);
        var talents = new TalentStore(temp.Db);
        // The page accessor returns null; every case below ends before a page would be needed.
        using var panel = new SquarePanel(temp.Db, talents, new OpLogStore(temp.Db), () => null!,
            cloud: new CloudService(temp.Db, talents, "1.0.0", null));
        var day = DailyTaskClock.Day(DateTimeOffset.UtcNow);
        // Builds a work item for A店 whose contact and message targets both equal target, with a
        // fresh Running progress row at zero.
        Task<DailyWorkResult> Run(DailyTaskKind kind, int target, string json, CancellationToken ct = default)
        {
            var plan = new DailyShopPlan("A店", target, target, 50, true, json);
            return panel.RunDailyWorkAsync(new DailyWorkItem(day, plan, kind,
                new DailyTaskProgress(day, "A店", kind, target, 0, 0, DailyTaskState.Running, 0, null, "", 0, 0, 0, 0, "", null)), store, ct);
        }
        // Captures the panel's current options with no flow, and the snapshot reads FlowId as
        // null.
        var json = panel.CaptureDailyExecutionJson(null);
        Assert.Null(DailyExecutionSnapshot.Parse(json).FlowId);
        var cases = new (DailyWorkResult Result, DailyWorkOutcome Outcome, string Detail)[]
        {
            (await Run(DailyTaskKind.Contacts, 3, json, new CancellationToken(true)), DailyWorkOutcome.Stopped, "已停止"),
            (await Run(DailyTaskKind.Contacts, 3, "{"), DailyWorkOutcome.NeedsAttention, "无法读取"),
            (await Run(DailyTaskKind.Messages, 3, json), DailyWorkOutcome.NeedsAttention, "必须选择发送序列"),
            (await Run(DailyTaskKind.Contacts, 0, json), DailyWorkOutcome.TargetReached, "目标已完成"),
            (await Run(DailyTaskKind.Contacts, 3, json), DailyWorkOutcome.AuthorizationFailure, "使用权限待确认"),
        };
        foreach (var (result, outcome, detail) in cases)
        {
            Assert.Equal(outcome, result.Outcome);
            Assert.Contains(detail, result.Detail);
        }
        Assert.False(panel.IsExecuting);
    });

    /// <summary>
    /// Runs one SQL statement with named parameters on a fresh connection.
    /// </summary>
    private static void Execute(TempDb temp, string sql, params (string, object)[] args)
    {
        using var c = temp.Db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every control below root, depth first, each followed by its own descendants; the root itself
    /// is not included.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void PlansSavedInTheMainWindowComeBackAfterARestart() => UiThread.Run(() =>
    {
        using var temp = new TempDb();
        var store = new DailyTaskStore(temp.Db);
        store.SavePlans([new DailyShopPlan("A店", 5, 0, 30, true, "{}")]);
        var flowId = new DailyShopMessageStore(temp.Db).Save("B店", "你好 {昵称}");
        // The third argument is null, as in the other MainForm tests.
        using (var form = new MainForm(temp.Db, new TalentStore(temp.Db), null))
        {
            // A click reaches only a button that can be seen.
            form.Show();
            var tabs = All(form).OfType<TabControl>().Single(t => t.Name == "mainNavigation");
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "每日任务");
            var panel = All(form).OfType<DailyTasksPanel>().Single();
            // A read of logged-in shops hands their names over; the typed A店 row stays as it was.
            panel.UpsertShops([" A店 ", "B店"]);
            panel.SelectShopFlow("B店", flowId);
            // Cell 3 is the message target: B店 is saved with 2.
            All(panel).OfType<DataGridView>().Single().Rows[1].Cells[3].Value = 2;
            Assert.True(panel.HasUnsavedChanges);
            All(panel).OfType<Button>().Single(b => b.Text == "保存计划").PerformClick();
            // On failure, the message shown is the bottom status label's text.
            Assert.False(panel.HasUnsavedChanges, All(panel).OfType<Label>().Single(l => l.Dock == DockStyle.Bottom).Text);
        }
        var plans = new DailyTaskStore(temp.Db).ReadPlans();
        Assert.Equal([("A店", 5, 0, 30, true, (long?)null), ("B店", 0, 2, 50, true, flowId)],
            plans.Select(p => (p.ShopName, p.ContactTarget, p.MessageTarget, p.ViewLimit, p.Enabled, DailyExecutionSnapshot.Parse(p.ExecutionJson).FlowId)));
        // Saving plans does not enable the daily configuration.
        Assert.False(new DailyTaskStore(temp.Db).ReadConfiguration().Enabled);
        using var reopened = new MainForm(temp.Db, new TalentStore(temp.Db), null);
        var grid = All(All(reopened).OfType<DailyTasksPanel>().Single()).OfType<DataGridView>().Single();
        // After a restart the grid lists both shops in cell 1, and cell 5 holds B店's flow choice.
        Assert.Equal(["A店", "B店"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
        Assert.Equal(flowId, Assert.IsType<DailyFlowChoice>(grid.Rows[1].Cells[5].Value).Id);
    });
}
