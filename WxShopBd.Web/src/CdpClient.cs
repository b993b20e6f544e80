/*
 * Drives a client page over the DevTools protocol. ListTargetsAsync reads the target list over
 * HTTP from the local debug port, and ConnectToTargetAsync opens a WebSocket to one target and
 * wraps it in a Session. Every command then goes through SendAsync, which numbers the request and
 * waits for the reply with that id. The session's receive loop completes waiting requests and
 * watches Network events, and when a watched URL's response finishes loading it fetches the body
 * and raises ApiResponse. Network.enable must be sent again on every new connection.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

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
    // Commands other than Runtime.evaluate get this long for their answer.
    private const int CommandTimeoutMs = 15000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Duplicate keywords are allowed. The list is also read from the receive loop's thread, so
    /// every access takes a lock on it.
    /// </summary>
    private readonly List<string> _watched = [];
    /// <summary>
    /// Replaced on each successful connect and set to null by CloseAsync. The outer SendAsync reads
    /// it once, so a concurrent close cannot swap it out mid-call.
    /// </summary>
    private Session? _session;

    /// <summary>响应 URL 含已关注关键词时触发：(url, 响应正文)。在后台线程上触发。</summary>
    public event Action<string, string>? ApiResponse;

    public CdpTarget? CurrentTarget { get; private set; }
    public bool IsConnected => _session is { Closed: false };

    public static async Task<List<CdpTarget>> ListTargetsAsync(int port, CancellationToken ct)
    {
        using var response = await Http.GetAsync($"http://127.0.0.1:{port}/json/list", ct);
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var list = new List<CdpTarget>();
        foreach (var t in doc.RootElement.EnumerateArray())
            list.Add(new CdpTarget
            {
                Id = Text(t, "id"), Type = Text(t, "type"), Title = Text(t, "title"),
                Url = Text(t, "url"), WsUrl = Text(t, "webSocketDebuggerUrl"),
            });
        return list;
    }

    /// <summary>连到第一个符合条件的目标，替换当前连接。没有匹配目标时保留原连接。</summary>
    public async Task<(bool Ok, string? Error)> ConnectToTargetAsync(int port, Func<CdpTarget, bool> match, CancellationToken ct)
    {
        CdpTarget? target;
        // Targets with an empty WsUrl are skipped before match runs. A listing failure becomes an
        // error tuple only when ct is not cancelled. On cancellation the exception propagates.
        try { target = (await ListTargetsAsync(port, ct)).FirstOrDefault(t => !string.IsNullOrEmpty(t.WsUrl) && match(t)); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { return (false, "客户端调试端口无响应：" + ex.Message); }
        if (target is null) return (false, "没有找到匹配的页面");
        // The old session closes only after a target is found. From this point, a failed socket
        // connect leaves the client with no session.
        await CloseAsync();
        var socket = new ClientWebSocket();
        try { await socket.ConnectAsync(new Uri(target.WsUrl), ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            return (false, "连接页面失败：" + ex.Message);
        }
        catch { socket.Dispose(); throw; }
        _session = new Session(this, socket);
        CurrentTarget = target;
        return (true, null);
    }

    /// <summary>
    /// Runtime.evaluate（等待 Promise，按值返回）。字符串原样返回，其它值为 JSON 文本；
    /// 脚本抛错为 "JS异常:" + 描述。null/undefined、超时或连接断开时返回 null：结果未知，调用方不得当成功。
    /// </summary>
    public async Task<string?> EvaluateAsync(string script, int timeoutMilliseconds)
    {
        try
        {
            var reply = await SendAsync("Runtime.evaluate",
                new { expression = script, returnByValue = true, awaitPromise = true }, timeoutMilliseconds, default);
            // exceptionDetails is checked first because a script that throws still returns a
            // result object.
            if (reply.TryGetProperty("exceptionDetails", out var ex)) return "JS异常:" + Describe(ex);
            var result = reply.GetProperty("result");
            // Examples: a script that yields 42 returns "42", true returns "true", an object
            // returns its JSON text, and the string 'ok' returns ok without quotes. undefined has
            // no value field and ends as null.
            if (result.TryGetProperty("value", out var value))
                return value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString()!,
                    JsonValueKind.Null => null,
                    _ => value.GetRawText(),
                };
            // NaN, Infinity, -0 and bigint come only as text.
            return result.TryGetProperty("unserializableValue", out var text) ? text.GetString() : null;
        }
        catch { return null; }
    }

    public async Task NavigateAsync(string url)
    {
        var reply = await SendAsync("Page.navigate", new { url }, CommandTimeoutMs, default);
        if (reply.TryGetProperty("errorText", out var error)) throw new InvalidOperationException("导航失败：" + error.GetString());
    }

    /// <summary>开启网络事件；ApiResponse 依赖它。每次重连后需再开，重复调用无妨。</summary>
    public Task EnableNetworkAsync() => SendAsync("Network.enable", null, CommandTimeoutMs, default);

    public void WatchUrlKeyword(string keyword) { lock (_watched) _watched.Add(keyword); }

    /// <summary>移除一次关注；同一关键词被关注多次时其余仍生效。</summary>
    public void UnwatchUrlKeyword(string keyword) { lock (_watched) _watched.Remove(keyword); }

    /// <summary>执行返回元素的脚本，再用 DOM.setFileInputFiles 把文件放进该元素。</summary>
    public async Task<(bool Ok, string? Error)> SetFileInputAsync(string findElementScript, IReadOnlyList<string> files, int timeoutMilliseconds)
    {
        // One deadline covers both commands. Left never goes below 1 ms, because -1 would make
        // Task.Delay wait forever and other negative values would throw. A spent deadline
        // therefore times out at once.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        int Left() => Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
        // A timeout or a dropped socket in either command, including a call made with no
        // connection, gives the CONNECTION_LOST error. In that case it is unknown whether the
        // files were set.
        try
        {
            // returnByValue is false, so the reply carries an objectId handle to the element
            // rather than a serialized copy. A script that yields null or a primitive gives no
            // objectId.
            var reply = await SendAsync("Runtime.evaluate",
                new { expression = findElementScript, returnByValue = false, awaitPromise = true }, Left(), default);
            if (reply.TryGetProperty("exceptionDetails", out var ex)) return (false, "JS异常:" + Describe(ex));
            if (!reply.GetProperty("result").TryGetProperty("objectId", out var objectId))
                return (false, "页面上没有找到文件输入框");
            await SendAsync("DOM.setFileInputFiles", new { files, objectId = objectId.GetString() }, Left(), default);
            return (true, null);
        }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException)
        { return (false, "CONNECTION_LOST:设置文件时连接中断或超时，文件是否放入未知"); }
        catch (Exception ex) { return (false, "设置文件失败：" + ex.Message); }
    }

    public async Task<(string TargetId, string? BrowserContextId)> ReadCurrentTargetIdentityAsync(CancellationToken ct)
    {
        var reply = await SendAsync("Target.getTargetInfo", null, CommandTimeoutMs, ct);
        return Identity(reply.GetProperty("targetInfo"));
    }

    public async Task<IReadOnlyList<(string TargetId, string? BrowserContextId)>> ReadTargetIdentitiesAsync(CancellationToken ct)
    {
        var reply = await SendAsync("Target.getTargets", null, CommandTimeoutMs, ct);
        return reply.GetProperty("targetInfos").EnumerateArray().Select(Identity).ToList();
    }

    public async ValueTask DisposeAsync() { await CloseAsync(); CurrentTarget = null; }

    private async Task CloseAsync()
    {
        var session = _session;
        // The field is cleared before the close is awaited, so new calls fail at once as not
        // connected instead of using a session that is closing.
        _session = null;
        if (session is not null) await session.CloseAsync();
    }

    private Task<JsonElement> SendAsync(string method, object? parameters, int timeoutMs, CancellationToken ct)
    {
        var session = _session;
        // Throws WebSocketException when there is no connection. EvaluateAsync turns that into
        // null, and SetFileInputAsync turns it into its CONNECTION_LOST error.
        if (session is null || session.Closed) throw new WebSocketException("未连接客户端页面");
        return session.SendAsync(method, parameters, timeoutMs, ct);
    }

    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static string Describe(JsonElement details) =>
        details.TryGetProperty("exception", out var ex) && ex.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString()! : Text(details, "text");

    private static (string TargetId, string? BrowserContextId) Identity(JsonElement info)
    {
        string context = Text(info, "browserContextId");
        return (Text(info, "targetId"), context.Length == 0 ? null : context);
    }

    private bool IsWatched(string url)
    {
        lock (_watched) return _watched.Any(k => url.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>一条 WebSocket 连接：请求按 id 配对，事件在接收循环里分发。</summary>
    private sealed class Session
    {
        private readonly CdpClient _owner;
        private readonly ClientWebSocket _socket;
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent senders queue here.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Maps each request id to the waiter for its reply. An entry is removed by its reply, by
        /// the waiter's own finally, or by the receive loop failing all entries on close.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
        // requestId → URL of watched responses whose body is not loaded yet.
        private readonly ConcurrentDictionary<string, string> _watchedRequests = new();
        private readonly Task _receiving;
        private int _nextId;
        private volatile bool _closed;

        public Session(CdpClient owner, ClientWebSocket socket)
        {
            _owner = owner; _socket = socket;
            _receiving = Task.Run(ReceiveLoopAsync);
        }

        public bool Closed => _closed || _socket.State != WebSocketState.Open;

        public async Task<JsonElement> SendAsync(string method, object? parameters, int timeoutMs, CancellationToken ct)
        {
            int id = Interlocked.Increment(ref _nextId);
            // RunContinuationsAsynchronously keeps the awaiting code off the receive loop's
            // thread. That thread completes this source and must go back to reading.
            var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before sending, so a quick reply always finds it.
            _pending[id] = reply;
            try
            {
                byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } });
                await _sendLock.WaitAsync(ct);
                // The socket is aborted by a cancelled send, so sending itself is not cancellable.
                try { await _socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { _sendLock.Release(); }
                // If the receive loop had already ended and failed the pending entries before this
                // one was added, nobody would fail it. This check turns that case into an
                // immediate error instead of a full timeout.
                if (_closed) throw new WebSocketException("连接已断开");
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The delay is linked to ct, so cancellation ends the wait early. Cancelling the
                // delay afterwards frees its timer.
                var done = await Task.WhenAny(reply.Task, Task.Delay(timeoutMs, wait.Token));
                wait.Cancel();
                if (done != reply.Task)
                {
                    // A cancelled ct surfaces as OperationCanceledException. Otherwise the missing
                    // reply becomes a TimeoutException.
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException($"{method} 在 {timeoutMs} 毫秒内没有回应");
                }
                return await reply.Task;
            }
            finally { _pending.TryRemove(id, out _); }
        }

        public async Task CloseAsync()
        {
            // Marks the session closed first so senders stop. It then tries a normal close for up
            // to one second and calls Abort to end the pending receive. Awaiting the loop lets its
            // finally fail every waiting request before the socket is disposed.
            _closed = true;
            try
            {
                using var limit = new CancellationTokenSource(1000);
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", limit.Token);
            }
            catch { }
            _socket.Abort();
            try { await _receiving; } catch { }
            _socket.Dispose();
        }

        private async Task ReceiveLoopAsync()
        {
            // Frames are read 64 KB at a time and collected in message until EndOfMessage, so
            // replies larger than the buffer arrive whole.
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    var r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    // One unreadable message must not end the connection.
                    try { Dispatch(message.ToArray()); } catch { }
                    message.SetLength(0);
                }
            }
            catch { }
            finally
            {
                // However the loop ends, by a close frame, an error or an abort, the session is
                // marked closed and each waiting request fails with WebSocketException.
                _closed = true;
                foreach (var id in _pending.Keys)
                    if (_pending.TryRemove(id, out var reply)) reply.TrySetException(new WebSocketException("连接已断开"));
            }
        }

        private void Dispatch(byte[] data)
        {
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            if (root.TryGetProperty("id", out var idElement))
            {
                if (!_pending.TryRemove(idElement.GetInt32(), out var reply)) return;
                // A DevTools error becomes an InvalidOperationException with its message. Results
                // are cloned because the document is disposed when Dispatch returns.
                if (root.TryGetProperty("error", out var error))
                    reply.TrySetException(new InvalidOperationException("DevTools 错误：" + Text(error, "message")));
                else reply.TrySetResult(root.GetProperty("result").Clone());
                return;
            }
            // An event without params leaves p undefined, so the property reads below throw and
            // the loop's catch drops that message.
            var p = root.TryGetProperty("params", out var ps) ? ps : default;
            switch (Text(root, "method"))
            {
                // The body is not read here because DevTools serves it only after loading
                // finishes. Until then the URL is remembered by requestId.
                case "Network.responseReceived":
                    string url = Text(p.GetProperty("response"), "url");
                    if (_owner.IsWatched(url)) _watchedRequests[Text(p, "requestId")] = url;
                    break;
                case "Network.loadingFinished":
                    if (_watchedRequests.TryRemove(Text(p, "requestId"), out var done))
                        _ = ReadBodyAsync(Text(p, "requestId"), done);
                    break;
                case "Network.loadingFailed":
                    // Dropping the entry on failure keeps the map from holding requests that will
                    // never finish.
                    _watchedRequests.TryRemove(Text(p, "requestId"), out _);
                    break;
            }
        }

        // Runs beside the receive loop, which must keep reading for the answer to arrive.
        private async Task ReadBodyAsync(string requestId, string url)
        {
            try
            {
                // Sends through this session rather than the client's current one, so the body
                // comes from the connection that saw the event.
                var reply = await SendAsync("Network.getResponseBody", new { requestId }, CommandTimeoutMs, default);
                string body = Text(reply, "body");
                if (reply.TryGetProperty("base64Encoded", out var b64) && b64.ValueKind == JsonValueKind.True)
                    body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                // Raised on a pool thread. An exception from a handler is swallowed by the catch,
                // along with any failed body read.
                _owner.ApiResponse?.Invoke(url, body);
            }
            catch { }
        }
    }
}
