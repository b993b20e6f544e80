/*
 * Records contact details collected for creators per shop and counts them per shop and local day.
 * The constructor creates the event and shop-name tables if they are missing, so it must run
 * before any other call. RecordCollectedContact saves, in one transaction, the contact on the
 * creator row, one event row, the shop name and an upload queue record. ReadCollectedByShopAndDay
 * groups those event rows by shop and local day and counts distinct creators.
 */
using System.Globalization;
using System.Text.Json;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Tasks;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Data;

/// <summary>账号维度统计：按店铺记录采集到的联系方式，并记住店铺名称。</summary>
public sealed class AccountStatisticsStore
{
    private readonly AppDatabase _db;

    public AccountStatisticsStore(AppDatabase db)
    {
        _db = db;
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        // event_id is the primary key, so inserting a repeated event later changes nothing.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS bd_contact_collection_events (
              event_id         TEXT PRIMARY KEY,
              shop_id          TEXT NOT NULL,
              talent_appid     TEXT NOT NULL,
              collected_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_bd_contact_events_shop ON bd_contact_collection_events(shop_id, collected_at_utc);
            CREATE TABLE IF NOT EXISTS bd_account_names (
              shop_id TEXT PRIMARY KEY,
              name    TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// 记录一次采集到的联系方式（一个事务）：补达人的联系方式列、按 eventId 记一次采集事件、记住店铺名、
    /// 排一条上传记录。返回该事件是否是新的。
    /// </summary>
    public bool RecordCollectedContact(long talentId, string? wechatId, string? phone, string? note,
        string eventId, string shopId, string shopName, DateTimeOffset? at)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        ArgumentException.ThrowIfNullOrWhiteSpace(shopId);
        // A given time is stored as round-trip UTC text; when none is given, TimeScope.NowIso is
        // used.
        var collectedAt = at is { } time ? time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : TimeScope.NowIso();
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        string appid, nickname;
        using (var talent = c.CreateCommand())
        {
            talent.Transaction = tx;
            talent.CommandText = "SELECT talent_appid, nickname FROM talents WHERE id=@id";
            talent.Parameters.AddWithValue("@id", talentId);
            using var r = talent.ExecuteReader();
            // A missing creator throws before anything is written, and the uncommitted transaction
            // is then disposed.
            if (!r.Read()) throw new InvalidOperationException("达人记录不存在，联系方式未保存");
            appid = r.GetString(0); nickname = r.GetString(1);
        }
        // TalentStore.UpdateContact's update, run here so that the contact, its event and its
        // upload record are saved in one transaction.
        Execute("""
            UPDATE talents SET
              wechat_id    = COALESCE(NULLIF(@w,''), wechat_id),
              phone        = COALESCE(NULLIF(@p,''), phone),
              contact_note = COALESCE(NULLIF(@n,''), contact_note),
              contact_got_at = @t, updated_at = @t
            WHERE id=@id
            """, ("@w", wechatId ?? ""), ("@p", phone ?? ""), ("@n", note ?? ""), ("@t", TimeScope.NowIso()), ("@id", talentId));
        // INSERT OR IGNORE affects one row only when eventId is new, and that decides the return
        // value.
        var isNew = Execute("""
            INSERT OR IGNORE INTO bd_contact_collection_events(event_id, shop_id, talent_appid, collected_at_utc)
            VALUES(@e, @s, @a, @t)
            """, ("@e", eventId), ("@s", shopId), ("@a", appid), ("@t", collectedAt)) == 1;
        // A blank name keeps the one already known; the latest non-blank name wins.
        if (!string.IsNullOrWhiteSpace(shopName))
            Execute("INSERT INTO bd_account_names(shop_id, name) VALUES(@s, @n) ON CONFLICT(shop_id) DO UPDATE SET name=excluded.name",
                ("@s", shopId), ("@n", shopName.Trim()));
        // The server merges records by appid + srcAt, so a repeated event is queued again.
        SyncQueueStore.Enqueue(c, tx, appid, JsonSerializer.Serialize(new
        {
            appid, nickname, wechatId, phone, note, shopId, shopName, eventId, srcAt = collectedAt,
        }));
        tx.Commit();
        return isNew;

        // This local helper uses c and tx, so every statement joins the one transaction. It
        // returns the number of rows affected.
        int Execute(string sql, params (string Name, object Value)[] args)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>近 days 天（本机日期）每店每天采集到联系方式的达人数，新的在前。</summary>
    public IReadOnlyList<CollectedContactDay> ReadCollectedByShopAndDay(int days)
    {
        // Zero or negative days gives an empty list.
        if (days <= 0) return [];
        var today = DailyTaskClock.Day(DateTimeOffset.Now);
        // first is the oldest local day included. For example, days 7 with today the 10th gives
        // the 4th.
        var first = today.AddDays(1 - days);
        var talents = new Dictionary<(string Shop, DateOnly Day), (string Name, HashSet<string> Appids)>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The text bound only trims the scan (a day of margin); the local day decides below.
        cmd.CommandText = """
            SELECT e.shop_id, COALESCE(n.name, e.shop_id), e.talent_appid, e.collected_at_utc
            FROM bd_contact_collection_events e LEFT JOIN bd_account_names n ON n.shop_id=e.shop_id
            WHERE e.collected_at_utc >= @from
            """;
        // The lower bound is the start of the first day, moved back one more day and written in
        // UTC; the comparison is done on text.
        cmd.Parameters.AddWithValue("@from", DailyTaskClock.Start(first).AddDays(-1).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Rows whose time cannot be parsed are skipped.
            if (TimeScope.Parse(r.GetString(3)) is not { } collected) continue;
            var day = DailyTaskClock.Day(collected);
            if (day < first || day > today) continue;
            var key = (r.GetString(0), day);
            // The shop name comes from the first row seen for each shop and day key.
            if (!talents.TryGetValue(key, out var entry))
                talents[key] = entry = (r.GetString(1), new HashSet<string>(StringComparer.Ordinal));
            // The set counts a creator once per shop and day, however many events that creator
            // has.
            entry.Appids.Add(r.GetString(2));
        }
        // Sorted newest day first, then by shop name in ordinal order.
        return talents
            .OrderByDescending(p => p.Key.Day).ThenBy(p => p.Value.Name, StringComparer.Ordinal)
            .Select(p => new CollectedContactDay(p.Key.Shop, p.Value.Name, p.Key.Day.ToString(), p.Value.Appids.Count))
            .ToList();
    }
}

/// <summary>一家店一天（本机日期 yyyy-MM-dd）采集到联系方式的达人数。</summary>
public sealed record CollectedContactDay(string ShopId, string ShopName, string Day, int Contacts);
