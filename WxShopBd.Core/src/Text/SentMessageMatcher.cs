using System.Text.Json;

namespace WxShopBd.Core.Text;

/// <summary>在会话消息列表（user_get_room_msg 响应）里找刚发出的那条消息。</summary>
/// <remarks>
/// The receipt is read as the platform's message list: <c>msg_list</c> at the top level or under
/// <c>data</c>; each message carries <c>room_id</c> (or the list's container does), <c>is_fail</c>,
/// its text in <c>content</c>, a file's name in <c>file_name</c>, and <c>send_time</c> in seconds or
/// milliseconds.
/// </remarks>
public static class SentMessageMatcher
{
    public sealed record Result(bool Found, bool Failed, string Note);

    /// <summary>本会话里 sentAtMs 之后、正文与 text 相同的消息。</summary>
    public static Result Find(string body, string text, string roomId, long sentAtMs) =>
        Match(body, roomId, sentAtMs, m => Text(m, "content") is { } content && Same(content, text), "消息");

    /// <summary>本会话里 sentAtMs 之后、文件名含 keyword 的文件消息。</summary>
    public static Result FindByKeyword(string body, string keyword, string roomId, long sentAtMs) =>
        Match(body, roomId, sentAtMs, m => !string.IsNullOrWhiteSpace(keyword) && Text(m, "file_name") is { } name &&
            name.IndexOf(keyword, StringComparison.Ordinal) >= 0, "文件");

    private static Result Match(string body, string roomId, long sentAtMs, Func<JsonElement, bool> isIt, string what)
    {
        if (string.IsNullOrWhiteSpace(body) || string.IsNullOrWhiteSpace(roomId))
            return new(false, false, "回执为空");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object)
                root = data;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("msg_list", out var list) ||
                list.ValueKind != JsonValueKind.Array)
                return new(false, false, "回执里没有消息列表");
            var listRoom = Text(root, "room_id");
            foreach (var m in list.EnumerateArray())
            {
                if (m.ValueKind != JsonValueKind.Object) continue;
                // A message of another room, or of no known room, never confirms this send.
                if ((Text(m, "room_id") ?? listRoom) != roomId || !SentAtOrAfter(m, sentAtMs) || !isIt(m)) continue;
                return Failed(m)
                    ? new(true, true, $"平台把这条{what}标记为发送失败")
                    : new(true, false, $"平台已读回这条{what}");
            }
            return new(false, false, $"回执里还没有这条{what}");
        }
        catch (JsonException) { return new(false, false, "回执无法解析"); }
    }

    private static bool SentAtOrAfter(JsonElement m, long sentAtMs)
    {
        if (!m.TryGetProperty("send_time", out var v)) return false;
        long t;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) t = n;
        else if (v.ValueKind != JsonValueKind.String || !long.TryParse(v.GetString(), out t)) return false;
        // Seconds are compared at second precision, so a send in the same second still counts.
        return t < 100_000_000_000 ? t >= sentAtMs / 1000 : t >= sentAtMs;
    }

    private static bool Failed(JsonElement m) =>
        m.TryGetProperty("is_fail", out var v) && (v.ValueKind == JsonValueKind.True ||
            v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n != 0 ||
            v.ValueKind == JsonValueKind.String && v.GetString() is "1" or "true");

    private static string? Text(JsonElement o, string name) =>
        !o.TryGetProperty(name, out var v) ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString()
        : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;

    // The client may turn CRLF into LF and trim the edges of what was typed.
    private static bool Same(string a, string b) =>
        string.Equals(a.Replace("\r\n", "\n").Trim(), b.Replace("\r\n", "\n").Trim(), StringComparison.Ordinal);
}
