using WxShopBd.Core.Data;
using WxShopBd.Core.Tasks;

namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    public string CaptureDailyExecutionJson(long? flowId) => throw new NotImplementedException("[daily]");

    public Task<DailyWorkResult> RunDailyWorkAsync(DailyWorkItem work, DailyTaskStore store, CancellationToken ct) =>
        throw new NotImplementedException("[daily]");
}
