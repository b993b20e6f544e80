/*
 * Stores scripts, each a titled text body. Every method opens its own connection from AppDatabase
 * and runs a single statement, so there is no shared state or call order. List sorts by sort_no
 * and then by id, so rows with the same sort number come in id order.
 */
namespace WxShopBd.Core.Data;

/// <summary>scripts 表的一行（话术）。</summary>
public sealed class ScriptItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public int SortNo { get; set; }
}

/// <summary>话术库。</summary>
public sealed class ScriptStore
{
    private readonly AppDatabase _db;
    public ScriptStore(AppDatabase db) => _db = db;

    public List<ScriptItem> List()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id,title,body,sort_no FROM scripts ORDER BY sort_no, id";
        var list = new List<ScriptItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ScriptItem { Id = r.GetInt64(0), Title = r.GetString(1), Body = r.GetString(2), SortNo = r.GetInt32(3) });
        return list;
    }

    /// <summary>新增一条话术，返回 id。</summary>
    public long Add(string title, string body)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // created_at and updated_at get the same @now text, and sort_no is not set here. The
        // SELECT after the insert returns the new rowid from the same command, read as long.
        cmd.CommandText = "INSERT INTO scripts(title,body,created_at,updated_at) VALUES(@title,@body,@now,@now); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@body", body);
        cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
        return (long)cmd.ExecuteScalar()!;
    }

    public void Update(long id, string title, string body)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE scripts SET title=@title, body=@body, updated_at=@now WHERE id=@id";
        cmd.Parameters.AddWithValue("@title", title);
        cmd.Parameters.AddWithValue("@body", body);
        cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting an id that has no row affects nothing and does not throw.
    /// </summary>
    public void Delete(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM scripts WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
