/*
 * Opens MainForm on a TempDb holding three talents, one of them with a WeChat contact. It checks
 * the order of the navigation tabs and the "使用权限待确认" label that shows when the third argument is
 * null. It then checks the talent library tab's rows, count line and page line.
 */
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using Xunit;

namespace WxShopBd.Tests;

public sealed class MainFormTests
{
    /// <summary>
    /// Every control below root, depth first, the root excluded.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void TalentLibraryTabListsTheCreatorsWithTheirCounts() => UiThread.Run(() =>
    {
        using var temp = new TempDb();
        var talents = new TalentStore(temp.Db);
        talents.Upsert([
            new Talent { TalentAppid = "wx-a", Nickname = "甲" },
            new Talent { TalentAppid = "wx-b", Nickname = "乙" },
            new Talent { TalentAppid = "wx-c", Nickname = "丙" },
        ]);
        talents.UpdateContact(talents.GetByAppid("wx-b")!.Id, "wechat-b", null, null);

        using var form = new MainForm(temp.Db, talents, null);
        var tabs = All(form).OfType<TabControl>().Single(t => t.Name == "mainNavigation");
        form.Show();
        Assert.Equal(["达人广场", "每日任务", "客户端", "达人库", "配置", "操作日志", "数据统计"],
            tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Contains(All(form).OfType<Label>(), l => l.Text == "使用权限待确认");

        var library = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "达人库");
        tabs.SelectedTab = library;
        var grid = All(library).OfType<DataGridView>().Single();
        // Rows come in reverse of the order the talents were upserted.
        Assert.Equal(["丙", "乙", "甲"], grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
        // Only wx-b has a contact, and nobody has a session or detail, so the counts are 3, 1, 0,
        // 0.
        Assert.Contains(All(library).OfType<Label>(), l => l.Text.StartsWith("达人 3｜有联系方式 1｜有会话 0｜已采详情 0"));
        Assert.Contains(All(library).OfType<Label>(), l => l.Text == "第 1 / 1 页 · 1–3 / 3 条");
    });
}
