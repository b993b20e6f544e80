using System.Text.Json;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

/// <summary>每日任务边界的结果：抛出后结束这一段执行。</summary>
public sealed class DailyExecutionBoundaryException(DailyWorkResult result) : Exception(result.Detail)
{
    public DailyWorkResult Result { get; } = result;
}

/// <summary>每日计划保存时捕获的广场条件与发送序列。</summary>
public sealed class DailyExecutionSnapshot
{
    private DailyExecutionSnapshot(SquareFilterOptions options) => Options = options;

    /// <summary>保存计划时达人广场的筛选条件；FlowId 为该店选中的发送序列。</summary>
    public SquareFilterOptions Options { get; }

    public long? FlowId => Options.FlowId;

    public static DailyExecutionSnapshot Parse(string executionJson)
    {
        SquareFilterOptions? options;
        try { options = JsonSerializer.Deserialize<SquareFilterOptions>(executionJson); }
        catch (JsonException ex) { throw new InvalidOperationException("每日计划的执行条件无法读取，请重新保存计划。", ex); }
        return new(options ?? throw new InvalidOperationException("每日计划缺少执行条件，请重新保存计划。"));
    }

    public void ValidateFlow(AppDatabase db, bool requireFlow)
    {
        if (FlowId is not { } id)
        {
            if (requireFlow) throw new InvalidOperationException("真发目标大于 0 时必须选择发送序列。");
            return;
        }
        var flow = new SendFlowStore(db).List().FirstOrDefault(f => f.Id == id)
            ?? throw new InvalidOperationException($"发送序列 #{id} 已不存在，请重新选择。");
        // An empty flow would count a creator as sent without sending anything.
        if (flow.Steps.Count == 0) throw new InvalidOperationException($"发送序列「{flow.Name}」没有步骤。");
        var scripts = new ScriptStore(db).List();
        var materials = new MaterialStore(db).List();
        foreach (var step in flow.Steps)
        {
            var prefix = $"发送序列「{flow.Name}」第 {step.StepNo} 步";
            if (step.Kind == SendStepKind.Text && !scripts.Any(s => s.Id == step.RefId))
                throw new InvalidOperationException(prefix + "引用的话术已被删除。");
            if (step.Kind != SendStepKind.File) continue;
            var material = materials.FirstOrDefault(m => m.Id == step.RefId)
                ?? throw new InvalidOperationException(prefix + "引用的文件素材已被删除。");
            if (!File.Exists(material.FilePath)) throw new InvalidOperationException(prefix + $"的文件不在了：{material.FilePath}");
        }
    }
}
