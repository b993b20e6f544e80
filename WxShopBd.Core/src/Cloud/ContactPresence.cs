namespace WxShopBd.Core.Cloud;

/// <summary>服务端对一个达人联系方式的判断（名称来自服务端 JSON 的 status 字段）。</summary>
public enum ContactPresenceStatus { Unknown, Absent, Present }

/// <summary>判断来源（名称来自服务端 JSON 的 source 字段）。</summary>
public enum PresenceSource { Unknown, Account, Shared }

public sealed record ContactPresence(string Appid, ContactPresenceStatus Status, DateTimeOffset CheckedAt,
    PresenceSource Source, string Message);

public sealed record ContactPresenceResult(IReadOnlyList<ContactPresence>? Items, string? Error = null);
