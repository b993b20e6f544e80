namespace WxShopBd.Core.Recovery;

/// <summary>客户端操作失败的类型，由错误文本的前缀决定。</summary>
public enum ClientFault
{
    None,
    CanvasUnknown,
    ConnectionLost,
    UnknownSendConfirmation,
    NeedsShopOpen,
    ListChanged,
    IdentityUnconfirmed,
    LocalStorageError,
    ContactFrequencyStop,
    QuotaExhausted,
    ConversationNotReady,
    ControlSurfaceUnavailable,
    AuthorizationRequired,
}

/// <summary>客户端恢复的结果。</summary>
public sealed record RecoveryResult(bool Recovered, ClientFault Fault, string Detail, int Attempts);

/// <summary>按错误文本的前缀归类客户端故障。</summary>
public static class ClientRecovery
{
    public static ClientFault Classify(string? detail) => throw new NotImplementedException("[core-stores]");

    public static bool IsTerminalFault(ClientFault fault) => throw new NotImplementedException("[core-stores]");
}
