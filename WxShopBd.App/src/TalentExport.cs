/*
 * Exports the creator library to a one-sheet .xlsx file, either every creator or only those with a
 * contact. WriteXlsx first writes a header row from LibraryColumns, followed by any detail field
 * names not already among them. It then reads creators from TalentStore in pages of 500 and writes
 * one row per creator from the same columns and that creator's TalentDetailSnapshot. If anything
 * throws, including cancellation, the partly written file is deleted and the exception is
 * rethrown.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using WxShopBd.Core.Time;

namespace WxShopBd.App;

/// <summary>
/// WithContactInfo keeps only creators with a non-empty WechatId, Phone or ContactNote.
/// </summary>
public enum TalentExportScope { All, WithContactInfo }

/// <summary>把达人库导出为 .xlsx。</summary>
public static class TalentExport
{
    /// <summary>
    /// Number of creators per store.List call; a page shorter than this ends the export.
    /// </summary>
    private const int PageSize = 500;

    /// <summary>有微信、电话或联系备注的达人数。</summary>
    public static int CountWithContact(AppDatabase db) => new TalentStore(db).CountWithContact();

    /// <summary>达人库表格的列（见 MainForm.TalentRow），加上达人ID与联系备注。</summary>
    private static readonly (string Header, Func<Talent, TalentDetailSnapshot, string> Value)[] LibraryColumns =
    [
        ("达人ID", (t, _) => t.TalentAppid),
        ("昵称", (t, _) => t.Nickname),
        ("粉丝数", (t, _) => t.FansNumber ?? ""),
        ("带货销售额", (t, _) => t.Gmv ?? ""),
        ("微信号", (t, _) => t.WechatId ?? ""),
        ("手机", (t, _) => t.Phone ?? ""),
        ("联系备注", (t, _) => t.ContactNote ?? ""),
        ("已建会话", (t, _) => string.IsNullOrWhiteSpace(t.RoomId) ? "" : "✓"),
        ("状态", (t, _) => t.BdStatus),
        ("记录时间", (t, _) => TimeScope.Local(t.CollectedAt, "yyyy-MM-dd HH:mm")),
        ("客单价", (_, d) => Field(d, "客单价")),
        ("粉丝性别", (_, d) => Field(d, "粉丝性别")),
        ("粉丝年龄", (_, d) => Field(d, "粉丝年龄")),
        ("粉丝购物偏好", (_, d) => Field(d, "粉丝购物偏好")),
        ("详情采集时间", (_, d) => d.CollectedLocal),
    ];

    /// <summary>
    /// 表头一行：达人库表格的列，再接详情字段（与表格同名的不重复）。返回写入的达人数；
    /// 取消或失败时删掉写了一半的文件。
    /// </summary>
    public static int WriteXlsx(AppDatabase db, string path, TalentExportScope scope, CancellationToken ct)
    {
        // The snapshot always has the same rows in the same order, so an empty talent gives the names.
        var detailNames = TalentDetailSnapshot.From(new Talent()).Fields.Select(f => f.Name)
            .Where(n => LibraryColumns.All(c => c.Header != n)).ToArray();
        var store = new TalentStore(db);
        var written = 0;
        try
        {
            // Disposing the document at the end of this block writes the package to path.
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbook = doc.AddWorkbookPart();
                workbook.Workbook = new Workbook();
                var sheetPart = workbook.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                sheetPart.Worksheet = new Worksheet(data);
                workbook.Workbook.AppendChild(new Sheets()).AppendChild(new Sheet
                {
                    Id = workbook.GetIdOfPart(sheetPart), SheetId = 1,
                    Name = scope == TalentExportScope.All ? "达人库" : "有联系方式"
                });
                // The header follows the same order as every data row: library columns first, then
                // detailNames.
                data.AppendChild(TextRow(LibraryColumns.Select(c => c.Header).Concat(detailNames)));
                for (var offset = 0; ; offset += PageSize)
                {
                    // Cancellation is checked once per page of 500 rather than per row. The
                    // exception it throws reaches the catch below, which deletes the file.
                    ct.ThrowIfCancellationRequested();
                    var page = store.List(PageSize, offset);
                    foreach (var t in page)
                    {
                        // Same rule as TalentStore.CountWithContact, so the file matches the count shown.
                        if (scope == TalentExportScope.WithContactInfo && string.IsNullOrEmpty(t.WechatId)
                            && string.IsNullOrEmpty(t.Phone) && string.IsNullOrEmpty(t.ContactNote)) continue;
                        var detail = TalentDetailSnapshot.From(t);
                        data.AppendChild(TextRow(LibraryColumns.Select(c => c.Value(t, detail))
                            .Concat(detailNames.Select(n => Field(detail, n)))));
                        written++;
                    }
                    // With exactly 1000 creators, a third, empty page is read before the loop
                    // stops.
                    if (page.Count < PageSize) break;
                }
                workbook.Workbook.Save();
            }
            return written;
        }
        catch
        {
            // Only an IOException from the delete is swallowed, and the original exception is then
            // rethrown.
            try { File.Delete(path); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// First throws when no field has this name, so every fixed label used in LibraryColumns must
    /// also be a snapshot field name.
    /// </summary>
    private static string Field(TalentDetailSnapshot detail, string name) => detail.Fields.First(f => f.Name == name).Value;

    // Inline strings keep the file free of a shared-string table; every value is text as stored.
    private static Row TextRow(IEnumerable<string> values) =>
        new(values.Select(v => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) }));
}
