namespace WxShopBd.Core.Tasks;

/// <summary>每日任务的营业日。</summary>
public static class DailyTaskClock
{
    public static DateOnly Day(DateTimeOffset now) => throw new NotImplementedException("[core-stores]");

    public static DateTimeOffset Start(DateOnly day) => throw new NotImplementedException("[core-stores]");
}

/// <summary>每日发送步骤的稳定键。</summary>
public static class DailyTaskExecution
{
    public static string MessageKey(string stepIdentity, string appid, long flowId, long stepId, string kind) =>
        throw new NotImplementedException("[core-stores]");
}
