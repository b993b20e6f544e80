using WxShopBd.App;
using WxShopBd.Core.Data;
using WxShopBd.Core.Tasks;
using Xunit;

namespace WxShopBd.Tests;

public sealed class DailyTests
{
    [Fact]
    public void PanelPlansSurviveSaveAndReadShopsKeepsTypedRows()
    {
        using var temp = new TempDb();
        var store = new DailyTaskStore(temp.Db);
        store.SavePlans([new DailyShopPlan("A店", 5, 2, 30, true, """{"FlowId":7}""")]);
        using (var panel = new DailyTasksPanel())
        {
            panel.SetFlowChoices([new DailyFlowChoice(7, "话术 A"), new DailyFlowChoice(8, "话术 B")]);
            panel.LoadPlans(store.ReadPlans(), [], new DailyRunConfiguration(false, true, default));
            Assert.False(panel.HasUnsavedChanges);
            Assert.True(panel.RepeatDaily);
            panel.UpsertShops([" A店 ", "B店"]);
            Assert.True(panel.HasUnsavedChanges);
            panel.SelectShopFlow("B店", 8);
            var captured = new List<(string, long?)>();
            store.SavePlans(panel.GetEditedPlans((shop, flow) => { captured.Add((shop, flow)); return $$"""{"FlowId":{{flow?.ToString() ?? "null"}}}"""; }));
            Assert.Equal([("A店", (long?)7), ("B店", 8)], captured);
        }
        var plans = new DailyTaskStore(temp.Db).ReadPlans();
        Assert.Equal(new DailyShopPlan("A店", 5, 2, 30, true, """{"FlowId":7}"""), plans[0]);
        Assert.Equal(new DailyShopPlan("B店", 0, 0, 50, true, """{"FlowId":8}"""), plans[1]);
    }
}
