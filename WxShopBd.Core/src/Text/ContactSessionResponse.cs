using System.Text.RegularExpressions;

namespace WxShopBd.Core.Text;

/// <summary>建会话时平台给出的提示文本。</summary>
public static class ContactSessionResponse
{
    // The notice must name the day, the contact (查看, 联系方式 or 联系达人) and a used-up limit;
    // "未达上限" or a plain remaining count does not stop the shop.
    private static readonly Regex Day = new("今日|今天|当日|当天|本日");
    private static readonly Regex Contact = new("查看|联系");
    private static readonly Regex UsedUp = new("(?<![未没不])(已达|达到|到达)[^，。！,.!]{0,8}上限|已用完|已用尽|已耗尽|次数已满");

    /// <summary>只有明确说当日查看联系方式或联系达人额度已用完时为 true。</summary>
    public static bool ExplicitContactQuota(string? notice) =>
        !string.IsNullOrWhiteSpace(notice) && Day.IsMatch(notice) && Contact.IsMatch(notice) && UsedUp.IsMatch(notice);
}
