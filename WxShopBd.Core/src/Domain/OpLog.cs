/*
 * A mutable row shape for op_logs, filled by OpLogStore.Recent. AtUtc stays the stored text.
 */
namespace WxShopBd.Core.Domain;

/// <summary>op_logs 表的一行。</summary>
public sealed class OpLog
{
    public long Id { get; set; }
    public string AtUtc { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Target { get; set; }
    public bool Ok { get; set; }
    public string Detail { get; set; } = "";
}
