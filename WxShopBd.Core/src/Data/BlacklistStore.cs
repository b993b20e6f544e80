/*
 * Stores blacklist rules in their own table and hands them out as a matcher: Add writes one rule,
 * AddMany repeats Add per value, List reads every row back, and LoadMatcher builds a
 * BlacklistMatcher from that list. Rules are unique per pair of kind text and value, so one value
 * may exist once under each kind.
 */
using WxShopBd.Core.Text;

namespace WxShopBd.Core.Data;

/// <summary>
/// 黑名单规则库（用户要求：要能【提前】设黑名单，而不是只能对已出现的达人右键拉黑）。
///
/// 独立成表而不是只改 talents.blacklisted：提前设黑名单时达人往往还没被采集过，
/// 只有一条规则，不可能去碰 talents 行。
/// </summary>
public sealed class BlacklistStore
{
    private readonly AppDatabase _db;
    public BlacklistStore(AppDatabase db) => _db = db;

    /// <summary>
    /// Any enum value other than Appid or Nickname is saved as KEYWORD.
    /// </summary>
    private static string KindText(BlacklistKind kind) => kind switch
    {
        BlacklistKind.Appid => "APPID",
        BlacklistKind.Nickname => "NICK",
        _ => "KEYWORD",
    };

    /// <summary>
    /// Reverse of KindText; stored text it does not know reads back as Keyword rather than
    /// throwing.
    /// </summary>
    private static BlacklistKind ParseKind(string s) => s switch
    {
        "APPID" => BlacklistKind.Appid,
        "NICK" => BlacklistKind.Nickname,
        _ => BlacklistKind.Keyword,
    };

    /// <summary>新增一条规则。UNIQUE(kind,value)，已存在则跳过。返回是否新增成功。</summary>
    public bool Add(BlacklistKind kind, string value, string? note = null)
    {
        // Null and surrounding spaces are removed first, so " abc " and "abc" are the same rule,
        // and a blank value returns false without opening a connection.
        value = (value ?? "").Trim();
        if (value.Length == 0) return false;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO blacklist (kind, value, note, created_at) VALUES (@k,@v,@n,@t)";
        cmd.Parameters.AddWithValue("@k", KindText(kind));
        cmd.Parameters.AddWithValue("@v", value);
        cmd.Parameters.AddWithValue("@n", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", WxShopBd.Core.Time.TimeScope.NowIso());
        // INSERT OR IGNORE changes 0 rows when the (kind, value) pair already exists, so a repeat
        // returns false instead of throwing.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>批量新增。返回成功条数。</summary>
    public int AddMany(BlacklistKind kind, IEnumerable<string> values, string? note = null)
    {
        var n = 0;
        // Each value goes through Add on its own connection with no shared transaction, so rows
        // written before a failure stay. Example: "a", " a", "" under one kind returns 1.
        foreach (var v in values) if (Add(kind, v, note)) n++;
        return n;
    }

    public void Remove(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM blacklist WHERE id=@i";
        cmd.Parameters.AddWithValue("@i", id);
        cmd.ExecuteNonQuery();
    }

    public List<BlacklistRule> List()
    {
        var list = new List<BlacklistRule>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Newest rule first, as AUTOINCREMENT ids only grow.
        cmd.CommandText = "SELECT id, kind, value, note, created_at FROM blacklist ORDER BY id DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BlacklistRule(r.GetInt64(0), ParseKind(r.GetString(1)), r.GetString(2),
                                       r.IsDBNull(3) ? null : r.GetString(3),
                                       r.IsDBNull(4) ? "" : r.GetString(4)));
        return list;
    }

    public int Count()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM blacklist";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    /// <summary>读出当前规则 → 纯函数匹配器。</summary>
    public BlacklistMatcher LoadMatcher() => new(List());
}
