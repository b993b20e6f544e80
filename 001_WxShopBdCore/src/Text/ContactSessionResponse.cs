namespace WxShopBd.Core.Text;

/// <summary>建会话时平台给出的提示文本。</summary>
public static class ContactSessionResponse
{
    /// <summary>只有明确说当日查看联系方式额度已用完时为 true。</summary>
    public static bool ExplicitContactQuota(string? notice) => throw new NotImplementedException("[core-stores]");
}
