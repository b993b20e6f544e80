/*
 * Domain shapes for send flows and their steps, plus enums for step kinds, a step's send decision
 * and the scope for skipping targets already sent to.
 */
namespace WxShopBd.Core.Domain;

/// <summary>send_flow_steps.kind 存名称（'Text' 等），读时不分大小写。</summary>
public enum SendStepKind { Text, File, Card, Wait }

/// <summary>SendStepStore.Inspect 的 SQL CASE 结果：0/1/2。</summary>
public enum SendStepDecision { Proceed = 0, Confirmed = 1, Pending = 2 }

/// <summary>跳过已发送的范围。</summary>
public enum SentSkipScope { AllShops, CurrentShop }

/// <summary>发送序列模板（send_flows）及其步骤。</summary>
public sealed class SendFlow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Steps starts empty and is never null. SendFlowStore.List appends steps to it in step_no
    /// order.
    /// </summary>
    public List<SendFlowStep> Steps { get; set; } = [];
}

/// <summary>send_flow_steps 的一行：ref_id 指向 scripts / materials，ref_text 为等待秒数或名片昵称。</summary>
public sealed class SendFlowStep
{
    public long Id { get; set; }
    public int StepNo { get; set; }
    public SendStepKind Kind { get; set; }
    public long? RefId { get; set; }
    public string? RefText { get; set; }
}
