/*
 * Stores file materials as rows that keep only a title and a path on disk. Each method opens its
 * own connection from AppDatabase and runs one statement, so calls share no state and need no set
 * order. List returns rows by sort_no, and rows with the same sort_no come in id order.
 */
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

    /// <summary>新增一条文件素材（只记路径，不复制文件），返回 id。</summary>
    public long Add(string title, string filePath)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The insert does not set sort_no, and both timestamps get the same @now text. The SELECT
        // after it returns the new rowid from the same command, and SQLite gives that back as a
        // 64-bit integer, which is why it is cast to long.
        cmd.CommandText = "INSERT INTO materials(title,file_path,created_at,updated_at) VALUES(@title,@path,@now,@now); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@path", filePath);
        cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Rewrites title, path and updated_at for one id. An id that has no row changes nothing and
    /// raises no error.
    /// </summary>
    public void Update(long id, string title, string filePath)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE materials SET title=@title, file_path=@path, updated_at=@now WHERE id=@id";
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@path", filePath);
        cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM materials WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
