using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using Xunit;

namespace WxShopBd.Tests;

public sealed class TabsTests
{
    private static List<string[]> ReadSheet(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var part = doc.WorkbookPart!.WorksheetParts.Single();
        return part.Worksheet!.Descendants<Row>()
            .Select(r => r.Elements<Cell>().Select(c => c.InlineString?.InnerText ?? c.CellValue?.Text ?? "").ToArray())
            .ToList();
    }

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
        Assert.Equal(3, TalentExport.WriteXlsx(tmp.Db, all, TalentExportScope.All, default));
        var rows = ReadSheet(all);
        var header = rows[0];
        foreach (var name in new[] { "达人ID", "昵称", "粉丝数", "微信号", "手机", "联系备注", "状态", "详情采集时间", "直播销售额", "粉丝地域" })
            Assert.Contains(name, header);
        Assert.Equal(header.Length, header.Distinct().Count());
        Assert.Equal(4, rows.Count);
        string Cell(string[] row, string name) => row[Array.IndexOf(header, name)];
        var a = rows.Single(r => Cell(r, "达人ID") == "wx-a");
        Assert.Equal("甲", Cell(a, "昵称"));
        Assert.Equal("wechat-a", Cell(a, "微信号"));
        Assert.Equal("10万-50万", Cell(a, "直播销售额"));
        Assert.Equal("", Cell(rows.Single(r => Cell(r, "达人ID") == "wx-b"), "微信号"));

        var contacts = Path.Combine(tmp.Folder, "contacts.xlsx");
        Assert.Equal(TalentExport.CountWithContact(tmp.Db),
            TalentExport.WriteXlsx(tmp.Db, contacts, TalentExportScope.WithContactInfo, default));
        rows = ReadSheet(contacts);
        Assert.Equal(header, rows[0]);
        Assert.Equal(new[] { "wx-a", "wx-c" }, rows.Skip(1).Select(r => Cell(r, "达人ID")).OrderBy(x => x));
        Assert.Equal("只留了备注", Cell(rows.Single(r => Cell(r, "达人ID") == "wx-c"), "联系备注"));

        var cancelled = Path.Combine(tmp.Folder, "cancelled.xlsx");
        Assert.Throws<OperationCanceledException>(() =>
            TalentExport.WriteXlsx(tmp.Db, cancelled, TalentExportScope.All, new CancellationToken(true)));
        Assert.False(File.Exists(cancelled));
    }
}
