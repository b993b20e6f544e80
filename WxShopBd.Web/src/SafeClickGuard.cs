/*
 * Keeps clicks away from risky buttons by checking text against one keyword list, both in C#
 * through IsDangerous and inside the page through a generated script. SafeClickByTextJs embeds
 * that list and the target text in a self-contained function. The function clicks only when no
 * keyword matches and the element is outside any form, and it returns a status string telling the
 * caller what happened.
 */
namespace WxShopBd.Web;

/// <summary>
/// 点击安全闸门——项目的安全核心。
/// 硬规则一：只远程读数据，绝不点击发送/确认/邀约按钮。
/// </summary>
public static class SafeClickGuard
{
    /// <summary>危险关键词：含其中任意一个的按钮，一律拒绝点击。</summary>
    private static readonly string[] Blacklist =
        { "发送","发出","发名片","发送名片","发消息","发起","邀请","邀约","确认",
          "确定","提交","下单","支付","同意","接受","删除","send","submit","confirm","invite" };

    /// <summary>判断一段文本是否命中危险词。</summary>
    public static bool IsDangerous(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Matching is substring-based and case-insensitive, so "Send now" or "重新发送" both count as
        // dangerous.
        var t = text.Trim().ToLowerInvariant();
        foreach (var w in Blacklist)
            if (t.Contains(w.ToLowerInvariant())) return true;
        return false;
    }

    /// <summary>
    /// 生成"按文本点击元素"的安全注入脚本。
    /// 规则：命中黑名单→拒绝；命中表单→拒绝；无匹配返回标记串由调用方判定。
    /// </summary>
    public static string SafeClickByTextJs(string exactText)
    {
        // Backslashes are escaped before single quotes so the text can sit inside a single-quoted
        // JS literal, turning it's into it\'s.
        var safeText = exactText.Replace("\\", "\\\\").Replace("'", "\\'");
        var bl = string.Join(",", Blacklist.Select(w => "'" + w.Replace("'", "\\'").ToLowerInvariant() + "'"));
        return
            "(function(){\n" +
            "  var target='" + safeText + "';\n" +
            "  var blk=[" + bl + "];\n" +
            "  function t(e){return (e.textContent||'').trim();}\n" +
            "  var el=[].slice.call(document.querySelectorAll('*')).filter(function(e){return e.children.length===0&&t(e)===target;})[0];\n" +
            "  if(!el) return 'REFUSED:not-found';\n" +
            "  var low=t(el).toLowerCase();\n" +
            "  for(var i=0;i<blk.length;i++){ if(low.indexOf(blk[i])>=0) return 'REFUSED:danger-word'; }\n" +
            "  if(el.closest('form')) return 'REFUSED:inside-form';\n" +
            "  el.click(); return 'CLICKED';\n" +
            "})();";
    }
}
