namespace WxShopBd.Web;

/// <summary>DevTools 协议里的一个目标（/json/list 的一项）。</summary>
public sealed class CdpTarget
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string WsUrl { get; set; } = "";
}

/// <summary>经 DevTools 协议驱动官方客户端页面的连接。</summary>
public sealed class CdpClient : IAsyncDisposable
{
    public event Action<string, string>? ApiResponse;

    public CdpTarget? CurrentTarget { get; private set; }
    public bool IsConnected => throw new NotImplementedException("[cdp-client]");

    public static Task<List<CdpTarget>> ListTargetsAsync(int port, CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<(bool Ok, string? Error)> ConnectToTargetAsync(int port, Func<CdpTarget, bool> match, CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<string> EvaluateAsync(string script, int timeoutMilliseconds) =>
        throw new NotImplementedException("[cdp-client]");

    public Task NavigateAsync(string url) => throw new NotImplementedException("[cdp-client]");

    public Task EnableNetworkAsync() => throw new NotImplementedException("[cdp-client]");

    public void WatchUrlKeyword(string keyword) => throw new NotImplementedException("[cdp-client]");

    public void UnwatchUrlKeyword(string keyword) => throw new NotImplementedException("[cdp-client]");

    public Task<(bool Ok, string? Error)> SetFileInputAsync(string findElementScript, IReadOnlyList<string> files, int timeoutMilliseconds) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<(string TargetId, string? BrowserContextId)> ReadCurrentTargetIdentityAsync(CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public Task<IReadOnlyList<(string TargetId, string? BrowserContextId)>> ReadTargetIdentitiesAsync(CancellationToken ct) =>
        throw new NotImplementedException("[cdp-client]");

    public ValueTask DisposeAsync() => default;
}
