namespace WxShopBd.App;

/// <summary>建会话遇到“操作频繁”时的冷却：每轮 3 分钟，连续 10 轮后放弃。</summary>
public sealed class ContactFrequencyCooldown(int consecutiveWaits)
{
    private const int MaxRounds = 10;
    private static readonly TimeSpan Round = TimeSpan.FromMinutes(3);

    public int ConsecutiveWaits { get; private set; } = consecutiveWaits;

    /// <summary>ClientOps 把平台的限频提示写成以此开头的文本，只有它会被冷却重试。</summary>
    internal const string LimitedText = "联系操作频繁，平台要求稍后再试";

    public static bool IsLimited(string? error) => error?.StartsWith(LimitedText, StringComparison.Ordinal) == true;

    public void MarkContactConfirmed() => ConsecutiveWaits = 0;

    /// <summary>
    /// Waits one round and returns true, or returns false at once when ten rounds in a row were
    /// already used. The per-creator timeout is paused for the wait, so a cooldown never counts as
    /// that creator's timeout; authorization is checked again before the caller retries.
    /// </summary>
    public async Task<bool> WaitBeforeRetryAsync(Action checkAuthorization, Action<bool> pauseTimeout, Action<string> report, CancellationToken ct)
    {
        if (ConsecutiveWaits >= MaxRounds) return false;
        ConsecutiveWaits++;
        var end = DateTime.UtcNow + Round;
        pauseTimeout(true);
        try
        {
            for (var left = Round; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
            {
                report($"联系操作频繁，第 {ConsecutiveWaits}/{MaxRounds} 次冷却，还剩 {(int)left.TotalMinutes}:{left.Seconds:00}");
                // Reports every 10 s; the last slice ends exactly at the round's end.
                await Task.Delay(left < TimeSpan.FromSeconds(10) ? left : TimeSpan.FromSeconds(10), ct);
            }
        }
        finally { pauseTimeout(false); }
        checkAuthorization();
        return true;
    }
}
