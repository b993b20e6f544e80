using System.Globalization;
using System.Text.Json;

namespace WxShopBd.Core.Text;

/// <summary>
/// 解析公开的达人详情响应，把字段放入固定展示项。
/// </summary>
public static class TalentDetailParser
{
    /// <summary>
    /// Every field is a display string or null. Null means the key was absent, blank, or neither a
    /// string nor a number.
    /// </summary>
    public sealed class Detail
    {
        public string? Gmv { get; init; }
        public string? PerUvPrice { get; init; }
        public string? FansNumber { get; init; }
        public string? ChannelShare { get; init; }
        public string? PayProductCnt { get; init; }
        public string? PayUv { get; init; }
        public string? RepeatCustomerUv { get; init; }
        public string? FansSex { get; init; }
        public string? FansAge { get; init; }
        public string? FansCityLevel { get; init; }
        public string? FansEcomLevel { get; init; }
        public string? FansPrefPrice { get; init; }
        public string? FansPrefCate { get; init; }
        public string? FansSexRatio { get; init; }
        public string? FansAgeRatio { get; init; }
        public string? FansCityLevelRatio { get; init; }
        public string? FansEcomLevelRatio { get; init; }
        public string? LiveGmv { get; init; }
        public string? LiveAvgPayGmv { get; init; }
        public string? LiveAvgUv { get; init; }
        public string? LiveCnt { get; init; }
        public string? VideoCnt { get; init; }
        public string? VideoGmv { get; init; }
        public string? VideoAvgPayGmv { get; init; }
        public string? VideoAvgLikeCount { get; init; }
    }

    /// <summary>
    /// Each input may be null, blank, malformed, non-object or carry a non-zero code. All fields
    /// drawn from that input are then null, and the others are unaffected.
    /// </summary>
    public static Detail Parse(string? coreJson, string? fansJson, string? salesJson)
    {
        var core = TryRoot(coreJson);
        var sales = TryRoot(salesJson);
        JsonElement? fans = null;
        var fansRoot = TryRoot(fansJson);
        // Fan fields are read only from a nested fanFeatureInfo object. Without it, every fan
        // field and ratio is null.
        if (fansRoot is { } fr && fr.TryGetProperty("fanFeatureInfo", out var f) && f.ValueKind == JsonValueKind.Object)
            fans = f;

        return new Detail
        {
            Gmv = Str(core, "gmv"),
            PerUvPrice = Str(core, "perUvPrice"),
            FansNumber = Str(core, "fansNumber"),
            ChannelShare = Channels(core),
            PayProductCnt = Str(core, "payProductCnt"),
            PayUv = Str(core, "payUv"),
            RepeatCustomerUv = Str(core, "repeatCustomeUv"),
            FansSex = Str(fans, "featureSex"),
            FansAge = Str(fans, "featureAge"),
            FansCityLevel = Str(fans, "featureProvince"),
            FansEcomLevel = Str(fans, "featureEcomUserLevel"),
            FansPrefPrice = Str(fans, "perUvPrice"),
            FansPrefCate = Str(fans, "userFirstCateName"),
            FansSexRatio = PairedRatio(fans, "featureSex", "featureSexRatio"),
            FansAgeRatio = PairedRatio(fans, "featureAge", "featureAgeRatio"),
            FansCityLevelRatio = PairedRatio(fans, "featureProvince", "featureProvinceRatio"),
            FansEcomLevelRatio = PairedRatio(fans, "featureEcomUserLevel", "featureEcomUserLevelRatio"),
            LiveGmv = Str(sales, "liveGmv"),
            LiveAvgPayGmv = Str(sales, "liveAvgPayGmv"),
            LiveAvgUv = Str(sales, "liveAvgUv"),
            LiveCnt = Str(sales, "liveCnt"),
            VideoCnt = Str(sales, "videoCnt"),
            VideoGmv = Str(sales, "videoGmv"),
            VideoAvgPayGmv = Str(sales, "videoAvgPayGmv"),
            VideoAvgLikeCount = Str(sales, "videoAvgLikeCount"),
        };
    }

    /// <summary>是否含任一明细接口的有效数据。</summary>
    public static bool HasUsableData(string? json) => HasCoreData(json) || HasFansData(json) || HasSalesData(json);

    internal static bool HasCoreData(string? json)
    {
        var root = TryRoot(json);
        // The key list must match the keys read in Parse, so that a body with any displayable core
        // value counts as usable.
        return Any(root, "gmv", "perUvPrice", "fansNumber", "payProductCnt", "payUv", "repeatCustomeUv")
            || Channels(root) is not null;
    }

    internal static bool HasFansData(string? json)
    {
        var root = TryRoot(json);
        // Only label keys are checked, so a body with ratios but no labels counts as empty.
        // PairedRatio would show nothing for it anyway.
        return root is { } r && r.TryGetProperty("fanFeatureInfo", out var f)
            && Any(f, "featureSex", "featureAge", "featureProvince", "featureEcomUserLevel", "perUvPrice", "userFirstCateName");
    }

    internal static bool HasSalesData(string? json)
        => Any(TryRoot(json), "liveGmv", "liveAvgPayGmv", "liveAvgUv", "liveCnt", "videoGmv", "videoAvgPayGmv", "videoAvgLikeCount", "videoCnt");

    /// <summary>
    /// Goes through Str, so blank strings, booleans and nested values do not count as data.
    /// </summary>
    private static bool Any(JsonElement? root, params string[] names)
        => names.Any(name => Str(root, name) is not null);

    /// <summary>
    /// A missing "code" is accepted. Any "code" that is not the integer 0, including the string
    /// "0", rejects the whole body.
    /// </summary>
    private static JsonElement? TryRoot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            // 详情体可能是 {"code":0,...}；若携带非零错误码则视为无数据
            if (r.TryGetProperty("code", out var c))
            {
                if (c.ValueKind != JsonValueKind.Number || !c.TryGetInt32(out var ci) || ci != 0)
                    return null;
            }
            // The document is disposed on return, so the element must be cloned to stay readable.
            return r.Clone();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Numbers keep their raw JSON text, e.g. 12.50 stays "12.50".
    /// </summary>
    private static string? Str(JsonElement? o, string name)
    {
        if (o is not { ValueKind: JsonValueKind.Object } obj) return null;
        if (!obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => EmptyToNull(v.GetString()),
            JsonValueKind.Number => v.ToString(),
            _ => null,
        };
    }

    /// <summary>
    /// A ratio is shown only when its label exists, so a percentage never appears without the value
    /// it describes.
    /// </summary>
    private static string? PairedRatio(JsonElement? root, string label, string ratio)
        => Str(root, label) is null ? null : Percentage(root, ratio);

    /// <summary>
    /// 10000 units map to 1%, and only 0 to 1,000,000 (0% to 100%) is accepted. For example, 253400
    /// becomes "25.3%". The invariant culture keeps "." as the decimal separator.
    /// </summary>
    private static string? Percentage(JsonElement? root, string name)
        => root is { ValueKind: JsonValueKind.Object } o
            && o.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetDecimal(out var d)
            && d >= 0
            && d <= 1_000_000
            ? (d / 10000m).ToString("0.0", CultureInfo.InvariantCulture) + "%"
            : null;

    /// <summary>
    /// Entries missing a description or a valid ratio are skipped. Two entries give "渠道编号
    /// A：25.3%；渠道编号 B：74.7%", and none gives null.
    /// </summary>
    private static string? Channels(JsonElement? root)
    {
        if (root is not { ValueKind: JsonValueKind.Object } o
            || !o.TryGetProperty("promotionSceneDetailList", out var list)
            || list.ValueKind != JsonValueKind.Array)
            return null;
        var parts = new List<string>();
        foreach (var item in list.EnumerateArray())
        {
            var desc = Str(item, "sceneDesc");
            var ratio = Percentage(item, "ratio");
            if (desc is not null && ratio is not null)
                parts.Add($"渠道编号 {desc}：{ratio}");
        }
        return parts.Count == 0 ? null : string.Join("；", parts);
    }

    private static string? EmptyToNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
