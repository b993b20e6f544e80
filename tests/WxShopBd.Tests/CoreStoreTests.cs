/*
 * Exercises the core stores through their public methods, each test on its own TempDb. Several
 * stores are opened on the same database, so a write made through one store is checked through
 * another. Raw reads of sync_queue stand in for a queue store. The tests cover how talent rows
 * merge refreshed and hand-entered fields, how a collected contact feeds statistics, daily counts
 * and the upload queue, how blacklist rules match, and how cards and daily shop messages sync.
 * They also cover how daily work is ordered and backed off, and how send steps and finished runs
 * are reconciled.
 */
using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Tasks;
using WxShopBd.Core.Text;
using Xunit;

namespace WxShopBd.Tests;

public sealed class CoreStoreTests
{
    /// <summary>
    /// Inserts one talent through Upsert and reads its row id back by appid, because several store
    /// methods take the id rather than the appid. The ! holds only because an appid is given;
    /// Upsert ignores talents without one.
    /// </summary>
    private static long AddTalent(AppDatabase db, string appid, string nick = "小美")
    {
        var store = new TalentStore(db);
        store.Upsert([new Talent { TalentAppid = appid, Nickname = nick }]);
        return store.GetByAppid(appid)!.Id;
    }

    /// <summary>
    /// Reads every sync_queue row in id order as (payload, tries, last error), with a NULL error
    /// kept as null, so tests can assert on queued uploads directly.
    /// </summary>
    private static List<(string Payload, long Tries, string? Error)> Queue(AppDatabase db)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT payload, tries, last_err FROM sync_queue ORDER BY id";
        using var r = cmd.ExecuteReader();
        var rows = new List<(string, long, string?)>();
        while (r.Read()) rows.Add((r.GetString(0), r.GetInt64(1), r.IsDBNull(2) ? null : r.GetString(2)));
        return rows;
    }

    /// <summary>
    /// One event id is counted once, later saves only fill empty fields, the shop is named by its
    /// trimmed name, and every recording call queues an upload.
    /// </summary>
    [Fact]
    public void CollectedContactFillsTalentCountsOncePerEventNamesTheShopAndQueuesAnUpload()
    {
        using var tmp = new TempDb();
        var id = AddTalent(tmp.Db, "a1");
        var talents = new TalentStore(tmp.Db);
        var daily = new DailyTaskStore(tmp.Db);
        // A new event returns true; the shop name " A店 " is stored trimmed, which is why the day
        // rows below expect "A店".
        Assert.True(talents.SaveCollectedContact(id, "wx_1", "", "备注", "e1", "shop-1", " A店 "));
        // Same event id e1 again returns false, yet its phone still fills the empty phone; the
        // empty WeChat id and the null note do not clear the values saved first.
        Assert.False(talents.SaveCollectedContact(id, "", "13812345678", null, "e1", "shop-1", "A店"));
        var stats = new AccountStatisticsStore(tmp.Db);
        // Yesterday's record for shop-1 has an empty shop name, but the day list still names it
        // A店.
        Assert.True(stats.RecordCollectedContact(id, null, null, null, "e0", "shop-1", "", DateTimeOffset.Now.AddDays(-1)));
        // Forty days back lies outside the seven days read below, so it adds no day row.
        Assert.True(stats.RecordCollectedContact(id, null, null, null, "old", "shop-1", "", DateTimeOffset.Now.AddDays(-40)));
        var t = talents.GetByAppid("a1")!;
        Assert.Equal(("wx_1", "13812345678", "备注"), (t.WechatId, t.Phone, t.ContactNote));
        var today = DailyTaskClock.Day(DateTimeOffset.Now);
        // Rows come newest day first, one contact each, with the day written as DailyTaskClock.Day
        // text.
        Assert.Equal([new CollectedContactDay("shop-1", "A店", today.ToString(), 1), new CollectedContactDay("shop-1", "A店", today.AddDays(-1).ToString(), 1)],
            stats.ReadCollectedByShopAndDay(7));
        // The daily count is keyed by shop name and day; only today's e1 counts.
        Assert.Equal(1, daily.ReadCounts("A店", today).Contacts);
        var queue = Queue(tmp.Db);
        // Four rows for four recording calls, the duplicate e1 included; the first payload carries
        // the appid, event id and WeChat id of the first save.
        Assert.Equal(4, queue.Count);
        using var payload = JsonDocument.Parse(queue[0].Payload);
        Assert.Equal(("a1", "e1", "wx_1"), (payload.RootElement.GetProperty("appid").GetString(), payload.RootElement.GetProperty("eventId").GetString(),
            payload.RootElement.GetProperty("wechatId").GetString()));
        // An unknown talent id throws, and the recount right after shows that the failed call
        // queued nothing.
        Assert.Throws<InvalidOperationException>(() => stats.RecordCollectedContact(999, "wx", null, null, "e9", "shop-1", "A店", null));
        Assert.Equal(4, Queue(tmp.Db).Count);
    }

    [Fact]
    public void TalentRefreshKeepsManualFieldsAndDetailNeverClearsValues()
    {
        using var tmp = new TempDb();
        var store = new TalentStore(tmp.Db);
        // Upsert returns (added, updated); the talent without an appid is neither, so (1, 0).
        Assert.Equal((1, 0), store.Upsert([new Talent { TalentAppid = "a1", Nickname = "旧", Gmv = "1" }, new Talent { Nickname = "无ID" }]));
        var id = store.GetByAppid("a1")!.Id;
        // The contact and room id are hand-set fields that the refresh below must keep.
        store.UpdateContact(id, "wx_1", null, "手填");
        store.UpdateRoomId(id, "room-1");
        // A refresh of the same appid overwrites the listed fields (nickname, GMV) and counts as
        // one update.
        Assert.Equal((0, 1), store.Upsert([new Talent { TalentAppid = "a1", Nickname = "新", Gmv = "2" }]));
        var t = store.GetByAppid("a1")!;
        // BdStatus still reads "待联系", the value a new talent gets and the refresh did not change.
        Assert.Equal(("新", "2", "wx_1", "手填", "room-1", "待联系"), (t.Nickname, t.Gmv, t.WechatId, t.ContactNote, t.RoomId, t.BdStatus));
        Assert.Null(store.SkipReason("a1"));
        store.MarkSent("a1");
        // MarkSent makes the appid skippable with "已发送过"; setting the blacklist afterwards changes
        // the reason to "黑名单".
        Assert.Equal("已发送过", store.SkipReason("a1"));
        store.SetBlacklist("a1", true);
        Assert.Equal("黑名单", store.SkipReason("a1"));
        // An empty parsed detail, so only the JSON arguments below carry values.
        var empty = TalentDetailParser.Parse(null, null, null);
        // Sets payUv 5 and liveCnt 3.
        store.SaveDetail(id, empty, """{"payUv":"5","gmv":"9"}""", null, """{"liveCnt":3}""");
        // A payload carrying code 1 leaves payUv at 5 instead of taking its 7. Empty strings for
        // the other two JSON arguments do not clear liveCnt.
        store.SaveDetail(id, empty, """{"code":1,"payUv":"7"}""", "", "");
        // Adds payProductCnt 4, while the fields this payload lacks keep their earlier values.
        store.SaveDetail(id, empty, """{"payProductCnt":"4"}""", null, null);
        t = store.GetByAppid("a1")!;
        Assert.Equal(("5", "4", "3"), (t.PayUv, t.PayProductCnt, t.LiveCnt));
        // The same talent saved three times counts once.
        Assert.Equal(1, store.CountWithDetail());
    }

    [Fact]
    public void BlacklistRulesMatchByAppidNicknameAndKeyword()
    {
        using var tmp = new TempDb();
        var store = new BlacklistStore(tmp.Db);
        // Values are trimmed before storing, so the second add of "wxid_A" is a duplicate and
        // returns false.
        Assert.True(store.Add(BlacklistKind.Appid, " wxid_A "));
        Assert.False(store.Add(BlacklistKind.Appid, "wxid_A"));
        // The blank entry is skipped, so two rules are added.
        Assert.Equal(2, store.AddMany(BlacklistKind.Nickname, ["Amy", "  ", "Bob"]));
        store.Add(BlacklistKind.Keyword, "测评");
        var matcher = store.LoadMatcher();
        Assert.Equal(BlacklistKind.Appid, matcher.Match("wxid_A", "x")!.Kind);
        // Appid rules are matched case-sensitively.
        Assert.Null(matcher.Match("WXID_A", "x"));
        // Nickname rules ignore surrounding spaces and case, and the match reports the stored
        // value "Amy".
        Assert.Equal("Amy", matcher.Match(null, "  aMY ")!.Value);
        // A nickname rule needs the whole nickname; "Amy2" does not match "Amy".
        Assert.Null(matcher.Match(null, "Amy2"));
        // A keyword rule matches anywhere inside the nickname.
        Assert.Equal(BlacklistKind.Keyword, matcher.Match("z", "好物测评君")!.Kind);
        // A keyword that is only a space matches nothing, even though every nickname contains a
        // space or empty text.
        Assert.Null(new BlacklistMatcher([new BlacklistRule(1, BlacklistKind.Keyword, " ", null, "")]).Match("z", "任何人"));
    }

    [Fact]
    public void CardSyncCountsAddedAndUpdatedByTrimmedName()
    {
        using var tmp = new TempDb();
        var cards = new CardStore(tmp.Db);
        // Sync returns (added, updated); the blank nickname is dropped, so (2, 0).
        Assert.Equal((2, 0), cards.Sync([new NameCard { Nickname = "Amy" }, new NameCard { Nickname = "Bob" }, new NameCard { Nickname = " " }]));
        // " Amy " matches the stored "Amy" after trimming, so it updates that card's HeadImg; Cat
        // is new.
        Assert.Equal((1, 1), cards.Sync([new NameCard { Nickname = " Amy ", HeadImg = "h" }, new NameCard { Nickname = "Cat" }]));
        Assert.Equal(3, cards.Count());
        Assert.Equal("h", cards.List().Single(c => c.Nickname == "Amy").HeadImg);
    }

    [Fact]
    public void DailyShopMessageReusesItsFlowForTheSameTextAndStartsANewOneForNewText()
    {
        using var tmp = new TempDb();
        var store = new DailyShopMessageStore(tmp.Db);
        // Returns a flow id for the shop, whose name is trimmed to "A店".
        var first = store.Save(" A店 ", "你好{昵称}");
        // The same text with the previous flow id gives back that flow unchanged.
        Assert.Equal(first, store.Save("A店", "你好{昵称}", first));
        // New text starts a new flow instead of editing the old one, so the old flow keeps its
        // text.
        var second = store.Save("A店", "新话术", first);
        Assert.NotEqual(first, second);
        Assert.Equal(("你好{昵称}", "新话术"), (store.GetText(first), store.GetText(second)));
        // The new flow is visible to SendFlowStore under the name "每日专属｜A店".
        Assert.Equal("每日专属｜A店", new SendFlowStore(tmp.Db).List().Single(f => f.Id == second).Name);
    }

    [Fact]
    public void DailyWorkComesInOrderBacksOffWithoutProgressAndKeepsAQuotaForTheDay()
    {
        using var tmp = new TempDb();
        var store = new DailyTaskStore(tmp.Db);
        // Ten hours into the current DailyTaskClock day, so every retry time below falls on the
        // same day.
        var now = DailyTaskClock.Start(DailyTaskClock.Day(DateTimeOffset.Now)).AddHours(10);
        // Arguments are shop, contact target, message target, view limit, enabled and execution
        // JSON; both shops have a message target of 0.
        store.SavePlans([new DailyShopPlan("B店", 2, 0, 5, true, "{}"), new DailyShopPlan("A店", 2, 0, 5, true, "{}")]);
        // Saved plans yield no work until the configuration is enabled.
        Assert.Null(store.GetDueWork(now));
        store.SetConfiguration(true, true, now);
        var a = store.GetDueWork(now)!;
        // A店 comes first although B店 was saved first, and contacts come before messages.
        Assert.Equal(("A店", DailyTaskKind.Contacts), (a.Plan.ShopName, a.Kind));
        store.MarkRunning(a, now);
        // While A店's slice is marked running, no work is handed out at all, not even B店's.
        Assert.Null(store.GetDueWork(now));
        store.RecordResult(a, new DailyWorkResult(DailyWorkOutcome.Progress, "没有新增"), now);
        var progress = store.ReadProgress(now).Single(p => p.ShopName == "A店" && p.Kind == DailyTaskKind.Contacts);
        // Progress without a higher count is a failure: state WaitingRetry, failure count 1, retry
        // 30 s after now.
        Assert.Equal((DailyTaskState.WaitingRetry, 1, now.AddSeconds(30)), (progress.State, progress.FailureCount, progress.RetryAtUtc));
        var b = store.GetDueWork(now)!;
        Assert.Equal("B店", b.Plan.ShopName);
        store.MarkRunning(b, now);
        // A quota outcome for B店, followed by a progress result a minute later.
        store.RecordResult(b, new DailyWorkResult(DailyWorkOutcome.QuotaExhausted, "额度用完"), now);
        store.RecordResult(b, new DailyWorkResult(DailyWorkOutcome.Progress, "继续"), now.AddMinutes(1));
        // The later progress result does not undo QuotaExhausted for the day.
        Assert.Equal(DailyTaskState.QuotaExhausted, store.ReadProgress(now).Single(p => p.ShopName == "B店" && p.Kind == DailyTaskKind.Contacts).State);
        // Just past the 30 s back-off, A店 is due again.
        Assert.Equal("A店", store.GetDueWork(now.AddSeconds(31))!.Plan.ShopName);
        // On the next day B店's row starts Pending again.
        Assert.Equal(DailyTaskState.Pending, store.ReadProgress(now.AddDays(1)).Single(p => p.ShopName == "B店" && p.Kind == DailyTaskKind.Contacts).State);
    }

    [Fact]
    public void PendingStepBlocksTheCreatorAndSentHistoryIsScopedByShop()
    {
        using var tmp = new TempDb();
        var steps = new SendStepStore(tmp.Db);
        var history = new SentHistoryStore(tmp.Db);
        // The key covers creator, the two step numbers, kind, payload hash and shop id; the final
        // argument is the shop id.
        var key = SendStepStore.Key("a1", 1, 1, "Text", SendStepStore.PayloadHash("你好"), "S1");
        Assert.Equal(SendStepDecision.Proceed, steps.Inspect(key, "a1"));
        // TryBegin opens a pending step for a1 in shop S1, with no run id.
        Assert.True(steps.TryBegin(key, "a1", "room", 1, 1, "h", null, "S1"));
        // While a1 has a pending step, any other key for a1 inspects as Pending.
        Assert.Equal(SendStepDecision.Pending, steps.Inspect("other-key", "a1"));
        Assert.True(steps.HasPending("a1"));
        // A second step for the same creator cannot begin while one is pending.
        Assert.False(steps.TryBegin("k2", "a1", "room", 1, 2, "h"));
        steps.Confirm(key);
        // A step can be confirmed only once; the second Confirm throws.
        Assert.Throws<InvalidOperationException>(() => steps.Confirm(key));
        Assert.Equal(SendStepDecision.Confirmed, steps.Inspect(key, "a1"));
        // The same step in another shop has a different key.
        Assert.NotEqual(key, SendStepStore.Key("a1", 1, 1, "Text", SendStepStore.PayloadHash("你好"), "S2"));
        // The confirmed step is sent history for a1 in shop S1 only; shop S2 has none, while the
        // all-shops scope without a shop id finds it.
        Assert.Equal("已发送过（当前店铺）", history.GetSkipReason("a1", SentSkipScope.CurrentShop, "S1"));
        Assert.Null(history.GetSkipReason("a1", SentSkipScope.CurrentShop, "S2"));
        Assert.Equal("已发送过（本机所有店铺）", history.GetSkipReason("a1", SentSkipScope.AllShops, null));
        Assert.Null(history.GetSkipReason("a2", SentSkipScope.AllShops, null));
    }

    [Fact]
    public void FinishingARunReconcilesOpenTargetsAndTheSnapshotCountsThem()
    {
        using var tmp = new TempDb();
        var stats = new SendStatisticsStore(tmp.Db);
        var steps = new SendStepStore(tmp.Db);
        // A new run; the arguments are a flow name, a filter text and the number 10.
        var run = stats.CreateRun("序列", "筛选", 10);
        stats.RecordTarget(run, "a1", "甲", 1, 1, SendTargetState.Processing, "");
        // a1's step is begun and confirmed under the run, so the run has one confirmed message.
        steps.TryBegin("k1", "a1", "r", 1, 1, "h", run);
        steps.Confirm("k1");
        stats.RecordTarget(run, "a1", "甲", 1, 1, SendTargetState.Completed, "完成");
        stats.RecordTarget(run, "a2", "乙", 1, 2, SendTargetState.Processing, "");
        // a2 has a begun step that is never confirmed.
        steps.TryBegin("k2", "a2", "r", 1, 1, "h", run);
        // a3 is processing with no step at all, in shop S1.
        stats.RecordTarget(run, "a3", "丙", 1, 3, SendTargetState.Processing, "", "S1");
        stats.RecordTarget(run, "a4", "丁", 1, 4, SendTargetState.Skipped, "");
        // Finishing settles each open target: a2, whose step is still pending, becomes
        // PendingReview, and a3 becomes Interrupted. Completed and skipped targets keep their
        // state.
        stats.FinishRun(run, SendRunState.Stopped, "用户停止");
        // A second finish changes nothing; the snapshot still shows Stopped and "用户停止".
        stats.FinishRun(run, SendRunState.Completed, "再次");
        var targets = stats.ListTargets(run).Items;
        Assert.Equal([SendTargetState.Completed, SendTargetState.PendingReview, SendTargetState.Interrupted, SendTargetState.Skipped], targets.Select(t => t.State));
        Assert.Equal(1, targets[0].ConfirmedMessages);
        var snapshot = stats.ReadSnapshot(run);
        Assert.Equal((SendRunState.Stopped, "用户停止"), (snapshot.Run!.State, snapshot.Run.Detail));
        // Session and today counts are both (1, 1), from the one confirmed message. All four
        // targets count as finished, one of them pending review and one skipped.
        Assert.Equal((new SendCounts(1, 1), new SendCounts(1, 1), 4, 1, 1), (snapshot.Session, snapshot.Today, snapshot.FinishedTargets, snapshot.PendingReviewTargets, snapshot.SkippedTargets));
    }
}
