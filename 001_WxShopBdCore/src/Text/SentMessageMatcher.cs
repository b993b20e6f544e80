namespace WxShopBd.Core.Text;

/// <summary>在会话消息列表（user_get_room_msg 响应）里找刚发出的那条消息。</summary>
public static class SentMessageMatcher
{
    public sealed record Result(bool Found, bool Failed, string Note);

    public static Result Find(string body, string text, string roomId, long sentAtMs) =>
        throw new NotImplementedException("[core-stores]");

    public static Result FindByKeyword(string body, string keyword, string roomId, long sentAtMs) =>
        throw new NotImplementedException("[core-stores]");
}
