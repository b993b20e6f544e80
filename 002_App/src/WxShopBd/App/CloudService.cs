using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;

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
    private readonly AppDatabase _db;
    private readonly TalentStore _talents;
    private readonly SoftwareAccountClient? _account;

    public CloudService(AppDatabase db, TalentStore talents, string appVersion, SoftwareAccountClient? account)
    {
        _db = db; _talents = talents; AppVersion = appVersion; _account = account;
    }

    public event Action? StateChanged;

    public long UserId => _account?.UserId ?? 0;
    public string AppVersion { get; }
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
        if (!Licensed) throw new ActivationRequiredException(LicenseMessage);
    }

    public (bool Ok, string? Message) ApplyAccountStatus(SoftwareAccountClient.Status? status, string? error, long requestedAt) =>
        throw new NotImplementedException("[cloud]");

    public Task<(bool Ok, string? Message)> RefreshLicenseAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("[cloud]");

    public Task<bool> RequireOnlineLicenseAsync(IWin32Window owner) => throw new NotImplementedException("[cloud]");

    public Task<string?> ClaimTrialAsync() => throw new NotImplementedException("[cloud]");

    public void MarkAgreed(string agreementVersion) => throw new NotImplementedException("[cloud]");

    public Task<bool> ReportFirstRunAsync(CancellationToken ct) => throw new NotImplementedException("[cloud]");

    public Task PushOnceAsync(CancellationToken ct) => throw new NotImplementedException("[cloud]");

    /// <summary>服务器去重：账号服务器是否已有这些达人的联系方式。</summary>
    public Task<ContactPresenceResult> LookupContactsAsync(IReadOnlyCollection<string> appids, CancellationToken ct) =>
        throw new NotImplementedException("[cloud]");

    public Task<UpdateInfo?> CheckUpdateAsync() => throw new NotImplementedException("[cloud]");
}

/// <summary>提示新版本并打开下载页。</summary>
public sealed class Updater(CloudService cloud)
{
    public Task PromptAndUpdateAsync(IWin32Window? owner, UpdateInfo info) => throw new NotImplementedException("[cloud]");
}
