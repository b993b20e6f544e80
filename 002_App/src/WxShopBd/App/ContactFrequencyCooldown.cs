namespace WxShopBd.App;

/// <summary>建会话遇到“操作频繁”时的冷却：每轮 3 分钟，连续 10 轮后放弃。</summary>
public sealed class ContactFrequencyCooldown(int consecutiveWaits)
{
    public int ConsecutiveWaits { get; private set; } = consecutiveWaits;

    public static bool IsLimited(string? error) => throw new NotImplementedException("[page-ops]");

    public void MarkContactConfirmed() => ConsecutiveWaits = 0;

    public Task<bool> WaitBeforeRetryAsync(Action checkAuthorization, Action<bool> pauseTimeout, Action<string> report, CancellationToken ct) =>
        throw new NotImplementedException("[page-ops]");
}
