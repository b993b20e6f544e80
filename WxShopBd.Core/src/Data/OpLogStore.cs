/*
 * Writes and reads the op_logs table. Add appends one entry stamped with the current UTC time, and
 * Recent reads the newest entries back as OpLog objects.
 */
using WxShopBd.Core.Domain;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Data;

/// <summary>操作日志（op_logs）。</summary>
public sealed class OpLogStore
{
    private readonly AppDatabase _db;
    public OpLogStore(AppDatabase db) => _db = db;

    public void Add(string category, string? target, bool ok, string detail)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO op_logs(at_utc,category,target,ok,detail) VALUES(@at,@c,@t,@ok,@d)";
        cmd.Parameters.AddWithValue("@at", TimeScope.NowIso());
        cmd.Parameters.AddWithValue("@c", category);
        // A null target is stored as SQL NULL, and Recent reads it back as null. The ok flag is
        // stored as 1 or 0 and read back as nonzero.
        cmd.Parameters.AddWithValue("@t", (object?)target ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ok", ok ? 1 : 0);
        cmd.Parameters.AddWithValue("@d", detail);
        cmd.ExecuteNonQuery();
    }

    /// <summary>最新的在前。</summary>
    public List<OpLog> Recent(int limit)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Rows are ordered by id, not by at_utc. In SQLite a negative @n returns every row.
        cmd.CommandText = "SELECT id,at_utc,category,target,ok,detail FROM op_logs ORDER BY id DESC LIMIT @n";
        cmd.Parameters.AddWithValue("@n", limit);
        var list = new List<OpLog>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new OpLog
            {
                Id = r.GetInt64(0), AtUtc = r.GetString(1), Category = r.GetString(2),
                Target = r.IsDBNull(3) ? null : r.GetString(3), Ok = r.GetInt64(4) != 0,
                Detail = r.IsDBNull(5) ? "" : r.GetString(5),
            });
        return list;
    }
}
