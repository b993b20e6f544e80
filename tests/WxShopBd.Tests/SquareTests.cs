using WxShopBd.App;
using WxShopBd.Core.Data;
using Xunit;

namespace WxShopBd.Tests;

public sealed class SquareTests
{
    private static SquarePanel Panel(TempDb temp)
    {
        var talents = new TalentStore(temp.Db);
        return new SquarePanel(temp.Db, talents, new OpLogStore(temp.Db), () => null!,
            cloud: new CloudService(temp.Db, talents, "1.0.0", null));
    }

    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    [Fact]
    public void OptionsSurviveARestartThroughSettings()
    {
        using var temp = new TempDb();
        using (var panel = Panel(temp))
        {
            Assert.False(panel.IsExecuting);
            Find<ComboBox>(panel, "squareCreatorType").SelectedIndex = 2;
            Find<ComboBox>(panel, "squareSalesMetric").SelectedIndex = 1;
            Find<NumericUpDown>(panel, "squareMinimumWan").Value = 12.5m;
            Find<CheckBox>(panel, "squareMaximumUnlimited").Checked = false;
            Find<NumericUpDown>(panel, "squareMaximumWan").Value = 80;
            Find<ComboBox>(panel, "squarePlatformContact").SelectedIndex = 1;
            Find<ComboBox>(panel, "squareContactDedup").SelectedIndex = 1;
            Find<NumericUpDown>(panel, "squareMaximumCount").Value = 60;
            Find<ComboBox>(panel, "squareSentSkipScope").SelectedIndex = 1;
            Find<CheckBox>(panel, "squareAutoSwitchShops").Checked = false;
            Find<NumericUpDown>(panel, "squareContactShopLimit").Value = 30;
            Find<CheckBox>(panel, "squareSendUntilQuota").Checked = false;
        }
        using var reopened = Panel(temp);
        Assert.Equal(2, Find<ComboBox>(reopened, "squareCreatorType").SelectedIndex);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareSalesMetric").SelectedIndex);
        Assert.Equal(12.5m, Find<NumericUpDown>(reopened, "squareMinimumWan").Value);
        Assert.False(Find<CheckBox>(reopened, "squareMaximumUnlimited").Checked);
        Assert.True(Find<NumericUpDown>(reopened, "squareMaximumWan").Enabled);
        Assert.Equal(80, Find<NumericUpDown>(reopened, "squareMaximumWan").Value);
        Assert.Equal(1, Find<ComboBox>(reopened, "squarePlatformContact").SelectedIndex);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareContactDedup").SelectedIndex);
        Assert.Equal(60, Find<NumericUpDown>(reopened, "squareMaximumCount").Value);
        Assert.Equal(1, Find<ComboBox>(reopened, "squareSentSkipScope").SelectedIndex);
        Assert.False(Find<CheckBox>(reopened, "squareAutoSwitchShops").Checked);
        Assert.Equal(30, Find<NumericUpDown>(reopened, "squareContactShopLimit").Value);
        Assert.False(Find<CheckBox>(reopened, "squareSendUntilQuota").Checked);
        Assert.Equal("类目：不限", Find<Button>(reopened, "squareCategories").Text);
    }
}
