/*
 * Binds a shop name to a one-step send flow whose step sends a script, recorded in an extra table
 * the constructor creates. Save returns the given flow when its script body already equals the new
 * text, otherwise it writes a new script, flow, step and binding in one transaction; GetText reads
 * the body back through SendFlowStore and ScriptStore. Earlier flows are not removed when a new
 * one is made.
 */
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Data;

/// <summary>
/// 每日专属话术模块表：保存店铺名称到软件内部发送序列的绑定。
/// 它不是微信页面缓存，也不记录发送成功状态。
/// </summary>
public sealed class DailyShopMessageStore
{
    private readonly AppDatabase _db;

    public DailyShopMessageStore(AppDatabase db)
    {
        _db = db;
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS bd_daily_shop_messages (
              flow_id INTEGER PRIMARY KEY REFERENCES send_flows(id) ON DELETE CASCADE,
              shop_name TEXT NOT NULL COLLATE BINARY,
              script_id INTEGER NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>读取当前模板文本；非每日专属模板时返回 null。</summary>
    public string? GetText(long? flowId)
    {
        if (flowId is null)
            return null;
        var flow = new SendFlowStore(_db).List().SingleOrDefault(f => f.Id == flowId);
        // A missing flow makes flow?.Steps.Count null, which fails this check and returns null; a
        // missing script below also yields null.
        if (flow?.Steps.Count != 1 || flow.Steps[0].Kind != SendStepKind.Text)
            return null;
        return new ScriptStore(_db).List().SingleOrDefault(s => s.Id == flow.Steps[0].RefId)?.Body;
    }

    /// <summary>正文未变则复用当前模板，否则新建一套模板。</summary>
    public long Save(string shopName, string body, long? currentFlowId = null)
    {
        if (string.IsNullOrWhiteSpace(shopName))
            throw new ArgumentException("店铺名称不能为空", nameof(shopName));
        if (string.IsNullOrWhiteSpace(body))
            throw new ArgumentException("专属话术不能为空", nameof(body));

        shopName = shopName.Trim();
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        // Runs SQL inside the transaction and casts the first value to long, so every statement
        // passed to it ends with a SELECT giving an integer.
        long Scalar(string sql, params (string, object)[] parameters)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx; cmd.CommandText = sql;
            foreach (var (n, v) in parameters) cmd.Parameters.AddWithValue(n, v);
            return (long)cmd.ExecuteScalar()!;
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
                SELECT p.flow_id FROM send_flow_steps p
                JOIN send_flows f ON f.id=p.flow_id
                JOIN scripts s ON s.id=p.ref_id
                WHERE p.flow_id=@id AND s.body=@body
                  AND p.kind='Text' AND p.step_no=1
                  AND (SELECT COUNT(*) FROM send_flow_steps WHERE flow_id=p.flow_id)=1;
                """;
            // With no currentFlowId the parameter is NULL, flow_id=NULL is never true, and a new
            // template is always created.
            cmd.Parameters.AddWithValue("@id", (object?)currentFlowId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@body", body);
            // Reuse needs exactly one step, numbered 1, of kind Text, whose script body equals
            // body exactly; shopName is not compared, so changing only the shop name returns the
            // old id and leaves the stored shop_name unchanged.
            if (cmd.ExecuteScalar() is long sameId)
            {
                tx.Commit();
                return sameId;
            }
        }
        var title = $"每日专属｜{shopName}";
        var now = TimeScope.NowIso();
        // The script id is needed by the step and the binding, and the flow id by both as well,
        // hence this insert order. Example: shop " Tea " gives the title 每日专属｜Tea.
        var scriptId = Scalar("INSERT INTO scripts(title,body,created_at,updated_at) VALUES(@title,@body,@now,@now); SELECT last_insert_rowid();",
            ("@title", title), ("@body", body), ("@now", now));
        var flowId = Scalar("INSERT INTO send_flows(name,created_at,updated_at) VALUES(@title,@now,@now); SELECT last_insert_rowid();",
            ("@title", title), ("@now", now));
        Scalar("INSERT INTO send_flow_steps(flow_id,step_no,kind,ref_id) VALUES(@flow,1,'Text',@script); SELECT last_insert_rowid();",
            ("@flow", flowId), ("@script", scriptId));
        Scalar("""
            INSERT INTO bd_daily_shop_messages(flow_id,shop_name,script_id)
            VALUES(@flow,@shop,@script); SELECT last_insert_rowid();
            """, ("@flow", flowId), ("@shop", shopName), ("@script", scriptId));
        // An exception before this commit leaves none of the four inserts in place once the
        // transaction is disposed.
        tx.Commit();
        return flowId;
    }
}
