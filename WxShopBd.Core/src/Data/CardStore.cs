/*
 * Keeps a local list of name cards keyed by trimmed nickname: Sync upserts a captured list inside
 * one transaction and reports how many rows were new and how many were changed, while List, Delete
 * and Count read or edit the table directly. NameCard is the row shape used for both input and
 * output.
 */
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Data;

/// <summary>
/// Sync ignores Id and matches only on Nickname.
/// </summary>
public sealed class NameCard
{
    public long Id { get; set; }
    public string? HeadImg { get; set; }
    public string Nickname { get; set; } = "";
    public string CapturedAt { get; set; } = "";
}

/// <summary>
/// 同事名片本地库。数据源是焦点号会话台「同事名片」弹窗。
/// 只存昵称与头像；发名片由用户在会话台明确触发，软件不自动发。
/// </summary>
public sealed class CardStore
{
    private readonly AppDatabase _db;
    public CardStore(AppDatabase db) => _db = db;

    public List<NameCard> List()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Sorted by SQLite's default binary comparison, so the order follows character codes, not
        // a locale.
        cmd.CommandText = "SELECT id,nickname,head_img,captured_at FROM name_cards ORDER BY nickname";
        var list = new List<NameCard>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new NameCard
            {
                Id = r.GetInt64(0),
                Nickname = r.GetString(1),
                HeadImg = r.IsDBNull(2) ? null : r.GetString(2),
                CapturedAt = r.GetString(3),
            });
        return list;
    }

    /// <summary>
    /// 把抓到的同事列表同步进本地库（按 nickname 新增或更新）。返回 (新增, 更新) 数。
    /// </summary>
    public (int added, int updated) Sync(IEnumerable<NameCard> cards)
    {
        var added = 0; var updated = 0;
        using var c = _db.OpenConnection();
        // One transaction for the whole batch: if any row fails, nothing from this call is kept.
        using var tx = c.BeginTransaction();
        foreach (var card in cards)
        {
            // Blank nicknames are skipped and counted in neither total.
            if (string.IsNullOrWhiteSpace(card.Nickname)) continue;
            using var cmd = c.CreateCommand();
            // An update overwrites head_img even with NULL and stamps captured_at with the current
            // time; cards missing from the input stay in the table.
            cmd.CommandText = """
                INSERT INTO name_cards(nickname, head_img, captured_at) VALUES(@n,@h,@t)
                ON CONFLICT(nickname) DO UPDATE SET head_img=@h, captured_at=@t
                """;
            cmd.Parameters.AddWithValue("@n", card.Nickname.Trim());
            cmd.Parameters.AddWithValue("@h", (object?)card.HeadImg ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@t", TimeScope.NowIso());
            // 先查是否已存在（决定计数归属）
            var exists = ExistsByNickname(c, card.Nickname.Trim());
            // The existence check must come before the upsert, because afterwards the row always
            // exists and every card would count as updated. Example on an empty table with "A",
            // "A", " B": A is added, the second A updated, B added, giving (2, 1).
            cmd.ExecuteNonQuery();
            if (exists) updated++; else added++;
        }
        tx.Commit();
        return (added, updated);
    }

    private static bool ExistsByNickname(SqliteConnection c, string nickname)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM name_cards WHERE nickname=@n LIMIT 1";
        cmd.Parameters.AddWithValue("@n", nickname);
        return cmd.ExecuteScalar() is not null;
    }

    public void Delete(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM name_cards WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public int Count()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM name_cards";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }
}
