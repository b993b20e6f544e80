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
}
