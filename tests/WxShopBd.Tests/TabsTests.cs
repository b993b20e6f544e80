/*
 * Tests the talent export to xlsx, the configuration panel (scripts, file materials, send flows,
 * blacklist) and the two statistics panels, using a temporary database from TempDb for each test.
 * The UI tests run their body through UiThread.Run and drive real controls. Helpers find controls
 * by name, switch tab pages and click buttons by their text, and pump the message loop.
 * DialogAnswerer answers every modal dialog with a preset result, and the number of dialogs it has
 * seen shows how often the code asked for confirmation.
 */
using DocumentFormat.OpenXml.Packaging;
using XCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using XRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using Xunit;

namespace WxShopBd.Tests;

public sealed class TabsTests
{
    /// <summary>
    /// Opens the workbook read-only and expects exactly one worksheet, since Single throws
    /// otherwise. Each row becomes an array of cell texts, taking the inline string first, then the
    /// cell value, and "" when neither is set. Columns are matched to the header only by position.
    /// </summary>
    private static List<string[]> ReadSheet(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var part = doc.WorkbookPart!.WorksheetParts.Single();
        return part.Worksheet!.Descendants<XRow>()
            .Select(r => r.Elements<XCell>().Select(c => c.InlineString?.InnerText ?? c.CellValue?.Text ?? "").ToArray())
            .ToList();
    }

    /// <summary>
    /// Three talents are stored. wx-a gets a WeChat id and wx-c gets only a note, so the contact
    /// scope should hold exactly those two.
    /// </summary>
    [Fact]
    public void ExportWritesBothScopesAndHonoursCancellation()
    {
        using var tmp = new TempDb();
        var talents = new TalentStore(tmp.Db);
        talents.Upsert([
            new Talent { TalentAppid = "wx-a", Nickname = "甲", FansNumber = "1万-5万", LiveGmv = "10万-50万" },
            new Talent { TalentAppid = "wx-b", Nickname = "乙" },
            new Talent { TalentAppid = "wx-c", Nickname = "丙" },
        ]);
        talents.UpdateContact(talents.GetByAppid("wx-a")!.Id, "wechat-a", null, null);
        talents.UpdateContact(talents.GetByAppid("wx-c")!.Id, null, null, "只留了备注");

        var all = Path.Combine(tmp.Folder, "all.xlsx");
        // The returned count is data rows only: 3 talents here, while the sheet holds 4 rows
        // including the header.
        Assert.Equal(3, TalentExport.WriteXlsx(tmp.Db, all, TalentExportScope.All, default));
        var rows = ReadSheet(all);
        var header = rows[0];
        foreach (var name in new[] { "达人ID", "昵称", "粉丝数", "微信号", "手机", "联系备注", "状态", "详情采集时间", "直播销售额", "粉丝地域" })
            Assert.Contains(name, header);
        // Header names must be unique so that the Cell lookup by IndexOf below finds a single
        // column.
        Assert.Equal(header.Length, header.Distinct().Count());
        Assert.Equal(4, rows.Count);
        // Looks up a cell by header name, so the assertions do not depend on column order.
        string Cell(string[] row, string name) => row[Array.IndexOf(header, name)];
        var a = rows.Single(r => Cell(r, "达人ID") == "wx-a");
        Assert.Equal("甲", Cell(a, "昵称"));
        Assert.Equal("wechat-a", Cell(a, "微信号"));
        Assert.Equal("10万-50万", Cell(a, "直播销售额"));
        // wx-b has no contact data, and ReadSheet turns a missing value into "".
        Assert.Equal("", Cell(rows.Single(r => Cell(r, "达人ID") == "wx-b"), "微信号"));

        var contacts = Path.Combine(tmp.Folder, "contacts.xlsx");
        // The contact scope writes exactly as many rows as CountWithContact reports.
        Assert.Equal(TalentExport.CountWithContact(tmp.Db),
            TalentExport.WriteXlsx(tmp.Db, contacts, TalentExportScope.WithContactInfo, default));
        rows = ReadSheet(contacts);
        // Both scopes share the same header.
        Assert.Equal(header, rows[0]);
        // wx-c is included although it has only a note, so a note alone counts as contact info.
        Assert.Equal(new[] { "wx-a", "wx-c" }, rows.Skip(1).Select(r => Cell(r, "达人ID")).OrderBy(x => x));
        Assert.Equal("只留了备注", Cell(rows.Single(r => Cell(r, "达人ID") == "wx-c"), "联系备注"));

        var cancelled = Path.Combine(tmp.Folder, "cancelled.xlsx");
        // The token is already cancelled before the call starts.
        Assert.Throws<OperationCanceledException>(() =>
            TalentExport.WriteXlsx(tmp.Db, cancelled, TalentExportScope.All, new CancellationToken(true)));
        // A cancelled export leaves no file behind.
        Assert.False(File.Exists(cancelled));
    }

    /// <summary>Answers the modal dialogs the code shows while it runs, and remembers each one.</summary>
    private sealed class DialogAnswerer : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, and only while a message loop runs, such as a
        /// modal dialog's own loop or DoEvents. It checks every 50 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        /// <summary>
        /// Each dialog is answered once, so Seen.Count tells how many confirmations have appeared
        /// so far.
        /// </summary>
        public HashSet<Form> Seen { get; } = [];
        /// <summary>
        /// Applies to dialogs that appear after it is set, so a test can switch between Yes and No
        /// between steps.
        /// </summary>
        public DialogResult Answer { get; set; } = DialogResult.No;

        public DialogAnswerer()
        {
            _timer.Tick += (_, _) =>
            {
                // The open forms are copied before answering, so forms closing cannot change the
                // collection being enumerated. Seen.Add returns false for a form already answered.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    if (Seen.Add(f)) f.DialogResult = Answer;
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// Searches all descendants by control Name and throws unless exactly one matches.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>Brings the named page of the configuration tab to the front and clicks the button there.</summary>
    private static void Click(ConfigPanel panel, string page, string button)
    {
        // Picks the page by its caption, then lets pending events run before looking for the
        // button. That way any handling tied to the page change has finished.
        var tabs = Find<TabControl>(panel, "configTabs");
        tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == page);
        Application.DoEvents();
        Descendants(tabs.SelectedTab).OfType<Button>().Single(b => b.Text == button).PerformClick();
    }

    /// <summary>
    /// Walks the tree depth-first, yielding each control before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => Descendants(x).Prepend(x));

    [Fact]
    public void ConfigEditsAreSavedSurviveReloadAndUnsavedEditsAsk() => UiThread.Run(() =>
    {
        using var tmp = new TempDb();
        using var form = new Form();
        var panel = new ConfigPanel(tmp.Db) { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        form.Show();
        using var dialogs = new DialogAnswerer();
        panel.ReloadData();
        // Nothing has been edited after loading, so it returns true without showing a dialog.
        Assert.True(panel.ConfirmDiscardChanges());
        Assert.Empty(dialogs.Seen);

        Find<TextBox>(panel, "configScriptTitle").Text = "开场";
        Find<TextBox>(panel, "configScriptBody").Text = "你好，想邀请你合作";
        // The unsaved script edit makes the panel ask; the answer No makes it return false.
        Assert.False(panel.ConfirmDiscardChanges());
        Assert.Single(dialogs.Seen);
        // The title still holds the edit after ReloadData.
        panel.ReloadData();
        Assert.Equal("开场", Find<TextBox>(panel, "configScriptTitle").Text);
        Click(panel, "话术", "保存");
        // Saving cleared the pending edit, so no second dialog appears and Seen stays at one.
        Assert.True(panel.ConfirmDiscardChanges());
        Assert.Single(dialogs.Seen);
        var script = Assert.Single(new ScriptStore(tmp.Db).List());
        Assert.Equal("你好，想邀请你合作", script.Body);

        Find<TextBox>(panel, "configMaterialTitle").Text = "报价单";
        Find<TextBox>(panel, "configMaterialPath").Text = Path.Combine(tmp.Folder, "报价单.pdf");
        Click(panel, "文件素材", "保存");
        var material = Assert.Single(new MaterialStore(tmp.Db).List());

        var kind = Find<ComboBox>(panel, "configStepKind");
        Find<TextBox>(panel, "configFlowName").Text = "邀约";
        // Kinds are added as indices 0, 2 and 1, with 5 seconds for the second step. Moving the
        // last step up gives the stored order Text, File, Wait. The text and file steps refer to
        // the saved script and material, and the wait step keeps its seconds as "5".
        kind.SelectedIndex = 0; Click(panel, "发送序列", "添加步骤");
        kind.SelectedIndex = 2; Find<NumericUpDown>(panel, "configStepSeconds").Value = 5; Click(panel, "发送序列", "添加步骤");
        kind.SelectedIndex = 1; Click(panel, "发送序列", "添加步骤");
        Click(panel, "发送序列", "上移");
        Click(panel, "发送序列", "保存");
        var flow = Assert.Single(new SendFlowStore(tmp.Db).List());
        Assert.Equal("邀约", flow.Name);
        Assert.Equal(new[] { SendStepKind.Text, SendStepKind.File, SendStepKind.Wait }, flow.Steps.Select(x => x.Kind).ToArray());
        Assert.Equal(new long?[] { script.Id, material.Id, null }, flow.Steps.Select(x => x.RefId));
        Assert.Equal("5", flow.Steps[2].RefText);
        using (var c = tmp.Db.OpenConnection())
        using (var cmd = c.CreateCommand())
        {
            // Checks the stored order straight from send_flow_steps, sorted by step_no.
            cmd.CommandText = "SELECT group_concat(kind) FROM (SELECT kind FROM send_flow_steps ORDER BY step_no)";
            Assert.Equal("Text,File,Wait", cmd.ExecuteScalar());
        }

        // Removing the file step keeps the ids of the other steps, which the sent-step records key on.
        Find<ListBox>(panel, "configSteps").SelectedIndex = 1;
        Click(panel, "发送序列", "删除步骤");
        Click(panel, "发送序列", "保存");
        var edited = Assert.Single(new SendFlowStore(tmp.Db).List());
        // The remaining steps keep their ids while their step numbers are renumbered to 1 and 2.
        Assert.Equal(new[] { flow.Steps[0].Id, flow.Steps[2].Id }, edited.Steps.Select(x => x.Id));
        Assert.Equal(new[] { 1, 2 }, edited.Steps.Select(x => x.StepNo));

        // Deleting a script asks first, also when a flow uses it.
        Find<ListBox>(panel, "configScripts").SelectedIndex = 0;
        // Yes lets the deletion go ahead; the confirmation raises Seen to two.
        dialogs.Answer = DialogResult.Yes;
        Click(panel, "话术", "删除");
        Assert.Empty(new ScriptStore(tmp.Db).List());
        Assert.Equal(2, dialogs.Seen.Count);
        dialogs.Answer = DialogResult.No;

        // Picking another flow while the name is edited asks; answering no keeps the edit.
        Find<TextBox>(panel, "configFlowName").Text = "邀约2";
        // Creating a new flow asks because the name was edited. The answer No keeps the unsaved
        // name.
        Click(panel, "发送序列", "新建");
        Assert.Equal(3, dialogs.Seen.Count);
        Assert.Equal("邀约2", Find<TextBox>(panel, "configFlowName").Text);
        form.Close();

        // A fresh panel over the same database shows only saved data, so the unsaved name "邀约2" is
        // absent.
        using var again = new ConfigPanel(tmp.Db);
        again.ReloadData();
        Assert.Equal(new[] { "邀约" }, Find<ListBox>(again, "configFlows").Items.Cast<SendFlow>().Select(f => f.Name));
        Assert.Equal(new[] { "报价单" }, Find<ListBox>(again, "configMaterials").Items.Cast<MaterialItem>().Select(m => m.Title));
    });

    [Fact]
    public void BlacklistRulesAreAddedAsListsAndRemoved() => UiThread.Run(() =>
    {
        using var tmp = new TempDb();
        using var form = new Form();
        var panel = new ConfigPanel(tmp.Db) { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        form.Show();
        // Every confirmation here is answered Yes.
        using var dialogs = new DialogAnswerer { Answer = DialogResult.Yes };
        panel.ReloadData();

        Find<ComboBox>(panel, "configRuleKind").SelectedIndex = 1;
        var values = Find<TextBox>(panel, "configRuleValues");
        // Four lines, including a blank one and a repeated name, become two Nickname rules. The
        // blank line is dropped and the repeat stored once.
        values.Text = "甲\r\n乙\r\n\r\n甲";
        // Text waiting in the values box counts as unsaved and triggers a dialog; Yes makes it
        // return true.
        Assert.True(panel.ConfirmDiscardChanges());
        Assert.Single(dialogs.Seen);
        Click(panel, "黑名单", "添加");
        // Adding clears the box.
        Assert.Equal("", values.Text);
        var rules = new BlacklistStore(tmp.Db).List();
        Assert.Equal(new[] { "乙", "甲" }, rules.Select(r => r.Value));
        Assert.All(rules, r => Assert.Equal(BlacklistKind.Nickname, r.Kind));

        var grid = Find<DataGridView>(panel, "configBlacklist");
        Assert.Equal(2, grid.Rows.Count);
        grid.ClearSelection();
        // Removes the first grid row after a confirmation, leaving one rule and two dialogs in
        // all.
        grid.Rows[0].Selected = true;
        Click(panel, "黑名单", "删除所选");
        Assert.Equal(new[] { "甲" }, new BlacklistStore(tmp.Db).List().Select(r => r.Value));
        Assert.Equal(1, grid.Rows.Count);
        Assert.Equal(2, dialogs.Seen.Count);
    });

    /// <summary>
    /// Pumps the message loop so that continuations posted to the UI thread can run. It gives up
    /// after 20 seconds and then fails.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    [Fact]
    public void StatisticsShowContactsPerShopAndDayAndARunWithItsTargets() => UiThread.Run(() =>
    {
        using var tmp = new TempDb();
        var talents = new TalentStore(tmp.Db);
        talents.Upsert([new Talent { TalentAppid = "wx-a", Nickname = "甲" }]);
        var accounts = new AccountStatisticsStore(tmp.Db);
        // One contact collected today for shop 甲店.
        accounts.RecordCollectedContact(talents.GetByAppid("wx-a")!.Id, "wechat-a", null, null, "ev-1", "shop-1", "甲店", DateTimeOffset.Now);
        var sends = new SendStatisticsStore(tmp.Db);
        // The revisit run is older and gets no targets; the later run has 10 planned targets, one
        // completed and one failed.
        var revisit = sends.CreateRun("复访", "", 5, DateTimeOffset.UtcNow.AddMinutes(-10));
        var first = sends.CreateRun("邀约", "粉丝1万+", 10, DateTimeOffset.UtcNow.AddMinutes(-5));
        sends.RecordTarget(first, "wx-a", "甲", 1, 1, SendTargetState.Completed, "");
        sends.RecordTarget(first, "wx-b", "乙", 1, 2, SendTargetState.Failed, "会话打不开");
        var steps = new SendStepStore(tmp.Db);
        // Two confirmed text steps for wx-a in the later run give 1 account and 2 messages.
        foreach (var stepId in new long[] { 1, 2 })
        {
            var hash = SendStepStore.PayloadHash("话术" + stepId);
            var key = SendStepStore.Key("wx-a", 1, stepId, "Text", hash);
            Assert.True(steps.TryBegin(key, "wx-a", "room-a", 1, stepId, hash, first));
            steps.Confirm(key);
        }
        sends.FinishRun(first, SendRunState.Completed, "完成");

        using var form = new Form { Size = new Size(1000, 700) };
        var strip = new SendStatisticsPanel(sends);
        var panel = new AccountStatisticsPanel(accounts, sends);
        form.Controls.Add(panel);
        form.Controls.Add(strip);
        form.Show();

        var stripText = Find<Label>(strip, "sendStatisticsText");
        // By default the strip shows the latest run, with 2 of 10 handled and 1 failed.
        Assert.StartsWith("执行「邀约」已完成", stripText.Text);
        Assert.Contains("已处理 2/10 · 失败 1", stripText.Text);
        Assert.Contains("本轮 1 个账号 2 条消息｜今日 1 个账号 2 条", stripText.Text);
        // The revisit run has no sends of its own, while the totals still count the earlier run's
        // 1 account and 2 messages.
        strip.ShowRun(revisit);
        Assert.StartsWith("执行「复访」进行中", stripText.Text);
        Assert.Contains("本轮 0 个账号 0 条消息", stripText.Text);
        Assert.Contains("累计 1 个账号 2 条", stripText.Text);

        var refresh = panel.RefreshAsync();
        PumpUntil(() => refresh.IsCompleted);
        // Rethrows any exception from the refresh once it has completed.
        refresh.GetAwaiter().GetResult();
        var contacts = Find<DataGridView>(panel, "statisticsContacts");
        var contact = Assert.Single(contacts.Rows.Cast<DataGridViewRow>());
        // The contact row shows today's local date, the shop name and a count of 1.
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), contact.Cells[0].FormattedValue);
        Assert.Equal("甲店", contact.Cells[1].FormattedValue);
        Assert.Equal("1", contact.Cells[2].FormattedValue);
        var runs = Find<DataGridView>(panel, "statisticsRuns");
        Assert.Equal(2, runs.Rows.Count);
        // The latest run is shown with its targets.
        var targets = Find<DataGridView>(panel, "statisticsTargets");
        Assert.Equal(new[] { "已完成", "失败" }, targets.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].FormattedValue));
        // Expects 2 in the fifth column of the completed target's row; two steps were confirmed
        // for wx-a above.
        Assert.Equal("2", targets.Rows[0].Cells[4].FormattedValue);
        Assert.Contains("本轮 1 个账号 2 条消息", Find<Label>(panel, "statisticsSummary").Text);
    });
}
