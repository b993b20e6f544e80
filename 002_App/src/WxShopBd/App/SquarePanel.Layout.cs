namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    /// <summary>下拉框里的一项：值与显示文本。</summary>
    private sealed record Choice<T>(T Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>起始店铺下拉框的一项；Id 为 null 表示当前店铺。</summary>
    private sealed record ShopChoice(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>表格的一行。</summary>
    private sealed class Row
    {
    }

    public event Action? DailyStopRequested;

    public bool IsExecuting => throw new NotImplementedException("[main-window]");

    private IWin32Window? Owner => FindForm();

    private FlowLayoutPanel Section(string name, string title) => throw new NotImplementedException("[main-window]");
    private void PrimaryAction(string name, string text, string tooltip, Color color, EventHandler onClick, bool holdable = true) =>
        throw new NotImplementedException("[main-window]");
    private Control TextChip(string text) => throw new NotImplementedException("[main-window]");
    private Control Field(string label, Control control) => throw new NotImplementedException("[main-window]");
    private void BuildColumns() => throw new NotImplementedException("[main-window]");
    private void BuildRowMenu() => throw new NotImplementedException("[main-window]");
    public void ReloadFlows() => throw new NotImplementedException("[main-window]");
    private void LoadSavedOptions() => throw new NotImplementedException("[main-window]");
    private void SaveCurrentOptions() => throw new NotImplementedException("[main-window]");
    private void SavePersistedOptions() => throw new NotImplementedException("[main-window]");
    private void UpdateCategoryButton() => throw new NotImplementedException("[main-window]");
    private void AdjustContactControlWidths() => throw new NotImplementedException("[main-window]");
}
