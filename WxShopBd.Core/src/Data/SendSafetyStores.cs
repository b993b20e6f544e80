/*
 * Records outgoing send steps in SQLite so that each step key is begun at most once and each
 * talent has at most one step in flight, and decides whether a talent was already sent to. Callers
 * build a key with Key, check Inspect, claim the step with TryBegin, send, then call Confirm.
 * SentHistoryStore reuses the same table, copies talents.sent_at into legacy_sent_at once, and
 * combines both sources into a skip reason for all shops or for the current shop.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WxShopBd.Core.Domain;

namespace WxShopBd.Core.Data;

public sealed class SendStepStore
{
    private readonly AppDatabase _db;
    public SendStepStore(AppDatabase db) { _db = db; using var c = db.OpenConnection(); using var cm = c.CreateCommand();
        cm.CommandText = """
CREATE TABLE IF NOT EXISTS bd_send_steps (
 step_key TEXT PRIMARY KEY, talent_appid TEXT NOT NULL, room_id TEXT NOT NULL,
 flow_id INTEGER NOT NULL, step_id INTEGER NOT NULL, payload_hash TEXT NOT NULL,
 state TEXT NOT NULL CHECK(state IN ('InFlight','Confirmed')), updated_at TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_bd_send_pending ON bd_send_steps(talent_appid,state);
""";
        cm.ExecuteNonQuery();
        // run_id and shop_id are not in the CREATE TABLE, so they come from here, and these calls
        // must run before the indexes below that name those columns.
        AppDatabase.EnsureColumn(c, "bd_send_steps", "run_id", "TEXT");
        AppDatabase.EnsureColumn(c, "bd_send_steps", "shop_id", "TEXT");
        using var migrate = c.CreateCommand(); migrate.CommandText = "CREATE INDEX IF NOT EXISTS ix_bd_send_run ON bd_send_steps(run_id,state,talent_appid);\nCREATE INDEX IF NOT EXISTS ix_bd_send_shop ON bd_send_steps(talent_appid,shop_id,state);"; migrate.ExecuteNonQuery(); }
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string PayloadHash(string payload) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    /// <summary>
    /// The fields are serialized as a JSON array and hashed, e.g. ["a",1,2,"k","h"]. A blank shopId
    /// gives the five-element form that Inspect accepts as legacyKey. A shop id is placed first, so
    /// the same step in two shops gets two keys.
    /// </summary>
    public static string Key(string appid, long flowId, long stepId, string kind, string payloadHash, string? shopId = null) =>
        PayloadHash(JsonSerializer.Serialize(string.IsNullOrWhiteSpace(shopId)
            ? new object[] { appid, flowId, stepId, kind, payloadHash }
            : new object[] { shopId, appid, flowId, stepId, kind, payloadHash }));
    /// <summary>
    /// True if any step for the talent is InFlight, whatever its key.
    /// </summary>
    public bool HasPending(string appid) { using var c = _db.OpenConnection(); using var cm = c.CreateCommand(); cm.CommandText = "SELECT EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND state='InFlight')"; cm.Parameters.AddWithValue("$a", appid); return Convert.ToInt64(cm.ExecuteScalar()) != 0; }
    public SendStepDecision Inspect(string key, string appid, string? legacyKey = null) { using var c = _db.OpenConnection(); using var cm = c.CreateCommand();
        // An InFlight step for the talent wins with 2. Otherwise 1 means this key, or the legacy
        // key on a row with no shop, is Confirmed, and 0 means neither. A null legacyKey binds
        // NULL, which never equals step_key. The integer is cast straight to SendStepDecision.
        cm.CommandText = "SELECT CASE\n WHEN EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND state='InFlight') THEN 2\n WHEN EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND state='Confirmed'\n   AND (step_key=$k OR (step_key=$legacy AND (shop_id IS NULL OR shop_id='')))) THEN 1\n ELSE 0 END";
        cm.Parameters.AddWithValue("$a", appid); cm.Parameters.AddWithValue("$k", key); cm.Parameters.AddWithValue("$legacy", (object?)legacyKey ?? DBNull.Value); return (SendStepDecision)Convert.ToInt32(cm.ExecuteScalar()); }
    public bool TryBegin(string key, string appid, string room, long flowId, long stepId, string payloadHash, string? runId = null, string? shopId = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(appid);
        ArgumentException.ThrowIfNullOrWhiteSpace(room);
        using var c = _db.OpenConnection(); using var cm = c.CreateCommand();
        // The insert happens only if the talent has no InFlight step and the key is new. Either
        // guard yields zero rows, so the method returns false, including for a key that is already
        // Confirmed.
        cm.CommandText = "INSERT INTO bd_send_steps(step_key,talent_appid,room_id,flow_id,step_id,payload_hash,state,updated_at,run_id,shop_id)\nSELECT $k,$a,$r,$f,$s,$h,'InFlight',$at,$run,$shop\nWHERE NOT EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND state='InFlight')\nON CONFLICT(step_key) DO NOTHING";
        cm.Parameters.AddWithValue("$k", key); cm.Parameters.AddWithValue("$a", appid); cm.Parameters.AddWithValue("$r", room); cm.Parameters.AddWithValue("$f", flowId); cm.Parameters.AddWithValue("$s", stepId); cm.Parameters.AddWithValue("$h", payloadHash);
        cm.Parameters.AddWithValue("$run", (object?)runId ?? DBNull.Value);
        // A blank shop is stored as NULL, which the legacy checks treat as shopless.
        cm.Parameters.AddWithValue("$shop", string.IsNullOrWhiteSpace(shopId) ? DBNull.Value : shopId);
        cm.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        return cm.ExecuteNonQuery() == 1; }
    /// <summary>
    /// Only an InFlight row moves to Confirmed. An unknown or already confirmed key updates nothing
    /// and throws, halting the caller's later steps.
    /// </summary>
    public void Confirm(string key) { using var c = _db.OpenConnection(); using var cm = c.CreateCommand(); cm.CommandText = "UPDATE bd_send_steps SET state='Confirmed',updated_at=$at WHERE step_key=$k AND state='InFlight'"; cm.Parameters.AddWithValue("$k", key); cm.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O")); if (cm.ExecuteNonQuery() != 1) throw new InvalidOperationException("发送确认无法写入步骤记录，已停止后续操作"); }
}

public sealed class SentHistoryStore
{
    private readonly AppDatabase _db;
    /// <summary>
    /// A settings row under this key marks the one-time legacy snapshot as done.
    /// </summary>
    private const string LegacySnapshotKey = "migration.sent_history.legacy_sent_at.v1";
    /// <summary>
    /// Constructing SendStepStore ensures bd_send_steps exists before any query here.
    /// </summary>
    public SentHistoryStore(AppDatabase db) { _db = db; _ = new SendStepStore(db); using var c = db.OpenConnection(); AppDatabase.EnsureColumn(c, "talents", "legacy_sent_at", "TEXT");
        using var tx = c.BeginTransaction();
        using (var claim = c.CreateCommand()) { claim.Transaction = tx; claim.CommandText = "INSERT INTO settings(key,value) VALUES($key,'1') ON CONFLICT(key) DO NOTHING"; claim.Parameters.AddWithValue("$key", LegacySnapshotKey);
            // The claim insert affects one row only on its first run, so sent_at is copied once.
            // The claim and the copy commit together in the same transaction.
            if (claim.ExecuteNonQuery() == 1) { using var cm = c.CreateCommand(); cm.Transaction = tx; cm.CommandText = "UPDATE talents SET legacy_sent_at=sent_at"; cm.ExecuteNonQuery(); } }
        tx.Commit(); }
    /// <summary>
    /// AllShops returns a reason if sent_at is non-empty or any step is Confirmed. CurrentShop
    /// checks this shop's confirmed steps first, then, if includeLegacy is set, the legacy snapshot
    /// or confirmed shopless steps.
    /// </summary>
    public string? GetSkipReason(string appid, SentSkipScope scope, string? shopId, bool includeLegacy = true) {
        if (scope is not (SentSkipScope.AllShops or SentSkipScope.CurrentShop)) throw new ArgumentOutOfRangeException(nameof(scope));
        if (scope == SentSkipScope.CurrentShop) ArgumentException.ThrowIfNullOrWhiteSpace(shopId);
        // A blank appid returns null without querying.
        if (string.IsNullOrWhiteSpace(appid)) return null; using var c = _db.OpenConnection(); using var cm = c.CreateCommand();
        cm.CommandText = scope == SentSkipScope.AllShops
            ? "SELECT CASE WHEN\n EXISTS(SELECT 1 FROM talents WHERE talent_appid=$a AND sent_at IS NOT NULL AND sent_at<>'') OR\n EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND state='Confirmed')\n THEN 1 ELSE 0 END"
            : "SELECT CASE\n WHEN EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND shop_id=$shop AND state='Confirmed') THEN 2\n WHEN $legacy=1 AND (\n   EXISTS(SELECT 1 FROM talents WHERE talent_appid=$a AND legacy_sent_at IS NOT NULL AND legacy_sent_at<>'') OR\n   EXISTS(SELECT 1 FROM bd_send_steps WHERE talent_appid=$a AND (shop_id IS NULL OR shop_id='') AND state='Confirmed')) THEN 3\n ELSE 0 END";
        cm.Parameters.AddWithValue("$a", appid);
        if (scope == SentSkipScope.CurrentShop) { cm.Parameters.AddWithValue("$shop", shopId!); cm.Parameters.AddWithValue("$legacy", includeLegacy ? 1 : 0); }
        return Convert.ToInt32(cm.ExecuteScalar()) switch { 1 => "已发送过（本机所有店铺）", 2 => "已发送过（当前店铺）", 3 => "已发送过（历史店铺未知）", _ => null }; }
}
