using WxShopBd.Core.Data;

namespace WxShopBd.App;

public enum TalentExportScope { All, WithContactInfo }

/// <summary>把达人库导出为 .xlsx。</summary>
public static class TalentExport
{
    /// <summary>有微信、电话或联系备注的达人数。</summary>
    public static int CountWithContact(AppDatabase db) => new TalentStore(db).CountWithContact();

    public static int WriteXlsx(AppDatabase db, string path, TalentExportScope scope, CancellationToken ct) =>
        throw new NotImplementedException("[tabs]");
}
