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

    public bool RecordCollectedContact(long talentId, string? wechatId, string? phone, string? note,
        string eventId, string shopId, string shopName, DateTimeOffset? at) => throw new NotImplementedException("[core-stores]");

    /// <summary>近 days 天（本机日期）每店每天采集到联系方式的达人数，新的在前。</summary>
    public IReadOnlyList<CollectedContactDay> ReadCollectedByShopAndDay(int days) => throw new NotImplementedException("[core-stores]");
}

/// <summary>一家店一天（本机日期 yyyy-MM-dd）采集到联系方式的达人数。</summary>
public sealed record CollectedContactDay(string ShopId, string ShopName, string Day, int Contacts);
