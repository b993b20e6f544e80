using System.Text.Json;
using WxShopBd.Core.Data;

namespace WxShopBd.Core.Tasks;

/// <summary>每日任务的营业日：本机时区的日历日（与统计页的“本机日期”一致）。</summary>
public static class DailyTaskClock
{
    public static DateOnly Day(DateTimeOffset now) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);

    /// <summary>本机时区该日 0 点；DailyTaskStore 以 [Start(day), Start(day+1)) 为一天的窗口。</summary>
    public static DateTimeOffset Start(DateOnly day)
    {
        var midnight = DateTime.SpecifyKind(day.ToDateTime(), DateTimeKind.Unspecified);
        return new DateTimeOffset(midnight, TimeZoneInfo.Local.GetUtcOffset(midnight));
    }
}

/// <summary>每日发送步骤的稳定键。</summary>
public static class DailyTaskExecution
{
    /// <summary>
    /// Hashed like SendStepStore.Key, but from the daily step identity instead of the payload, so
    /// editing the daily text does not make the same step of the same day sendable twice.
    /// </summary>
    public static string MessageKey(string stepIdentity, string appid, long flowId, long stepId, string kind) =>
        SendStepStore.PayloadHash(JsonSerializer.Serialize(new object[] { stepIdentity, appid, flowId, stepId, kind }));
}
