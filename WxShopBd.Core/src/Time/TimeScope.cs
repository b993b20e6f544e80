/*
 * Produces the current time as UTC round-trip text and turns stored text back into a
 * DateTimeOffset or a local display string. Parse uses AssumeUniversal, so text without an offset
 * is read as UTC, and null, empty or unreadable text gives null.
 */
using System.Globalization;

namespace WxShopBd.Core.Time;

/// <summary>库里所有 *_at 列的时间文本：UTC、round-trip "O" 格式。</summary>
public static class TimeScope
{
    /// <summary>
    /// The 'O' format on a UTC DateTimeOffset ends in +00:00, so the stored text always carries its
    /// offset.
    /// </summary>
    public static string NowIso() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>读库里的时间文本；读不出时为 null。</summary>
    public static DateTimeOffset? Parse(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed : null;

    /// <summary>库里的 UTC 文本按本机时区显示；读不出时为 ""。</summary>
    public static string Local(string? value, string format) =>
        Parse(value)?.ToLocalTime().ToString(format, CultureInfo.InvariantCulture) ?? "";
}
