using WxShopBd.Core.Domain;
using WxShopBd.Core.Time;

namespace WxShopBd.Core.Text;

/// <summary>达人详情字段的只读明细行。</summary>
public sealed record TalentDetailField(string Group, string Name, string Value, string? Period);

/// <summary>把公开详情响应与列表兜底值合并为固定顺序的只读展示数据。</summary>
public sealed class TalentDetailSnapshot
{
    /// <summary>
    /// Period labels tell staff whether a value came from the detail responses, the fan profile or
    /// the list.
    /// </summary>
    private const string DetailPeriod = "近30日（采集时）";
    private const string FansPeriod = "平台默认画像";
    private const string ListPeriod = "列表值（采集时）";
    public IReadOnlyList<TalentDetailField> Fields { get; }
    public string CollectedLocal { get; }

    private TalentDetailSnapshot(IReadOnlyList<TalentDetailField> fields, string collectedLocal)
    {
        Fields = fields;
        CollectedLocal = collectedLocal;
    }

    /// <summary>
    /// Always yields the same 25 rows in this order, whatever data exists. A missing value becomes
    /// "" rather than dropping the row.
    /// </summary>
    public static TalentDetailSnapshot From(Talent talent)
    {
        ArgumentNullException.ThrowIfNull(talent);
        var parsed = TalentDetailParser.Parse(talent.DetailCoreJson, talent.DetailFansJson, talent.DetailSalesJson);
        var fields = new List<TalentDetailField>();
        // The detail value wins. The period switches to ListPeriod only when the list value is
        // used and non-blank; when both are missing, the row keeps DetailPeriod with an empty
        // value.
        Add("带货概览", "带货销售额", parsed.Gmv ?? talent.Gmv, parsed.Gmv is null && !string.IsNullOrWhiteSpace(talent.Gmv) ? ListPeriod : DetailPeriod);
        Add("带货概览", "客单价", parsed.PerUvPrice ?? talent.PerUvPrice, parsed.PerUvPrice is null && !string.IsNullOrWhiteSpace(talent.PerUvPrice) ? ListPeriod : DetailPeriod);
        Add("带货概览", "粉丝数", parsed.FansNumber ?? talent.FansNumber, parsed.FansNumber is null && !string.IsNullOrWhiteSpace(talent.FansNumber) ? ListPeriod : DetailPeriod);
        Add("带货概览", "总销量", parsed.PayProductCnt ?? talent.PayProductCnt, DetailPeriod);
        Add("带货概览", "跟买人数", parsed.PayUv ?? talent.PayUv, DetailPeriod);
        Add("带货概览", "回头客", parsed.RepeatCustomerUv ?? talent.RepeatCustomerUv, DetailPeriod);
        // Channel share and all ratios exist only in detail responses, so they have no list
        // fallback.
        Add("带货概览", "渠道占比", parsed.ChannelShare, DetailPeriod);
        Add("粉丝特征", "粉丝性别", parsed.FansSex ?? talent.FansSex, FansPeriod);
        Add("粉丝特征", "性别占比", parsed.FansSexRatio, FansPeriod);
        Add("粉丝特征", "粉丝年龄", parsed.FansAge ?? talent.FansAge, FansPeriod);
        Add("粉丝特征", "年龄占比", parsed.FansAgeRatio, FansPeriod);
        Add("粉丝特征", "粉丝地域", parsed.FansCityLevel ?? talent.FansCityLevel, FansPeriod);
        Add("粉丝特征", "地域占比", parsed.FansCityLevelRatio, FansPeriod);
        Add("粉丝特征", "粉丝人群类别", parsed.FansEcomLevel ?? talent.FansEcomLevel, FansPeriod);
        Add("粉丝特征", "人群类别占比", parsed.FansEcomLevelRatio, FansPeriod);
        Add("粉丝特征", "粉丝购物偏好", parsed.FansPrefCate ?? talent.FansPrefCate, FansPeriod);
        Add("粉丝特征", "粉丝购买力区间", parsed.FansPrefPrice ?? talent.FansPrefPrice, FansPeriod);
        Add("直播带货", "直播销售额", parsed.LiveGmv ?? talent.LiveGmv, parsed.LiveGmv is null && !string.IsNullOrWhiteSpace(talent.LiveGmv) ? ListPeriod : DetailPeriod);
        Add("直播带货", "直播场均成交额", parsed.LiveAvgPayGmv ?? talent.LiveAvgPayGmv, DetailPeriod);
        Add("直播带货", "直播场均观看人数", parsed.LiveAvgUv ?? talent.LiveAvgUv, DetailPeriod);
        Add("直播带货", "总带货场次", parsed.LiveCnt ?? talent.LiveCnt, DetailPeriod);
        Add("短视频带货", "短视频销售额", parsed.VideoGmv ?? talent.VideoGmv, parsed.VideoGmv is null && !string.IsNullOrWhiteSpace(talent.VideoGmv) ? ListPeriod : DetailPeriod);
        Add("短视频带货", "短视频平均成交额", parsed.VideoAvgPayGmv, DetailPeriod);
        Add("短视频带货", "短视频平均点赞数", parsed.VideoAvgLikeCount, DetailPeriod);
        Add("短视频带货", "带货视频数", parsed.VideoCnt ?? talent.VideoCnt, DetailPeriod);

        // Empty when TimeScope.Parse cannot read the stored time; otherwise formatted as local
        // "yyyy-MM-dd HH:mm".
        return new TalentDetailSnapshot(fields.AsReadOnly(), TimeScope.Parse(talent.DetailCollectedAt) is null ? "" : TimeScope.Local(talent.DetailCollectedAt, "yyyy-MM-dd HH:mm"));

        // Value is never null. Whitespace is stored as "".
        void Add(string group, string name, string? value, string? period = DetailPeriod)
            => fields.Add(new TalentDetailField(group, name, string.IsNullOrWhiteSpace(value) ? "" : value!, period));
    }
}
