using WxShopBd.Core.Data;

namespace WxShopBd.Core.Cloud;

/// <summary>sync_queue：采集时入队，后台攒批推送。</summary>
public sealed class SyncQueueStore
{
    public sealed record Item(string ClientId, string Payload);
    public sealed record Batch(string BatchId, IReadOnlyList<Item> Items);

    private readonly AppDatabase _db;
    public SyncQueueStore(AppDatabase db) => _db = db;
}
