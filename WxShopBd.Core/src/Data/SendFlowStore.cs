/*
 * Stores send flows, each a named list of steps kept in send_flow_steps. List reads all flows and
 * then all steps over one connection and attaches each step to its flow. Add and Update each run
 * in one transaction and share WriteSteps. WriteSteps numbers the steps 1..n in list order,
 * updates a row in place when the step's Id is already a row of the flow, and inserts it
 * otherwise.
 */
using WxShopBd.Core.Domain;

namespace WxShopBd.Core.Data;

/// <summary>发送序列模板及其步骤。</summary>
public sealed class SendFlowStore
{
    private readonly AppDatabase _db;
    public SendFlowStore(AppDatabase db) => _db = db;

    /// <summary>各序列带上按 step_no 排好的步骤；kind 按名称读，不分大小写。</summary>
    public List<SendFlow> List()
    {
        using var c = _db.OpenConnection();
        // Keyed by flow id so each step row can find its flow. A flow with no steps keeps an empty
        // Steps list.
        var flows = new Dictionary<long, SendFlow>();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT id,name FROM send_flows ORDER BY id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) flows[r.GetInt64(0)] = new SendFlow { Id = r.GetInt64(0), Name = r.GetString(1) };
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT id,flow_id,step_no,kind,ref_id,ref_text FROM send_flow_steps ORDER BY flow_id, step_no, id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A step row whose flow_id has no flow row is skipped.
                if (!flows.TryGetValue(r.GetInt64(1), out var flow)) continue;
                // Enum.Parse throws on a kind name that is not a SendStepKind member, and that
                // exception ends the whole List call.
                flow.Steps.Add(new SendFlowStep
                {
                    Id = r.GetInt64(0), StepNo = r.GetInt32(2),
                    Kind = (SendStepKind)Enum.Parse(typeof(SendStepKind), r.GetString(3), true),
                    RefId = r.IsDBNull(4) ? null : r.GetInt64(4),
                    RefText = r.IsDBNull(5) ? null : r.GetString(5),
                });
            }
        }
        return [.. flows.Values];
    }

    /// <summary>新增序列及其步骤（step_no 按给出的顺序从 1 起），返回 id。</summary>
    public long Add(string name, IReadOnlyList<SendFlowStep> steps)
    {
        using var c = _db.OpenConnection();
        // The flow row and its steps commit together. If an exception comes before Commit, the
        // transaction is disposed without committing, so neither is written.
        using var tx = c.BeginTransaction();
        long id;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO send_flows(name,created_at,updated_at) VALUES(@name,@now,@now); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
            id = (long)cmd.ExecuteScalar()!;
        }
        // A new flow has no step rows yet, so WriteSteps inserts every step whatever Id it holds.
        WriteSteps(c, tx, id, steps);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// 改名并按给出的顺序保存步骤。已有步骤（Id 属于本序列）原行更新、保住 id：已发送记录的键含步骤 id，
    /// id 变了会让续跑把已确认的步骤再发一遍。列表里没有的旧步骤删除，Id 为 0 的新增。
    /// </summary>
    public void Update(long id, string name, IReadOnlyList<SendFlowStep> steps)
    {
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE send_flows SET name=@name, updated_at=@now WHERE id=@id";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@now", Time.TimeScope.NowIso());
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        // Worked case: the flow has step rows 5, 6 and 7, and the list is [7, a new step with Id
        // 0, 5]. Row 6 is collected here and deleted. WriteSteps then gives 7 step_no 1, inserts
        // the new step as 2 and gives 5 step_no 3.
        var stale = new List<long>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT id FROM send_flow_steps WHERE flow_id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!steps.Any(s => s.Id == r.GetInt64(0))) stale.Add(r.GetInt64(0));
        }
        foreach (var stepId in stale)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM send_flow_steps WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", stepId);
            cmd.ExecuteNonQuery();
        }
        WriteSteps(c, tx, id, steps);
        tx.Commit();
    }

    /// <summary>删除序列；步骤与每日专属绑定随外键 ON DELETE CASCADE 一并删除。</summary>
    public void Delete(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM send_flows WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // kind is written as the enum name ('Text'), as DailyShopMessageStore writes it. A step whose
    // Id is not a row of this flow is inserted.
    private static void WriteSteps(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction tx,
        long flowId, IReadOnlyList<SendFlowStep> steps)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // The flow_id condition stops a step Id that belongs to another flow from touching
            // that flow's row. In that case the update affects nothing and the step is inserted
            // instead.
            cmd.CommandText = "UPDATE send_flow_steps SET step_no=@no, kind=@kind, ref_id=@ref, ref_text=@text WHERE id=@id AND flow_id=@flow";
            cmd.Parameters.AddWithValue("@id", steps[i].Id);
            cmd.Parameters.AddWithValue("@flow", flowId);
            cmd.Parameters.AddWithValue("@no", i + 1);
            cmd.Parameters.AddWithValue("@kind", steps[i].Kind.ToString());
            cmd.Parameters.AddWithValue("@ref", (object?)steps[i].RefId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@text", (object?)steps[i].RefText ?? DBNull.Value);
            if (cmd.ExecuteNonQuery() > 0) continue;
            // The same command and its parameters are reused for the insert once the update has
            // matched no row.
            cmd.CommandText = "INSERT INTO send_flow_steps(flow_id,step_no,kind,ref_id,ref_text) VALUES(@flow,@no,@kind,@ref,@text)";
            cmd.ExecuteNonQuery();
        }
    }
}
