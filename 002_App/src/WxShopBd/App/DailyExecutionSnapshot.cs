using WxShopBd.Core.Data;
using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

/// <summary>每日任务边界的结果：抛出后结束这一段执行。</summary>
public sealed class DailyExecutionBoundaryException(DailyWorkResult result) : Exception(result.Detail)
{
    public DailyWorkResult Result { get; } = result;
}

/// <summary>每日计划保存时捕获的广场条件与发送序列。</summary>
public sealed class DailyExecutionSnapshot
{
    public static DailyExecutionSnapshot Parse(string executionJson) => throw new NotImplementedException("[daily]");

    public void ValidateFlow(AppDatabase db, bool requireFlow) => throw new NotImplementedException("[daily]");
}
