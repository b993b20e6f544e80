namespace WxShopBd.Core.Data;

/// <summary>materials 表的一行（文件素材）。</summary>
public sealed class MaterialItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int SortNo { get; set; }
}

/// <summary>文件素材库。</summary>
public sealed class MaterialStore
{
    private readonly AppDatabase _db;
    public MaterialStore(AppDatabase db) => _db = db;

    public List<MaterialItem> List()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,title,file_path,sort_no FROM materials ORDER BY sort_no, id";
        var list = new List<MaterialItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MaterialItem { Id = r.GetInt64(0), Title = r.GetString(1), FilePath = r.GetString(2), SortNo = r.GetInt32(3) });
        return list;
    }
}
