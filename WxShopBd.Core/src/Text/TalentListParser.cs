using System.Text.Json;
using WxShopBd.Core.Domain;

namespace WxShopBd.Core.Text;

/// <summary>
/// 解析 GetFinderList 响应体。
/// finderInfo 映射达人资料；promotionInfo 映射 Talent.Gmv / PerUvPrice /
/// LiveGmv / VideoGmv 等推广数据；accountList 提供账号标识。
/// </summary>
public static class TalentListParser
{
    /// <summary>
    /// Blank, malformed or non-object input gives an empty list and 0. TotalNum is the response's
    /// own count and can exceed the list, since unusable entries are dropped.
    /// </summary>
    public static (List<Talent> Talents, int TotalNum) Parse(string? json)
    {
        var list = new List<Talent>();
        var total = 0;
        if (string.IsNullOrWhiteSpace(json)) return (list, 0);

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch { return (list, 0); }

        // Only strings and ints are copied out, so nothing refers to the document after disposal.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (list, 0);

            total = GetInt(root, "totalNum") ?? 0;
            if (!root.TryGetProperty("list", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return (list, total);

            foreach (var item in arr.EnumerateArray())
            {
                var t = ParseOne(item);
                if (t is not null) list.Add(t);
            }
        }
        return (list, total);
    }

    private static Talent? ParseOne(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;

        var appid = GetString(item, "talentAppid") ?? "";

        // An absent or non-object section becomes a default element. TryGetProperty throws on one,
        // so every read below is guarded by its ValueKind check.
        var finder = item.TryGetProperty("finderInfo", out var fi) && fi.ValueKind == JsonValueKind.Object
            ? fi : default;
        var promo = item.TryGetProperty("promotionInfo", out var pi) && pi.ValueKind == JsonValueKind.Object
            ? pi : default;

        var t = new Talent
        {
            TalentAppid = appid,
            Nickname = finder.ValueKind == JsonValueKind.Object ? GetString(finder, "nickname") ?? "" : "",
            HeadImg = finder.ValueKind == JsonValueKind.Object ? GetString(finder, "headImg") : null,
            SexType = finder.ValueKind == JsonValueKind.Object ? GetInt(finder, "finderSexType") : null,
            FansNumber = finder.ValueKind == JsonValueKind.Object ? GetString(finder, "fansNumber") : null,
            HasContact = finder.ValueKind == JsonValueKind.Object ? GetInt(finder, "hasContact") : null,
            CanInvoice = finder.ValueKind == JsonValueKind.Object ? GetInt(finder, "canInvoice") : null,
            OfficialCertification = finder.ValueKind == JsonValueKind.Object ? GetInt(finder, "officialCertification") : null,
            TopCatsJson = finder.ValueKind == JsonValueKind.Object && finder.TryGetProperty("topCatList", out var tc)
                ? tc.GetRawText() : null,
            Gmv = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "gmv") : null,
            PerUvPrice = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "perUvPrice") : null,
            LiveGmv = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "liveGmv") : null,
            VideoGmv = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "videoGmv") : null,
            WindowsScore = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "windowsScore") : null,
            BizPayGmv = promo.ValueKind == JsonValueKind.Object ? GetString(promo, "bizPayGmv") : null,
        };

        // accountList 中首个对象提供 openfinderid 与 finderUsername
        if (item.TryGetProperty("accountList", out var accs) && accs.ValueKind == JsonValueKind.Array)
        {
            // Only the first object entry is used. Keys missing from it leave the fields null.
            foreach (var acc in accs.EnumerateArray())
            {
                if (acc.ValueKind != JsonValueKind.Object) continue;
                t.OpenFinderId = GetString(acc, "openfinderid") ?? t.OpenFinderId;
                t.FinderUsername = GetString(acc, "finderUsername") ?? t.FinderUsername;
                break;
            }
        }

        // An entry with neither appid nor nickname cannot be identified and is dropped.
        if (string.IsNullOrWhiteSpace(t.TalentAppid) && string.IsNullOrWhiteSpace(t.Nickname))
            return null;

        return t;
    }

    /// <summary>
    /// Unlike the detail parser, blank strings are returned as they are.
    /// </summary>
    private static string? GetString(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.ToString(),
            _ => null,
        };
    }

    /// <summary>
    /// Accepts an integer or a numeric string. Fractions and out-of-range values give null.
    /// </summary>
    private static int? GetInt(JsonElement o, string name)
    {
        if (!o.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j)) return j;
        return null;
    }
}
