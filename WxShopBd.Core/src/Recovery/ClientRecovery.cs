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
    // The prefixes the client operations write.
    private static readonly (string Prefix, ClientFault Fault)[] Prefixes =
    [
        ("CONNECTION_LOST:", ClientFault.ConnectionLost),
        ("UNKNOWN:", ClientFault.UnknownSendConfirmation),
        ("NEEDS_SHOP_OPEN:", ClientFault.NeedsShopOpen),
        ("LIST_CHANGED:", ClientFault.ListChanged),
        ("IDENTITY_UNCONFIRMED:", ClientFault.IdentityUnconfirmed),
        ("LOCAL_STORAGE_ERROR:", ClientFault.LocalStorageError),
        ("CONTACT_FREQUENCY_STOP:", ClientFault.ContactFrequencyStop),
        ("QUOTA_EXHAUSTED:", ClientFault.QuotaExhausted),
        ("CONVERSATION_NOT_READY:", ClientFault.ConversationNotReady),
    ];

    /// <summary>null 或空白为 None；已知前缀为其故障；其他文本为 CanvasUnknown。</summary>
    public static ClientFault Classify(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return ClientFault.None;
        foreach (var (prefix, fault) in Prefixes)
            if (detail.StartsWith(prefix, StringComparison.Ordinal)) return fault;
        return ClientFault.CanvasUnknown;
    }

    /// <summary>
    /// CanvasUnknown fails only the current creator and None is no fault; every other fault stops
    /// the run (BdRunner keeps their prefix and stops).
    /// </summary>
    public static bool IsTerminalFault(ClientFault fault) =>
        fault is not (ClientFault.None or ClientFault.CanvasUnknown);
}
