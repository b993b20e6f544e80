/*
 * Signs a user in to a remote account service, keeps the returned session token in memory, and
 * uses it for the entitlement, trial, first-run, contact lookup and record push requests. Every
 * request goes through SendAsync, which joins a fixed host to a path, attaches any JSON body and
 * sends the token in a custom header. The methods that use the token copy _session before sending.
 * On a 401 the token is cleared only if it still matches that copy, and some methods drop a result
 * if the token changed while they waited. Network, cancellation and parse failures are caught and
 * returned as a user-facing message or false rather than thrown. A sign-in must succeed before the
 * other calls do anything, and SignOutAsync clears the token locally before telling the server.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WxShopBd.Core.Cloud;

/// <summary>Account sign-in and software entitlement client.</summary>
public sealed class SoftwareAccountClient
{
    /// <summary>
    /// Sent in the sign-in body and matched exactly against each entitlement item's "product"
    /// string in GetStatusAsync.
    /// </summary>
    public const string Product = "wxstore-bd";
    public const string AccountUrl = "https://www.veltavel.example/account#software";
    public const string RegisterUrl = "https://www.veltavel.example/register";
    private const string DataPath = "/api/v1/software/wxstore-bd";

    /// <summary>
    /// Redirects are not followed, so a redirect comes back to the caller as its own status code.
    /// Cookies are off, so the only session state sent is the header that SendAsync adds. The
    /// 20-second timeout covers every request made through this shared default.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly HttpClient _http;
    /// <summary>
    /// Null means signed out. The token is replaced as a whole reference, which lets callers
    /// compare it with ReferenceEquals to detect a sign-out or a new sign-in that happened during
    /// their await.
    /// </summary>
    private volatile string? _session;
    /// <summary>
    /// An injected client is used as given, so its own timeout and redirect settings apply instead
    /// of the defaults above.
    /// </summary>
    public SoftwareAccountClient(HttpClient? http = null) => _http = http ?? DefaultHttp;

    public sealed record Status(long Points, DateTimeOffset ServerTime,
        bool Active, DateTimeOffset? ExpiresAt,
        bool TrialAvailable, DateTimeOffset? TrialClaimedAt, int MonthlyPoints);
    /// <summary>
    /// Set only by a successful sign-in and not reset by sign-out; GetStatusAsync rejects any
    /// response whose userId differs from it.
    /// </summary>
    public long UserId { get; private set; }
    public bool SignedIn => _session is not null;
    /// <summary>
    /// Returns null on success and a message otherwise, leaving UserId and the token unchanged on
    /// every failure path.
    /// </summary>
    public async Task<string?> SignInAsync(string account, string password, CancellationToken ct)
    {
        // Refuses while a token is held, so an existing session is never overwritten without going
        // through SignOutAsync.
        if (SignedIn) return "请先退出当前账号。";
        var body = JsonSerializer.Serialize(new
        {
            account,
            password,
            client = "app",
            product = Product
        });
        try
        {
            var (status, response) = await SendAsync(
                HttpMethod.Post,
                "/api/v1/auth/login",
                body,
                null,
                ct);
            if (status == 401) return "手机号、邮箱或密码错误。";
            if (status == 429) return "登录过于频繁，请稍后重试。";
            if (status != 200) return "登录暂未完成，请稍后重试。";
            using var json = JsonDocument.Parse(response);
            var root = json.RootElement;
            // The user id must be positive. The token must be 1 to 256 characters with no control
            // characters, because it is later sent verbatim as a header value.
            if (!IsOk(root) ||
                !root.TryGetProperty("userId", out var idNode) ||
                !idNode.TryGetInt64(out var userId) || userId <= 0 ||
                !root.TryGetProperty("token", out var tokenNode) ||
                tokenNode.ValueKind != JsonValueKind.String ||
                tokenNode.GetString() is not { Length: > 0 and <= 256 } token ||
                token.Any(char.IsControl))
                return "登录结果未确认，请稍后重试。";
            // State is written only after every check has passed, so a half-valid response cannot
            // leave a partial sign-in.
            UserId = userId;
            _session = token;
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or JsonException or InvalidOperationException)
        {
            return "无法确认登录，请检查网络后重试。";
        }
    }

    /// <summary>Reads the signed-in account's points and this product's entitlement.</summary>
    public async Task<(Status? Status, string? Error)> GetStatusAsync(CancellationToken ct)
    {
        string? session = _session;
        if (session is null) return (null, "请重新登录 VeltaVel 账号。");
        try
        {
            var (status, response) = await SendAsync(HttpMethod.Get,
                "/api/v1/me/software", null, session, ct);
            if (status == 401)
            {
                // Passing the copied token means a newer sign-in that replaced it during the
                // request is not wiped out by this stale 401.
                ClearSession(session);
                return (null, "账号会话已失效，请重新登录。");
            }
            if (status != 200) return (null, "软件使用状态暂未确认，请刷新重试。");
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            // ReadTime reports success for a JSON null, so the separate HasValue check is what
            // makes serverTime mandatory.
            if (!IsOk(root) ||
                !root.TryGetProperty("userId", out var idNode) ||
                !idNode.TryGetInt64(out long userId) || userId != UserId ||
                !root.TryGetProperty("points", out var pointsNode) ||
                !pointsNode.TryGetInt64(out long points) ||
                !ReadTime(root, "serverTime", out DateTimeOffset? serverTime) ||
                !serverTime.HasValue ||
                !root.TryGetProperty("items", out var items) ||
                items.ValueKind != JsonValueKind.Array)
                return (null, "账号权限响应无效。");

            // A default JsonElement has ValueKind Undefined, which serves as the marker for "no
            // matching item yet".
            JsonElement match = default;
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object &&
                    item.TryGetProperty("product", out var itemProduct) &&
                    itemProduct.ValueKind == JsonValueKind.String &&
                    itemProduct.GetString() == Product)
                {
                    // A second item for the same product invalidates the whole response instead of
                    // picking one.
                    if (match.ValueKind != JsonValueKind.Undefined)
                        return (null, "软件权限响应无效。");
                    match = item;
                }
            }
            // expiresAt and trialClaimedAt may be null but must be present, and monthlyPoints must
            // be positive. An active entitlement is rejected if it has already expired by the
            // server's clock: with serverTime 10:00 and expiresAt 09:59, the result is invalid.
            if (match.ValueKind != JsonValueKind.Object ||
                !ReadFlag(match, "active", out bool active) ||
                !ReadFlag(match, "trialAvailable", out bool trialAvailable) ||
                !ReadTime(match, "expiresAt", out DateTimeOffset? expiresAt) ||
                !ReadTime(match, "trialClaimedAt", out DateTimeOffset? claimedAt) ||
                !match.TryGetProperty("monthlyPoints", out var monthlyNode) ||
                !monthlyNode.TryGetInt32(out int monthlyPoints) || monthlyPoints <= 0 ||
                (active && expiresAt.HasValue && expiresAt <= serverTime))
                return (null, "软件权限响应无效。");
            // If the token changed during the request because of a sign-out or a new sign-in, the
            // result belongs to the old session and is discarded.
            if (!ReferenceEquals(_session, session))
                return (null, "请重新登录 VeltaVel 账号。");
            return (new Status(points, serverTime.Value, active, expiresAt,
                trialAvailable, claimedAt, monthlyPoints), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or JsonException or InvalidOperationException)
        {
            return (null, "无法读取软件使用状态，请检查网络后重试。");
        }
    }
    /// <summary>
    /// Returns null only when the server answers 200 with ok true; unlike GetStatusAsync, it does
    /// not check whether the token changed during the await.
    /// </summary>
    public async Task<string?> ClaimTrialAsync(CancellationToken ct)
    {
        string? session = _session;
        if (session is null) return "请重新登录 VeltaVel 账号。";
        try
        {
            var (status, response) = await SendAsync(HttpMethod.Post,
                "/api/v1/me/software/wxstore-bd/trial", "{}", session, ct);
            if (status == 401)
            {
                ClearSession(session);
                return "账号会话已失效，请重新登录。";
            }
            if (status != 200) return "试用领取未确认，请刷新使用状态。";
            using var document = JsonDocument.Parse(response);
            return IsOk(document.RootElement) ? null : "试用领取未确认，请刷新使用状态。";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or JsonException or InvalidOperationException)
        {
            return "试用领取未确认，请检查网络并刷新状态。";
        }
    }
    public async Task SignOutAsync()
    {
        // The atomic swap clears the token before any network call, so concurrent callers see a
        // signed-out state immediately and only one caller sends the logout.
        string? session = Interlocked.Exchange(ref _session, null);
        if (session is null) return;
        // The logout gets its own 3-second limit, because the method takes no caller token.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            // The response is ignored; a server-side failure does not matter once the local token
            // is gone.
            await SendAsync(HttpMethod.Post, "/api/v1/auth/logout", "{}", session,
                timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or InvalidOperationException)
        {
            // The local credential is already cleared.
        }
    }

    /// <summary>
    /// Returns true only for a 204 status, and no response body is read; any other status or a
    /// caught error gives false.
    /// </summary>
    public async Task<bool> ReportFirstRunAsync(string appVersion, string deviceId,
        CancellationToken ct)
    {
        string? session = _session;
        if (session is null) return false;
        var body = JsonSerializer.Serialize(new { appVersion, deviceId });
        try
        {
            var response = await SendAsync(HttpMethod.Post,
                "/api/v1/software/wxstore-bd/first-run", body, session, ct);
            return response.Status == 204;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns items only when the response covers exactly the set of requested appids, each of
    /// them once.
    /// </summary>
    public async Task<ContactPresenceResult> LookupContactsAsync(
        IReadOnlyCollection<string> appids, CancellationToken ct)
    {
        string? session = _session;
        if (session is null) return new ContactPresenceResult(null, "请重新登录 VeltaVel 账号。");
        try
        {
            var (status, body) = await SendAsync(HttpMethod.Post,
                "/api/v1/software/wxstore-bd/contact-presence",
                JsonSerializer.Serialize(new { appids }), session, ct);
            if (status == 401)
            {
                ClearSession(session);
                return new ContactPresenceResult(null, "账号会话已失效，请重新登录。");
            }
            if (status != 200) return new ContactPresenceResult(null, "云端派生状态暂未确认。");
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (!IsOk(root) || !root.TryGetProperty("items", out var itemNode) ||
                itemNode.ValueKind != JsonValueKind.Array)
                return new ContactPresenceResult(null, "云端派生状态响应无效。");
            // Duplicate request ids collapse here. Requesting ["a","a","b"] gives an expected
            // count of 2, so the server must return exactly two items.
            var expected = appids.ToHashSet(StringComparer.Ordinal);
            if (itemNode.GetArrayLength() != expected.Count)
                return new ContactPresenceResult(null, "云端派生状态响应无效。");
            var found = new HashSet<string>(StringComparer.Ordinal);
            var items = new List<ContactPresence>();
            foreach (var node in itemNode.EnumerateArray())
            {
                // Every field must be present and of string type, and a repeated appid fails
                // found.Add. Both enum names are parsed with the case-sensitive Enum.TryParse
                // overload.
                if (!node.TryGetProperty("appid", out var appidNode) ||
                    appidNode.ValueKind != JsonValueKind.String ||
                    appidNode.GetString() is not { } appid || !found.Add(appid) ||
                    !node.TryGetProperty("status", out var statusNode) ||
                    statusNode.ValueKind != JsonValueKind.String ||
                    statusNode.GetString() is not { } presenceText ||
                    !Enum.TryParse(presenceText, out ContactPresenceStatus presence) ||
                    !node.TryGetProperty("source", out var sourceNode) ||
                    sourceNode.ValueKind != JsonValueKind.String ||
                    sourceNode.GetString() is not { } sourceText ||
                    !Enum.TryParse(sourceText, out PresenceSource source) ||
                    !ReadTime(node, "checkedAt", out DateTimeOffset? checkedAt) ||
                    !checkedAt.HasValue ||
                    !node.TryGetProperty("message", out var messageNode) ||
                    messageNode.ValueKind != JsonValueKind.String ||
                    messageNode.GetString() is not { } message)
                    return new ContactPresenceResult(null, "云端派生状态响应无效。");
                items.Add(new ContactPresence(appid, presence, checkedAt.Value,
                    source, message));
            }
            // The count matched and there were no duplicates, but the ids can still differ.
            // Requesting {a,b} and receiving {a,c} passes both earlier checks and is rejected
            // here.
            if (!found.SetEquals(expected))
                return new ContactPresenceResult(null, "云端派生状态响应无效。");
            return ReferenceEquals(_session, session)
                ? new ContactPresenceResult(items)
                : new ContactPresenceResult(null, "请重新登录 VeltaVel 账号。");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                   or JsonException or InvalidOperationException)
        {
            return new ContactPresenceResult(null, "无法确认云端派生状态，请检查网络后重试。");
        }
    }

    /// <summary>
    /// Both the no-session path and the 401 path return every ClientId in the batch, while network
    /// errors and statuses other than 401 and 410 return none.
    /// </summary>
    public async Task<CloudClient.PushResult> PushAsync(SyncQueueStore.Batch batch, CancellationToken ct)
    {
        string? session = _session;
        if (session is null)
            return new CloudClient.PushResult(false, "请重新登录 VeltaVel 账号。",
                batch.Items.Select(item => item.ClientId).ToArray());
        // Each Payload is appended as raw JSON text without re-serialization, so each one must
        // already be a complete JSON value. Payloads {"x":1} and {"y":2} give
        // {"schemaVersion":1,"records":[{"x":1},{"y":2}]}.
        var body = new StringBuilder();
        body.Append("{\"schemaVersion\":1,\"records\":[");
        for (int index = 0; index < batch.Items.Count; index++)
        {
            if (index > 0) body.Append(',');
            body.Append(batch.Items[index].Payload);
        }
        body.Append("]}");
        var unavailable = () => new CloudClient.PushResult(false,
            "账号会话已失效，请重新登录。",
            batch.Items.Select(item => item.ClientId).ToArray());
        try
        {
            var response = await SendAsync(HttpMethod.Post,
                "/api/v1/software/wxstore-bd/legacy-import",
                body.ToString(), session, ct);
            if (response.Status == 401) { ClearSession(session); return unavailable(); }
            // A 410 yields a result whose flag is true and which lists every ClientId. Any other
            // status, including 200, yields false with no ids.
            return response.Status == 410
                ? new CloudClient.PushResult(true, "旧同步通道已停用，不会重试；请前往账号软件广场查看 WxStore-BD。",
                    batch.Items.Select(item => item.ClientId).ToArray())
                : new CloudClient.PushResult(false, "加密备份暂未确认，稍后会重试。");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or InvalidOperationException)
        {
            return new CloudClient.PushResult(false, "无法连接到 VeltaVel，稍后会重试。");
        }
    }

    /// <summary>
    /// Never checks the status code: non-success responses are returned to the caller, and only
    /// transport errors or cancellation throw. The body is always read in full as a string.
    /// </summary>
    private async Task<(int Status, string Body)> SendAsync(HttpMethod method, string path,
        string? json, string? session, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, "https://www.veltavel.example" + path);
        if (json is not null)
        {
            // StringContent sets its own content type, which the next line replaces with a bare
            // application/json header.
            request.Content = new StringContent(json, Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        if (session is not null) request.Headers.Add("X-Session", session);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        int status = (int)response.StatusCode;
        string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return (status, body);
    }
    /// <summary>
    /// Clears the token only if it is still the same reference the caller sent, so a token set by a
    /// later sign-in survives.
    /// </summary>
    private void ClearSession(string session) =>
        Interlocked.CompareExchange(ref _session, null, session);

    /// <summary>
    /// Requires the root to be an object whose "ok" property is the JSON literal true; a string
    /// "true" or the number 1 do not count.
    /// </summary>
    private static bool IsOk(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) &&
        ok.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Fails when the key is missing or its value is not a JSON boolean, and leaves flag false in
    /// that case.
    /// </summary>
    private static bool ReadFlag(JsonElement root, string key, out bool flag)
    {
        flag = false;
        return root.TryGetProperty(key, out var node) &&
               node.ValueKind is JsonValueKind.True or JsonValueKind.False &&
               (flag = node.GetBoolean()) == flag;
    }

    /// <summary>
    /// A missing key gives false, and a JSON null gives true with a null value. A string is parsed
    /// with the invariant culture and treated as UTC when it has no offset. Anything else, or an
    /// unparsable string, gives false.
    /// </summary>
    private static bool ReadTime(JsonElement root, string key, out DateTimeOffset? value)
    {
        value = null;
        if (!root.TryGetProperty(key, out var node)) return false;
        if (node.ValueKind == JsonValueKind.Null) return true;
        if (node.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParse(node.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var parsed))
            return false;
        value = parsed;
        return true;
    }

    /// <summary>Validates a batch receipt's counts and reads how many records were skipped.</summary>
    private static bool TryReadReceipt(string body, int expectedCount, out int skipped)
    {
        // The counts must be consistent with each other. With expectedCount 5: received 5,
        // accepted 3, skipped 2, and inserted 1 + updated 1 + stale 1 = 3 passes, and 2 is
        // returned in skipped.
        skipped = 0;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (!IsOk(root)) return false;
            string[] names = [.. root.EnumerateObject().Select(property => property.Name)];
            // Returns null for a missing key, a non-number, a value outside Int32 or a negative
            // value, so each check below also enforces that range.
            int? Number(string key)
            {
                return root.TryGetProperty(key, out var node) && node.ValueKind == JsonValueKind.Number &&
                       node.TryGetInt32(out int number) && number >= 0 ? number : null;
            }
            // JsonDocument keeps repeated property names, and TryGetProperty would read only one
            // of them, so a receipt with any repeated name is rejected.
            if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) return false;
            // "duplicate" must be present and boolean, but its value is discarded.
            if (!ReadFlag(root, "duplicate", out _) ||
                Number("received") != expectedCount) return false;
            // The sums are widened to long so that large counts cannot overflow int and pass the
            // equality by wrapping around.
            if ((Number("accepted") is not { } accepted) ||
                (Number("skipped") is not { } rejected) ||
                (Number("inserted") is not { } inserted) ||
                (Number("updated") is not { } updated) ||
                (Number("stale") is not { } stale) ||
                (long)accepted + rejected != expectedCount ||
                (long)inserted + updated + stale != accepted) return false;
            skipped = rejected;
            return true;
        }
        catch (JsonException) { return false; }
    }
}
