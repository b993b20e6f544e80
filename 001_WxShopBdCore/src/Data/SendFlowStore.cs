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
                if (!flows.TryGetValue(r.GetInt64(1), out var flow)) continue;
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
}
