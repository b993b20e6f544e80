/*
 * A mutable row shape for the talents table: one talent record with its collected metrics, contact
 * details and detail-page data.
 */
namespace WxShopBd.Core.Domain;

/// <summary>talents 表的一行（列见 AppDatabase 与 TalentStore.ReadTalent）。</summary>
public sealed class Talent
{
    public long Id { get; set; }
    public string TalentAppid { get; set; } = "";
    public string? OpenFinderId { get; set; }
    public string? FinderUsername { get; set; }
    public string Nickname { get; set; } = "";
    public string? HeadImg { get; set; }
    public int? SexType { get; set; }
    /// <summary>
    /// Fan counts, the GMV figures and the other metric values are kept as nullable text, so no
    /// parsing or rounding happens on this type.
    /// </summary>
    public string? FansNumber { get; set; }
    public int? HasContact { get; set; }
    public int? CanInvoice { get; set; }
    public int? OfficialCertification { get; set; }
    public string? TopCatsJson { get; set; }
    public string? Gmv { get; set; }
    public string? PerUvPrice { get; set; }
    public string? LiveGmv { get; set; }
    public string? VideoGmv { get; set; }
    public string? WindowsScore { get; set; }
    public string? BizPayGmv { get; set; }
    public string? RoomId { get; set; }
    /// <summary>
    /// BdStatus is the only status field with a non-empty default, so a new Talent starts with that
    /// status unless it is set.
    /// </summary>
    public string BdStatus { get; set; } = "待联系";
    public string? LastContactedAt { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// CollectedAt and UpdatedAt are text timestamps that stay empty until set. The other nullable
    /// *At fields are null when unknown.
    /// </summary>
    public string CollectedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string? WechatId { get; set; }
    public string? Phone { get; set; }
    public string? ContactNote { get; set; }
    public string? ContactGotAt { get; set; }
    public string? DetailCollectedAt { get; set; }
    public string? PayProductCnt { get; set; }
    public string? PayUv { get; set; }
    public string? RepeatCustomerUv { get; set; }
    public string? FansSex { get; set; }
    public string? FansAge { get; set; }
    public string? FansCityLevel { get; set; }
    public string? FansEcomLevel { get; set; }
    public string? FansPrefPrice { get; set; }
    public string? FansPrefCate { get; set; }
    public string? LiveAvgPayGmv { get; set; }
    public string? LiveAvgUv { get; set; }
    public string? LiveCnt { get; set; }
    public string? VideoCnt { get; set; }
    /// <summary>
    /// The Detail*Json fields hold JSON text as stored, and nothing here parses them.
    /// </summary>
    public string? DetailCoreJson { get; set; }
    public string? DetailFansJson { get; set; }
    public string? DetailSalesJson { get; set; }
}
