/*
 * Tests the creator-square panel and the logic behind it: option persistence through the database,
 * licence and daily-task gating, sales-range parsing, the admission filters, the skip rules, shop
 * rotation order and send-run statistics. Each test builds its own TempDb, so stores created over
 * `temp.Db` share state only within that test. Panel tests run through UiThread.Run because they
 * create and drive controls, and a fake account server supplies the licence when a test needs a
 * run to get past the licence check.
 */
using System.Net;
using WxShopBd.App;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Core.Text;
using Xunit;

namespace WxShopBd.Tests;

public sealed class SquareTests
{
    /// <summary>
    /// Builds a panel whose client factory returns null and whose CloudService has no account
    /// client, so the licence is never confirmed and every action stops at the licence check.
    /// </summary>
    private static SquarePanel Panel(TempDb temp)
    {
        var talents = new TalentStore(temp.Db);
        return new SquarePanel(temp.Db, talents, new OpLogStore(temp.Db), () => null!,
            cloud: new CloudService(temp.Db, talents, "1.0.0", null));
    }

    /// <summary>
    /// Searches the whole control tree by name; Single throws when a name is missing or repeated,
    /// so renaming a control breaks these tests.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    [Fact]
    public void OptionsSurviveARestartThroughSettings() => UiThread.Run(() =>
    {
        using var temp = new TempDb();
        // The first panel is disposed before the second opens over the same database, so every
        // value asserted below must have been stored in settings rather than held in the controls.
        using (var panel = Panel(temp))
        {
            Assert.False(panel.IsExecuting);
            Find<ComboBox>(panel, "squareCreatorType").SelectedIndex = 2;
            Find<ComboBox>(panel, "squareSalesMetric").SelectedIndex = 1;
            Find<NumericUpDown>(panel, "squareMinimumWan").Value = 12.5m;
            Find<CheckBox>(panel, "squareMaximumUnlimited").Checked = false;
            Find<NumericUpDown>(panel, "squareMaximumWan").Value = 80;
            Find<ComboBox>(panel, "squarePlatformContact").SelectedIndex = 1;
            Find<ComboBox>(panel, "squareContactDedup").SelectedIndex = 1;
            Find<NumericUpDown>(panel, "squareMaximumCount").Value = 60;
            Find<ComboBox>(panel, "squareSentSkipScope").SelectedIndex = 1;
            Find<CheckBox>(panel, "squareAutoSwitchShops").Checked = false;
            Find<NumericUpDown>(panel, "squareContactShopLimit").Value = 30;
            Find<CheckBox>(panel, "squareSendUntilQuota").Checked = false;
        }
        using var reopened = Panel(temp);
        Assert.Equal(2, Find<ComboBox>(reopened, "squareCreatorType").SelectedIndex);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareSalesMetric").SelectedIndex);
        Assert.Equal(12.5m, Find<NumericUpDown>(reopened, "squareMinimumWan").Value);
        Assert.False(Find<CheckBox>(reopened, "squareMaximumUnlimited").Checked);
        // Turning off "unlimited" must also enable the maximum box after a reload, not just
        // restore its value.
        Assert.True(Find<NumericUpDown>(reopened, "squareMaximumWan").Enabled);
        Assert.Equal(80, Find<NumericUpDown>(reopened, "squareMaximumWan").Value);
        Assert.Equal(1, Find<ComboBox>(reopened, "squarePlatformContact").SelectedIndex);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareContactDedup").SelectedIndex);
        Assert.Equal(60, Find<NumericUpDown>(reopened, "squareMaximumCount").Value);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareSentSkipScope").SelectedIndex);
        Assert.False(Find<CheckBox>(reopened, "squareAutoSwitchShops").Checked);
        Assert.Equal(30, Find<NumericUpDown>(reopened, "squareContactShopLimit").Value);
        Assert.False(Find<CheckBox>(reopened, "squareSendUntilQuota").Checked);
        // With no categories chosen, the button caption reads 不限.
        Assert.Equal("类目：不限", Find<Button>(reopened, "squareCategories").Text);
    });
    [Fact]
    public Task EachActionStopsAtTheLicenceCheckWithItsMessage() => UiThread.Run(async () =>
    {
        using var temp = new TempDb();
        using var panel = Panel(temp);
        // The status line is the one label docked at the bottom; Single fails if a second such
        // label is added.
        var status = panel.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);
        await panel.RunAsync("send_only", 0);
        Assert.Equal("已停止：使用权限待确认", status.Text);
        Assert.False(panel.IsExecuting);
        // The licence check stops the action before any send run is created.
        Assert.Null(new SendStatisticsStore(temp.Db).GetLatestRun());

        // While the daily tasks own the panel, manual runs stay out and 急停 asks the daily tasks to stop.
        var stopRequests = 0;
        panel.DailyStopRequested += () => stopRequests++;
        // While the daily tasks hold the panel, manual actions are refused with their own message,
        // and the read button is disabled while stop stays enabled.
        panel.BeginDailyOwnership();
        await panel.RunAsync("read", 0);
        Assert.Equal("每日任务正在使用达人广场，手动动作暂不可用。", status.Text);
        Assert.False(Find<Button>(panel, "squareRead").Enabled);
        Assert.True(Find<Button>(panel, "squareStop").Enabled);
        // Stop during daily ownership raises DailyStopRequested once; after EndDailyOwnership a
        // second Stop leaves the count at 1.
        panel.Stop();
        Assert.Equal(1, stopRequests);
        panel.EndDailyOwnership();
        await panel.RunAsync("read", 0);
        Assert.Equal("已停止：使用权限待确认", status.Text);
        panel.Stop();
        Assert.Equal(1, stopRequests);
    });

    [Fact]
    public void RangeTextsTheListUsesReadAsWan()
    {
        // Values come back in 万: "5000-1万" gives 0.5 to 1, "8,000元" drops the comma and a lone
        // value gives equal bounds. An open top ("+", 以上, ≥) gives a null maximum, 以下 or "<" gives
        // a minimum of 0, and 1亿 is 10000; text without numbers gives null.
        Assert.Equal((1m, (decimal?)5m), SquareConditions.ParseRangeWan("1万-5万"));
        Assert.Equal((10m, (decimal?)25m), SquareConditions.ParseRangeWan("10w~25W"));
        Assert.Equal((1m, (decimal?)5m), SquareConditions.ParseRangeWan("1-5万"));
        Assert.Equal((0.5m, (decimal?)1m), SquareConditions.ParseRangeWan("5000-1万"));
        Assert.Equal((100m, (decimal?)null), SquareConditions.ParseRangeWan("100万+"));
        Assert.Equal((1000m, (decimal?)null), SquareConditions.ParseRangeWan("1000万以上"));
        Assert.Equal((1m, (decimal?)null), SquareConditions.ParseRangeWan("≥1万"));
        Assert.Equal((0m, (decimal?)1m), SquareConditions.ParseRangeWan("<1万"));
        Assert.Equal((0m, (decimal?)1m), SquareConditions.ParseRangeWan("1万以下"));
        Assert.Equal((1.5m, (decimal?)1.5m), SquareConditions.ParseRangeWan("1.5万"));
        Assert.Equal((0.8m, (decimal?)0.8m), SquareConditions.ParseRangeWan("8,000元"));
        Assert.Equal((10000m, (decimal?)null), SquareConditions.ParseRangeWan("1亿+"));
        Assert.Null(SquareConditions.ParseRangeWan("-"));
        Assert.Null(SquareConditions.ParseRangeWan(""));
    }

    /// <summary>A service licensed by the test's own account server answers.</summary>
    internal static async Task<CloudService> Licensed(TempDb temp)
    {
        // The licence expires five days ahead, in round-trip ("O") format.
        var until = DateTimeOffset.UtcNow.AddDays(5).ToString("O");
        // The login path answers with a token, and every other path answers with an active
        // entitlement for the product.
        var http = new HttpClient(new FakeAccountHandler(r => (HttpStatusCode.OK, r.RequestUri!.AbsolutePath == "/api/v1/auth/login"
            ? "{\"ok\":true,\"userId\":42,\"token\":\"s\"}"
            : "{\"ok\":true,\"userId\":42,\"points\":0,\"serverTime\":\"" + DateTimeOffset.UtcNow.ToString("O")
              + "\",\"items\":[{\"product\":\"wxstore-bd\",\"active\":true,\"trialAvailable\":false,\"expiresAt\":\"" + until
              + "\",\"trialClaimedAt\":null,\"monthlyPoints\":100}]}")));
        var account = new SoftwareAccountClient(http);
        // A null result from SignInAsync means the sign-in succeeded.
        Assert.Null(await account.SignInAsync("a@b.c", "x", default));
        var cloud = new CloudService(temp.Db, new TalentStore(temp.Db), "1.0.0", account, http);
        Assert.True((await cloud.RefreshLicenseAsync()).Ok);
        return cloud;
    }

    [Fact]
    public async Task ReadRegistersTheAdmittedCreatorsAndTheSelfTestReportsEachStep()
    {
        using var temp = new TempDb();
        var talents = new TalentStore(temp.Db);
        // All three creators share the range 1万-5万, so the contact flag and the blacklist are the
        // only things that can reject them.
        var list = "{\"totalNum\":3,\"list\":[" + string.Join(",",
            Creator("r1", "有联系", "1万-5万", null, null, 1, "[]"), Creator("r2", "无联系", "1万-5万", null, null, 0, "[]"),
            Creator("r3", "被拉黑", "1万-5万", null, null, 1, "[]")) + "]}";
        // Pages 1 and 2 return the same list and later pages return none; the status still reports
        // 3 read, so repeated records are not counted twice.
        using var browser = new PageOpsBrowser { ListAnswer = page => page <= 2 ? list : "{\"list\":[],\"totalNum\":3}" };
        await using var cdp = await browser.OpenAsync(browser.Origin + "/findersquare");
        // r3 is blacklisted by appid before the read starts.
        new BlacklistStore(temp.Db).Add(BlacklistKind.Appid, "r3");
        var cloud = await Licensed(temp);
        await UiThread.Run(async () =>
        {
            using var panel = new SquarePanel(temp.Db, talents, new OpLogStore(temp.Db), () => cdp, cloud: cloud);
            // Index 1 requires the platform contact flag, which rejects r2 (flag 0) as 平台未标记有联系方式.
            Find<ComboBox>(panel, "squarePlatformContact").SelectedIndex = 1;
            var status = panel.Controls.OfType<Label>().Single(l => l.Dock == DockStyle.Bottom);

            await panel.RunAsync("read", 0);
            Assert.Equal("读取 3 位，符合条件 1 位，已登记（新增 1，更新 0）。", status.Text);
            Assert.Equal(["r1"], talents.List().Select(t => t.TalentAppid).ToArray());
            // The self-test re-reads three creators and reports one line per creator, giving its
            // sales range, contact flag and rejection reason.
            var report = await panel.SelfTestAsync(3);
            Assert.Contains("✅ 读取 3 位", report);
            Assert.Contains("无联系（r2）销售额 1万-5万，平台联系方式 0 → 平台未标记有联系方式", report);
            Assert.Contains("被拉黑（r3）销售额 1万-5万，平台联系方式 1 → 黑名单：r3", report);
            Assert.False(panel.IsExecuting);
        });
    }

    /// <summary>
    /// Builds one list record as raw JSON; a null live or video range leaves that field out, a null
    /// contact writes JSON null and `cats` is inserted verbatim.
    /// </summary>
    private static string Creator(string appid, string nick, string gmv, string? live, string? video, int? contact, string cats)
    {
        var promo = "\"gmv\":\"" + gmv + "\"" + (live is null ? "" : ",\"liveGmv\":\"" + live + "\"")
            + (video is null ? "" : ",\"videoGmv\":\"" + video + "\"");
        return "{\"talentAppid\":\"" + appid + "\",\"finderInfo\":{\"nickname\":\"" + nick + "\",\"hasContact\":"
            + (contact?.ToString() ?? "null") + ",\"topCatList\":" + cats + "},\"promotionInfo\":{" + promo + "}}";
    }

    [Fact]
    public void ConditionsAdmitParsedCreatorsByTypeSalesContactAndCategory()
    {
        var (list, _) = TalentListParser.Parse("{\"totalNum\":4,\"list\":[" + string.Join(",",
            Creator("a", "直播甲", "5万-10万", "5万-10万", null, 1, "[{\"catId\":\"1\",\"catName\":\"美妆护肤\"}]"),
            Creator("b", "视频乙", "10万-25万", null, "10万-25万", 0, "[\"食品饮料\"]"),
            Creator("c", "双栖丙", "100万+", "50万-100万", "1万-5万", null, "[\"服饰内衣\",\"鞋靴\"]"),
            Creator("d", "未知丁", "", null, null, 1, "[]")) + "]}");
        // Reject returns null for an admitted creator and otherwise the reason text.
        string[] Admitted(SquareFilterOptions o) => list.Where(t => SquareConditions.Reject(t, o) is null).Select(t => t.TalentAppid).ToArray();

        // With default options every creator is admitted, even d, whose sales range is empty.
        Assert.Equal(["a", "b", "c", "d"], Admitted(new SquareFilterOptions()));
        // Type follows which ranges are present: a has liveGmv, b has videoGmv and c has both.
        Assert.Equal(["a", "c"], Admitted(new SquareFilterOptions { CreatorType = SquareCreatorType.Live }));
        Assert.Equal(["b", "c"], Admitted(new SquareFilterOptions { CreatorType = SquareCreatorType.Video }));
        // A range's top meets a minimum only above it; a maximum excludes ranges starting above it.
        Assert.Equal(["b", "c"], Admitted(new SquareFilterOptions { MinimumWan = 10 }));
        // a (top 10 > 5) and b (starts at 10 ≤ 20) pass; c starts at 100, above 20; d has no
        // range.
        Assert.Equal(["a", "b"], Admitted(new SquareFilterOptions { MinimumWan = 5, UnlimitedMaximum = false, MaximumWan = 20 }));
        // The live metric reads liveGmv: c's 50万-100万 has a top above 20, a's 5万-10万 does not, and
        // b has no live range.
        Assert.Equal(["c"], Admitted(new SquareFilterOptions { SalesMetric = SquareSalesMetric.Live, MinimumWan = 20 }));
        Assert.Equal("销售额未知", SquareConditions.Reject(list[3], new SquareFilterOptions { MinimumWan = 1 }));
        // An unknown platform flag is neither 有 nor 无.
        Assert.Equal(["a", "d"], Admitted(new SquareFilterOptions { PlatformContact = SquareContactFilter.RequireYes }));
        Assert.Equal(["b"], Admitted(new SquareFilterOptions { PlatformContact = SquareContactFilter.RequireNo }));
        // Categories match both plain-string entries and catName objects; any one match admits the
        // creator.
        Assert.Equal(["a", "c"], Admitted(new SquareFilterOptions { Categories = ["美妆护肤", "鞋靴"] }));
    }

    [Fact]
    public void SkipRulesCoverBlacklistAndTheSentScope()
    {
        using var temp = new TempDb();
        var talents = new TalentStore(temp.Db);
        var blacklist = new BlacklistStore(temp.Db);
        var sent = new SentHistoryStore(temp.Db);
        Talent T(string appid, string nick) => new() { TalentAppid = appid, Nickname = nick };
        var (listed, named, other, fresh) = (T("a1", "甲"), T("a2", "广告号乙"), T("a3", "丙"), T("a4", "丁"));
        talents.Upsert([listed, named, other, fresh]);
        // Blacklisting through SquareConditions sets the creator's flag and adds an appid rule,
        // while named is caught by a nickname rule.
        SquareConditions.SetBlacklist(talents, blacklist, listed, true);
        blacklist.Add(BlacklistKind.Nickname, "广告号乙");
        var steps = new SendStepStore(temp.Db);
        // A confirmed step for a3 in shop-1 is what counts as sent.
        Assert.True(steps.TryBegin("k1", "a3", "room", 1, 1, "h", null, "shop-1"));
        steps.Confirm("k1");

        // The current shop defaults to shop-2, so the current-shop scope does not see the shop-1
        // send unless shop-1 is passed.
        string? Reason(Talent t, SentSkipScope scope, string? shop = "shop-2") =>
            SquareConditions.SkipReason(t, blacklist.LoadMatcher(), talents, sent, scope, shop);
        Assert.StartsWith("黑名单", Reason(listed, SentSkipScope.AllShops));
        Assert.StartsWith("黑名单", Reason(named, SentSkipScope.AllShops));
        Assert.Equal("已发送过（本机所有店铺）", Reason(other, SentSkipScope.AllShops));
        Assert.Null(Reason(other, SentSkipScope.CurrentShop));
        Assert.Equal("已发送过（当前店铺）", Reason(other, SentSkipScope.CurrentShop, "shop-1"));
        Assert.Null(Reason(fresh, SentSkipScope.AllShops));
        // 取消拉黑 clears both the creator's flag and the appid rule.
        SquareConditions.SetBlacklist(talents, blacklist, listed, false);
        Assert.Null(Reason(listed, SentSkipScope.AllShops));
        // The only rule left is the nickname rule for 广告号乙.
        Assert.Single(blacklist.List());
    }

    [Fact]
    public void ShopQueueStartsAtTheStartShopAndFollowsTheClientOrder()
    {
        // B is the shop marked as selected in the client.
        LoggedInShop S(string id, bool selected = false) => new() { Id = id, Name = "店" + id, Selected = selected };
        var shops = new[] { S("A"), S("B", true), S("C") };
        // Records the first shop, then each shop MoveNext reaches, until the queue ends.
        string?[] Order(IReadOnlyList<LoggedInShop> from, string? start, bool auto)
        {
            var queue = new ShopRotationQueue(from, start, auto);
            var order = new List<string?> { queue.Current?.Id };
            while (queue.MoveNext()) order.Add(queue.Current?.Id);
            return order.ToArray();
        }
        // With no start shop, the queue starts at the selected shop B and then follows the client
        // order, skipping B.
        Assert.Equal(["B", "A", "C"], Order(shops, null, true));
        // Starting at C, the queue goes back to A and B.
        Assert.Equal(["C", "A", "B"], Order(shops, "C", true));
        // With rotation off, only the start shop is used.
        Assert.Equal(["C"], Order(shops, "C", false));
        // An empty shop list yields a null Current and no further shops.
        Assert.Equal([null], Order([], null, true));
    }

    [Fact]
    public async Task SendRunStatisticsFollowTheRunnersTargets()
    {
        using var temp = new TempDb();
        var talents = new TalentStore(temp.Db);
        var steps = new SendStepStore(temp.Db);
        var store = new SendStatisticsStore(temp.Db);
        // "p" has an unconfirmed step from before; "q" is reached with no client connected.
        Assert.True(steps.TryBegin("old", "p", "room", 7, 1, "h"));
        // A run over 2 targets is created before sending, and the statistics object records into
        // it.
        var statistics = new SquareSendStatistics(store, store.CreateRun("序列", "全部", 2)) { Total = 2 };
        // The client factory returns null and the authorization check is a no-op, so sending fails
        // on the connection rather than on the licence.
        var runner = new BdRunner(() => null, talents, new OpLogStore(temp.Db), new ScriptStore(temp.Db),
            new MaterialStore(temp.Db), sendSteps: steps) { CheckAuthorization = () => { } };
        // Attach hooks the statistics to the runner, so target states follow the runner's
        // progress.
        statistics.Attach(runner);
        var flow = new SendFlow { Id = 7, Name = "序列" };
        var result = await runner.RunAsync([new Talent { TalentAppid = "p", Nickname = "甲" }, new Talent { TalentAppid = "q", Nickname = "乙" }],
            true, flow, false, CancellationToken.None);
        Assert.Equal(ClientFault.ConnectionLost, result.Fault);
        statistics.Finish(SendRunState.Interrupted, result.AbortReason!);

        var targets = store.ListTargets(statistics.RunId).Items.ToDictionary(t => t.TalentAppid);
        // The unconfirmed earlier step leaves p pending review rather than re-sent, and q is
        // interrupted at page 0, position 1.
        Assert.Equal(SendTargetState.PendingReview, targets["p"].State);
        Assert.Equal(SendTargetState.Interrupted, targets["q"].State);
        Assert.Equal((0, 1), (targets["q"].Page, targets["q"].Position));
        var run = store.GetLatestRun()!;
        // The run itself ends interrupted, at position 1 of 1 page.
        Assert.Equal((SendRunState.Interrupted, 1, 1), (run.State, run.PagePosition, run.TotalPages));
    }
}
