using WxShopBd.Core.Domain;

namespace WxShopBd.App;

/// <summary>达人详情（只读）。</summary>
public sealed class TalentDetailForm : Form
{
    public TalentDetailForm(Talent talent) => throw new NotImplementedException("[tabs]");
}
