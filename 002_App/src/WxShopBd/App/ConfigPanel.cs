using WxShopBd.Core.Data;

namespace WxShopBd.App;

/// <summary>「配置」页：话术、文件素材、发送序列与黑名单规则。</summary>
public sealed class ConfigPanel : UserControl
{
    private readonly AppDatabase _db;

    public ConfigPanel(AppDatabase db) => _db = db;

    public void ReloadData() => throw new NotImplementedException("[tabs]");

    public bool ConfirmDiscardChanges() => throw new NotImplementedException("[tabs]");
}
