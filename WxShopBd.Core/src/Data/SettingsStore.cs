/*
 * Reads and writes single text values in the settings table by key, with one connection per call.
 */
namespace WxShopBd.Core.Data;

/// <summary>settings 表的键值读写。</summary>
public sealed class SettingsStore
{
    private readonly AppDatabase _db;
    public SettingsStore(AppDatabase db) => _db = db;

    /// <summary>没有这个键时为 null。</summary>
    public string? Get(string key)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key=@k";
        cmd.Parameters.AddWithValue("@k", key);
        // Returns null both for a missing key and for a stored NULL, because DBNull is not a
        // string. Set(key, null) therefore reads back the same as a missing key.
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string key, string? value)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO settings(key,value) VALUES(@k,@v) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
}
