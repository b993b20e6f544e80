/*
 * Keeps an upload queue in the sync_queue table. Records are inserted inside the caller's
 * transaction, handed out in batches marked with a batch_id, and after a push either deleted or
 * released for retry. NextBatch and Apply work as a pair: a batch that was taken must be passed to
 * Apply with its push result, or the next NextBatch returns that same batch again. Each public
 * method runs in one transaction on its own connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Data;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Cloud;

/// <summary>sync_queue：采集时入队，后台攒批推送。</summary>
public sealed class SyncQueueStore
{
    /// <summary>ClientId 是队列行号；Payload 是一个完整的 JSON 值，原样拼进上传请求。</summary>
    public sealed record Item(string ClientId, string Payload);
    public sealed record Batch(string BatchId, IReadOnlyList<Item> Items);

    private readonly AppDatabase _db;
    public SyncQueueStore(AppDatabase db) => _db = db;

    /// <summary>在调用方的事务里入队一条上传记录；不去重（AppDatabase 的约定）。</summary>
    internal static void Enqueue(SqliteConnection c, SqliteTransaction? tx, string appid, string payloadJson)
    {
        // A blank appid throws before anything is written.
        ArgumentException.ThrowIfNullOrWhiteSpace(appid);
        using var cmd = c.CreateCommand();
        // tx may be null, in which case the insert runs outside any transaction.
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO sync_queue(appid,payload,created_at) VALUES(@a,@p,@t)";
        cmd.Parameters.AddWithValue("@a", appid);
        cmd.Parameters.AddWithValue("@p", payloadJson);
        cmd.Parameters.AddWithValue("@t", TimeScope.NowIso());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// 取下一批（最多 max 条）；队列空时为 null。取出后没有应用结果的一批（推送中途程序关闭）
    /// 带着同一个 BatchId 先再次取出。
    /// </summary>
    public Batch? NextBatch(int max)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(max);
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        string? batchId;
        using (var open = c.CreateCommand())
        {
            open.Transaction = tx;
            // A row still holding a batch_id belongs to an unfinished batch; the one with the
            // lowest id is resumed first.
            open.CommandText = "SELECT batch_id FROM sync_queue WHERE batch_id IS NOT NULL ORDER BY id LIMIT 1";
            batchId = open.ExecuteScalar() as string;
        }
        if (batchId is null)
        {
            batchId = Guid.NewGuid().ToString("N");
            using var claim = c.CreateCommand();
            claim.Transaction = tx;
            // Fewer tries first, so a record the server keeps refusing does not hold back new ones.
            claim.CommandText = """
                UPDATE sync_queue SET batch_id=@b
                WHERE id IN (SELECT id FROM sync_queue WHERE batch_id IS NULL ORDER BY tries, id LIMIT @n)
                """;
            claim.Parameters.AddWithValue("@b", batchId);
            claim.Parameters.AddWithValue("@n", max);
            // Zero rows claimed means the queue is empty. Returning here disposes the transaction
            // without committing, so nothing changes.
            if (claim.ExecuteNonQuery() == 0) return null;
        }
        var items = new List<Item>();
        using (var read = c.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT id, payload FROM sync_queue WHERE batch_id=@b ORDER BY id";
            read.Parameters.AddWithValue("@b", batchId);
            using var r = read.ExecuteReader();
            while (r.Read())
                items.Add(new Item(r.GetInt64(0).ToString(CultureInfo.InvariantCulture), r.GetString(1)));
        }
        // The commit makes the claim durable, so a restart resumes this batch.
        tx.Commit();
        return new Batch(batchId, items);
    }

    /// <summary>
    /// 应用上传结果：成功结果列出的 ClientId 离开队列；批内其余记录 tries+1、记下 last_err，并退回队列等下一批。
    /// 失败结果（如会话失效）也会列出整批 ClientId，这些记录留待重试。
    /// </summary>
    public void Apply(Batch batch, CloudClient.PushResult result)
    {
        // For a failed result done stays empty, so every item goes back to the queue. For a
        // success with null ClientIds, every item is likewise retried.
        var done = new HashSet<string>(result.Ok ? result.ClientIds ?? [] : [], StringComparer.Ordinal);
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        foreach (var item in batch.Items)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Both statements also match batch_id, so a row that has already been released or
            // claimed by another batch is left alone.
            cmd.CommandText = done.Contains(item.ClientId)
                ? "DELETE FROM sync_queue WHERE id=@id AND batch_id=@b"
                : "UPDATE sync_queue SET tries=tries+1, last_err=@e, batch_id=NULL WHERE id=@id AND batch_id=@b";
            cmd.Parameters.AddWithValue("@id", long.Parse(item.ClientId, CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@b", batch.BatchId);
            // result.Message becomes last_err on every row that is retried.
            cmd.Parameters.AddWithValue("@e", result.Message ?? "");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
