/*
 * Pure unit tests of the core rules, with no browser or database: fault classification from
 * status-text prefixes, placeholder filling, matching a sent message in a room's message list, and
 * spotting a used-up daily quota. Also checked are the local business-day clock and message keys,
 * square list and detail parsing, decoding script results, and the dangerous-button guard.
 */
using WxShopBd.Core.Domain;
using WxShopBd.Core.Recovery;
using WxShopBd.Core.Tasks;
using WxShopBd.Core.Text;
using WxShopBd.Web;
using Xunit;

namespace WxShopBd.Tests;

public sealed class CoreRulesTests
{
    [Fact]
    public void EveryPrefixTheAppWritesHasItsFaultAndOnlyCanvasUnknownIsNotTerminal()
    {
        // Null or blank text has no fault. A known prefix counts only at the start of the text, so
        // the embedded UNKNOWN: in the last case, and any unlisted prefix, fall to CanvasUnknown.
        var cases = new (string? Text, ClientFault Fault)[]
        {
            (null, ClientFault.None), ("  ", ClientFault.None),
            ("CONNECTION_LOST:冷却后连接未恢复", ClientFault.ConnectionLost),
            ("UNKNOWN:存在尚未核验的发送步骤", ClientFault.UnknownSendConfirmation),
            ("NEEDS_SHOP_OPEN:页面已离开当前会话", ClientFault.NeedsShopOpen),
            ("LIST_CHANGED:详情重试前列表清理未确认", ClientFault.ListChanged),
            ("IDENTITY_UNCONFIRMED:该达人没有会话号", ClientFault.IdentityUnconfirmed),
            ("LOCAL_STORAGE_ERROR:发送开始后本地记录不可用", ClientFault.LocalStorageError),
            ("CONTACT_FREQUENCY_STOP:联系操作频繁", ClientFault.ContactFrequencyStop),
            ("QUOTA_EXHAUSTED:CONTACT_VIEW:今天查看达人联系方式次数已达上限", ClientFault.QuotaExhausted),
            ("CONVERSATION_NOT_READY:商务会话未就绪", ClientFault.ConversationNotReady),
            ("JS异常:x", ClientFault.CanvasUnknown), ("REFUSED:not-found", ClientFault.CanvasUnknown),
            ("切到该达人会话失败：UNKNOWN:x", ClientFault.CanvasUnknown),
        };
        foreach (var (text, fault) in cases) Assert.Equal(fault, ClientRecovery.Classify(text));
        // Iterating every enum value means a newly added fault is also checked: all are terminal
        // except None and CanvasUnknown.
        foreach (ClientFault fault in Enum.GetValues(typeof(ClientFault)))
            Assert.Equal(fault is not (ClientFault.None or ClientFault.CanvasUnknown), ClientRecovery.IsTerminalFault(fault));
    }

    [Fact]
    public void PlaceholdersAreFilledAndUnknownOrUnclosedOnesAreNamed()
    {
        var values = new Dictionary<string, string> { ["昵称"] = "小美", ["达人昵称"] = "小美" };
        Assert.Equal("小美你好，小美！", PlaceholderRenderer.Render("{昵称}你好，{达人昵称}！", values));
        // A closing brace with no opener is kept as literal text.
        Assert.Equal("没有占位符}", PlaceholderRenderer.Render("没有占位符}", values));
        // An unknown name throws with the name in braces in the message; an unclosed brace reports
        // the text from the brace to the end.
        Assert.Contains("{姓名}", Assert.Throws<PlaceholderException>(() => PlaceholderRenderer.Render("{姓名}好", values)).Message);
        Assert.Contains("{昵称 你好", Assert.Throws<PlaceholderException>(() => PlaceholderRenderer.Render("嗨{昵称 你好", values)).Message);
    }

    /// <summary>
    /// Wraps messages in the list shape of a room's message answer.
    /// </summary>
    private static string RoomMsgs(string room, string messages) =>
        "{\"data\":{\"room_id\":\"" + room + "\",\"msg_list\":[" + messages + "]}}";

    [Fact]
    public void ReceiptFindsOnlyThisRoomsMessageSentSinceTheSendAndSeesItsFailFlag()
    {
        // sentAt is in milliseconds. A send_time of 1700000001 seconds is 1700000001000 ms, which
        // is not before sentAt, so it counts; 1700000000 seconds is 500 ms too early. The
        // millisecond value 1700000000600 also counts.
        const long sentAt = 1_700_000_000_500;
        var ok = RoomMsgs("r1", "{\"content\":\"旧的\",\"send_time\":1700000000},{\"content\":\"你好\\r\\n再见\",\"is_fail\":0,\"send_time\":1700000001}");
        // CRLF against LF and a trailing space still match, and the message is not flagged as
        // failed.
        Assert.Equal((true, false), Pair(SentMessageMatcher.Find(ok, "你好\n再见 ", "r1", sentAt)));
        // Shifting sentAt one second later rules out the old message.
        Assert.False(SentMessageMatcher.Find(ok, "旧的", "r1", sentAt + 1000).Found);
        Assert.False(SentMessageMatcher.Find(ok, "你好\n再见", "r2", sentAt).Found);
        // A body that is not JSON gives not found.
        Assert.False(SentMessageMatcher.Find("<html>", "你好", "r1", sentAt).Found);
        var failed = RoomMsgs("r1", "{\"content\":\"你好\",\"is_fail\":true,\"send_time\":1700000000600}");
        // is_fail set to true marks the match as Failed.
        Assert.Equal((true, true), Pair(SentMessageMatcher.Find(failed, "你好", "r1", sentAt)));
        // The first entry carries its own room_id r9, so its file does not count for r1; only the
        // second entry matches the keyword.
        var file = RoomMsgs("r1", "{\"room_id\":\"r9\",\"file_name\":\"报价.pdf\",\"send_time\":1700000001},{\"file_name\":\"报价单.pdf\",\"send_time\":1700000001}");
        Assert.Equal((true, false), Pair(SentMessageMatcher.FindByKeyword(file, "报价单.pdf", "r1", sentAt)));
        Assert.False(SentMessageMatcher.FindByKeyword(file, "报价.pdf", "r1", sentAt).Found);
        static (bool, bool) Pair(SentMessageMatcher.Result r) => (r.Found, r.Failed);
    }

    [Fact]
    public void OnlyAnExplicitUsedUpDailyViewOrContactNoticeIsAQuota()
    {
        Assert.True(ContactSessionResponse.ExplicitContactQuota("今日查看联系方式次数已达上限，请明日再试"));
        Assert.True(ContactSessionResponse.ExplicitContactQuota("今天的查看次数已用完"));
        Assert.True(ContactSessionResponse.ExplicitContactQuota("今日联系达人次数已达上限，请明日再试"));
        // Remaining counts, not-reached wording, frequency notices and notices without the daily
        // wording are not quotas.
        foreach (var notice in new[] { null, "", "今日剩余查看次数 3 次", "今日查看次数未达上限", "操作频繁，请稍后再试", "联系方式已达上限",
                     "今日联系达人次数未达上限，还可联系 19 位" })
            Assert.False(ContactSessionResponse.ExplicitContactQuota(notice));
    }

    [Fact]
    public void BusinessDayStartsAtLocalMidnightAndMessageKeysAreStable()
    {
        var day = DateOnly.FromDateTime(new DateTime(2026, 3, 10));
        var start = DailyTaskClock.Start(day);
        // The start of the day is local midnight of that date.
        Assert.Equal(new DateTime(2026, 3, 10), start.ToLocalTime().DateTime);
        Assert.Equal(day, DailyTaskClock.Day(start));
        // One tick before the start already belongs to the previous day.
        Assert.Equal(day.AddDays(-1), DailyTaskClock.Day(start.AddTicks(-1)));
        // The same instant expressed in another offset still maps to the same local day.
        Assert.Equal(day, DailyTaskClock.Day(start.ToOffset(TimeSpan.FromHours(-11)).AddHours(12)));
        var key = DailyTaskExecution.MessageKey("plan-1", "a1", 3, 4, "Text");
        Assert.Equal(key, DailyTaskExecution.MessageKey("plan-1", "a1", 3, 4, "Text"));
        // A key is 64 lowercase hex characters and is the same for the same inputs.
        Assert.Matches("^[0-9a-f]{64}$", key);
        // Changing the plan, the talent, the fourth argument or the kind alone gives four keys
        // that all differ from each other and from the base key.
        Assert.Equal(4, new[] { DailyTaskExecution.MessageKey("plan-2", "a1", 3, 4, "Text"), DailyTaskExecution.MessageKey("plan-1", "a2", 3, 4, "Text"),
            DailyTaskExecution.MessageKey("plan-1", "a1", 3, 5, "Text"), DailyTaskExecution.MessageKey("plan-1", "a1", 3, 4, "File") }.Where(k => k != key).Distinct().Count());
    }

    [Fact]
    public void SquareListIsParsedAndUnidentifiableEntriesDropped()
    {
        // totalNum as a string still parses to 7. An entry without talentAppid and the bare string
        // are dropped. accountList skips the non-object 5 and reads the first object, and a
        // numeric fansNumber becomes the text 12000.
        var (talents, total) = TalentListParser.Parse("""
            {"totalNum":"7","list":[
             {"talentAppid":"a1","finderInfo":{"nickname":"小美","fansNumber":12000,"hasContact":"1","topCatList":[{"id":1}]},
              "promotionInfo":{"gmv":"1w-5w"},"accountList":[5,{"openfinderid":"of1","finderUsername":"u1"}]},
             {"finderInfo":{"fansNumber":"3"}}, "x"]}
            """);
        Assert.Equal(7, total);
        var t = Assert.Single(talents);
        Assert.Equal(("a1", "小美", "12000", 1, "1w-5w", "of1", "u1"), (t.TalentAppid, t.Nickname, t.FansNumber, t.HasContact, t.Gmv, t.OpenFinderId, t.FinderUsername));
        Assert.Equal("[{\"id\":1}]", t.TopCatsJson);
        // Broken JSON gives an empty list rather than throwing.
        Assert.Empty(TalentListParser.Parse("{bad").Talents);
    }

    [Fact]
    public void DetailSnapshotPrefersDetailValuesAndFallsBackToTheListWithItsPeriod()
    {
        // Ratios are per million: 253400 gives 25.3% and 700000 gives 70.0%. The third answer has
        // code 1, so its liveGmv is not used.
        var detail = TalentDetailParser.Parse("""{"code":0,"payUv":"88","promotionSceneDetailList":[{"sceneDesc":"A","ratio":253400}]}""",
            """{"fanFeatureInfo":{"featureSex":"女","featureSexRatio":700000}}""", """{"code":1,"liveGmv":"9"}""");
        Assert.Equal(("88", "渠道编号 A：25.3%", "女", "70.0%", null), (detail.PayUv, detail.ChannelShare, detail.FansSex, detail.FansSexRatio, detail.LiveGmv));
        var talent = new Talent { Gmv = "1w-5w", LiveGmv = "list", DetailCoreJson = """{"payUv":"88"}""", DetailSalesJson = """{"liveGmv":"3w"}""" };
        var fields = TalentDetailSnapshot.From(talent).Fields;
        // The snapshot always has 25 fields. The first takes the list's sales value and marks it
        // as a list value; liveGmv from the detail JSON wins over the list's value; with no
        // collection time, CollectedLocal is empty.
        Assert.Equal(25, fields.Count);
        Assert.Equal(new TalentDetailField("带货概览", "带货销售额", "1w-5w", "列表值（采集时）"), fields[0]);
        Assert.Equal(new TalentDetailField("带货概览", "跟买人数", "88", "近30日（采集时）"), fields[4]);
        Assert.Equal("3w", fields.Single(f => f.Name == "直播销售额").Value);
        Assert.Equal("", TalentDetailSnapshot.From(talent).CollectedLocal);
    }

    [Fact]
    public void ScriptResultsAreUnwrapped()
    {
        Assert.Equal("a\"b", JsBridge.DecodeString("\"a\\\"b\""));
        Assert.Null(JsBridge.DecodeString("null"));
        // An array that arrives as a JSON string is decoded twice; input that is not JSON gives an
        // empty array.
        Assert.Equal(new[] { "x", "y" }, JsBridge.DecodeStringArray("\"[\\\"x\\\",\\\"y\\\"]\""));
        Assert.Empty(JsBridge.DecodeStringArray("[not json"));
    }

    [Fact]
    public void DangerousButtonsAreRefusedAndTheTargetIsEscapedInTheScript()
    {
        // Matching ignores surrounding spaces and letter case, and blank text is never dangerous.
        Assert.True(SafeClickGuard.IsDangerous(" 确认发送 "));
        Assert.True(SafeClickGuard.IsDangerous("SUBMIT"));
        Assert.False(SafeClickGuard.IsDangerous("查看联系方式"));
        Assert.False(SafeClickGuard.IsDangerous("  "));
        var js = SafeClickGuard.SafeClickByTextJs("it's \\ ok");
        // The quote and the backslash are escaped inside the single-quoted JS literal.
        Assert.Contains("var target='it\\'s \\\\ ok';", js);
        Assert.Contains("'confirm'", js);
    }
}
