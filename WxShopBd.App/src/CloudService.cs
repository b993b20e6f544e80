/*
 * Keeps the client's cached license state and makes its calls to the account server.
 * RefreshLicenseAsync times the status request with a Stopwatch and passes the answer to
 * ApplyAccountStatus. That method sets Licensed, LicenseMessage, AccountStatus and LastLicense
 * together, then raises StateChanged. RequireLicensedBoundary reads only that cache, so nothing
 * counts as licensed until a refresh succeeds. Agreement, device id and first-run markers live in
 * the SettingsStore of the given database. Uploads, contact lookups and trial claims go through
 * the account client, while the update check is a separate HTTP request.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Time;

namespace WxShopBd.App;

/// <summary>使用权限未确认或已结束时，客户端动作一律拒绝。</summary>
public sealed class ActivationRequiredException(string message) : Exception(message);

/// <summary>服务器给出的软件使用期。</summary>
public sealed record LicenseSnapshot(DateTimeOffset? ExpiresAt);

/// <summary>服务器上比本机新的版本。</summary>
public sealed record UpdateInfo(string Version, string Url);

/// <summary>
/// 账号、使用权限与上传：只有账号服务器的应答能让软件处于可用状态。
/// </summary>
public sealed class CloudService
{
    /// <summary>
    /// Keys under which SettingsStore keeps the agreement, device id and first-run marker. Changing
    /// DeviceIdKey or FirstRunReportedKey makes existing databases get a new id or report their
    /// first run again.
    /// </summary>
    private const string AgreementVersionKey = "account.agreement-version";
    private const string AgreedAtKey = "account.agreed-at";
    private const string DeviceIdKey = "account.device-id";
    private const string FirstRunReportedKey = "account.first-run-reported";
    // The client's own text for a missing session; a service built without an account has none.
    private const string SignInAgain = "请重新登录 VeltaVel 账号。";
    /// <summary>
    /// Upper bound on queue items handed to one PushAsync call.
    /// </summary>
    private const int PushBatchSize = 50;
    private const string DownloadUrl = "https://www.veltavel.com/software/wxstore-bd";
    /// <summary>
    /// Shared by every instance built without an HttpClient. Hitting the 20-second timeout throws
    /// an OperationCanceledException, which CheckUpdateAsync catches.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppDatabase _db;
    /// <summary>
    /// Null when no account is available. Every account call then answers with SignInAgain or false
    /// instead of throwing.
    /// </summary>
    private readonly SoftwareAccountClient? _account;
    private readonly HttpClient _http;

    public CloudService(AppDatabase db, TalentStore talents, string appVersion, SoftwareAccountClient? account,
        HttpClient? http = null)
    {
        _db = db; AppVersion = appVersion; _account = account; _http = http ?? DefaultHttp;
    }

    public event Action? StateChanged;

    public long UserId => _account?.UserId ?? 0;
    public string AppVersion { get; }
    /// <summary>
    /// Starts false and changes only in ApplyAccountStatus, so a new service rejects every guarded
    /// action until a status answer arrives.
    /// </summary>
    public bool Licensed { get; private set; }
    public string LicenseMessage { get; private set; } = "使用权限待确认";
    public SoftwareAccountClient.Status? AccountStatus { get; private set; }
    public LicenseSnapshot? LastLicense { get; private set; }

    /// <summary>距到期的整天数；没有到期时间时为 0。</summary>
    public int RemainingDays => LastLicense?.ExpiresAt is { } expires
        ? Math.Max(0, (int)Math.Ceiling((expires - DateTimeOffset.UtcNow).TotalDays)) : 0;

    /// <summary>按缓存的状态拒绝未授权的客户端动作。</summary>
    public void RequireLicensedBoundary()
    {
        // Reads only the cached flag and makes no network call, so callers must have refreshed
        // first.
        if (!Licensed) throw new ActivationRequiredException(LicenseMessage);
    }

    /// <summary>
    /// Same rule as the sign-in window: licensed only when the server's time left outlasts the
    /// time spent since requestedAt (a Stopwatch timestamp taken before the status request).
    /// </summary>
    public (bool Ok, string? Message) ApplyAccountStatus(SoftwareAccountClient.Status? status, string? error, long requestedAt)
    {
        // Compares the server's own remaining span (ExpiresAt minus ServerTime) with local elapsed
        // time since requestedAt, so the local clock setting plays no part. Example: 10 s left on
        // the server with a 2 s round trip gives ok, while a 12 s round trip does not. A null
        // ExpiresAt is never licensed.
        bool ok = status?.Active == true && status.ExpiresAt is { } expiresAt
            && expiresAt - status.ServerTime > Stopwatch.GetElapsedTime(requestedAt);
        // All state is replaced even when not ok, so a failed or null answer clears an earlier
        // license.
        AccountStatus = status;
        LastLicense = status is null ? null : new LicenseSnapshot(status.ExpiresAt);
        Licensed = ok;
        // An error text from the request takes priority over the status-based explanations.
        // RemainingDays rounds up here, so 1.2 days left shows as 2.
        LicenseMessage = ok ? $"软件使用中，剩余 {RemainingDays} 天"
            : error ?? (status is null ? "软件使用状态暂未确认，请刷新重试。"
                : status.Active ? "软件使用期已结束，请续期后刷新状态。"
                : status.TrialAvailable ? "当前软件未开通，可免费领取 7 天试用。"
                : $"当前软件未开通或已到期。余额 {status.Points} 积分，每月 {status.MonthlyPoints} 积分。");
        // Raised synchronously after every apply, whether or not the license is valid.
        StateChanged?.Invoke();
        return (ok, LicenseMessage);
    }

    public async Task<(bool Ok, string? Message)> RefreshLicenseAsync(CancellationToken ct = default)
    {
        // Without an account the result is an immediate unlicensed state carrying the sign-in
        // text.
        if (_account is null) return ApplyAccountStatus(null, SignInAgain, Stopwatch.GetTimestamp());
        // Taken before the request so that network delay counts against the remaining time.
        long requestedAt = Stopwatch.GetTimestamp();
        var (status, error) = await _account.GetStatusAsync(ct);
        return ApplyAccountStatus(status, error, requestedAt);
    }

    public async Task<bool> RequireOnlineLicenseAsync(IWin32Window owner)
    {
        var (ok, message) = await RefreshLicenseAsync();
        // Shows the refusal text to the user; callers receive only the bool.
        if (!ok) MessageBox.Show(owner, message, "微信小店BD助手", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return ok;
    }

    /// <summary>领取试用后重新读取状态；返回领取的错误文本，成功为 null。</summary>
    public async Task<string?> ClaimTrialAsync()
    {
        if (_account is null) return SignInAgain;
        var error = await _account.ClaimTrialAsync(default);
        // Refreshes even when the claim fails so the cached state matches the server. The claim's
        // error is returned, not the refresh result.
        await RefreshLicenseAsync();
        return error;
    }

    public void MarkAgreed(string agreementVersion)
    {
        var settings = new SettingsStore(_db);
        settings.Set(AgreementVersionKey, agreementVersion);
        // The acceptance time comes from TimeScope.NowIso and is stored next to the agreement
        // version.
        settings.Set(AgreedAtKey, TimeScope.NowIso());
    }

    /// <summary>每个账号库只回报一次；已回报过也返回 true。</summary>
    public async Task<bool> ReportFirstRunAsync(CancellationToken ct)
    {
        var settings = new SettingsStore(_db);
        // Any stored value counts as already reported.
        if (settings.Get(FirstRunReportedKey) is not null) return true;
        if (_account is null) return false;
        var deviceId = settings.Get(DeviceIdKey);
        if (string.IsNullOrEmpty(deviceId))
        {
            // Created once per database and reused, so a retried report sends the same id.
            deviceId = Guid.NewGuid().ToString("N");
            settings.Set(DeviceIdKey, deviceId);
        }
        if (!await _account.ReportFirstRunAsync(AppVersion, deviceId!, ct)) return false;
        // The marker is written only after the server confirms, so a failed report is tried again
        // on the next call.
        settings.Set(FirstRunReportedKey, TimeScope.NowIso());
        return true;
    }

    /// <summary>登录时把上传队列的下一批交给账号服务器，并按结果处理这批记录。</summary>
    public async Task PushOnceAsync(CancellationToken ct)
    {
        // Returns without dequeuing anything when not signed in.
        if (_account is not { SignedIn: true }) return;
        var queue = new SyncQueueStore(_db);
        var batch = queue.NextBatch(PushBatchSize);
        if (batch is null || batch.Items.Count == 0) return;
        // The queue store receives both the batch and the push result and settles the items from
        // them.
        queue.Apply(batch, await _account.PushAsync(batch, ct));
    }

    /// <summary>服务器去重：账号服务器是否已有这些达人的联系方式。</summary>
    public Task<ContactPresenceResult> LookupContactsAsync(IReadOnlyCollection<string> appids, CancellationToken ct) =>
        _account is null
            ? Task.FromResult(new ContactPresenceResult(null, SignInAgain))
            : _account.LookupContactsAsync(appids, ct);

    /// <summary>账号服务器上本软件的最新版本；只有比本机新时才返回，任何失败为 null。</summary>
    public async Task<UpdateInfo?> CheckUpdateAsync()
    {
        try
        {
            using var response = await _http.GetAsync(
                $"https://www.veltavel.example/api/v1/software/{SoftwareAccountClient.Product}/latest");
            // Any status other than 200 counts as no update.
            if (response.StatusCode != HttpStatusCode.OK) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            // Requires ok set to true, a parsable version string, a parsable AppVersion, and a
            // strictly newer server version. Versions compare numerically per part, so server
            // 1.2.0 against local 1.10.0 gives null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("version", out var node) || node.ValueKind != JsonValueKind.String ||
                !Version.TryParse(node.GetString(), out var latest) ||
                !Version.TryParse(AppVersion, out var current) || latest <= current)
                return null;
            // The download page is the site's own, never a link taken from the answer.
            return new UpdateInfo(latest.ToString(), DownloadUrl);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or JsonException or InvalidOperationException)
        {
            // Network failure, timeout, malformed JSON or a JSON type mismatch all end as no
            // update; other exception types reach the caller.
            return null;
        }
    }
}

/// <summary>提示新版本并打开下载页。</summary>
public sealed class Updater(CloudService cloud)
{
    /// <summary>
    /// Opens info.Url only when the user answers Yes. The returned task is already complete.
    /// </summary>
    public Task PromptAndUpdateAsync(IWin32Window? owner, UpdateInfo info)
    {
        if (MessageBox.Show(owner, $"发现新版本 v{info.Version}（当前 v{cloud.AppVersion}）。是否打开官网下载页？",
                "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            LoginForm.OpenUrl(info.Url);
        return Task.CompletedTask;
    }
}
