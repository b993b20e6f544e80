namespace WxShopBd.App;

public sealed partial class SquarePanel
{
    private void TryHold(Action action) => throw new NotImplementedException("[square]");
    public void Stop() => throw new NotImplementedException("[square]");
    public void RequestStop() => throw new NotImplementedException("[square]");
    public Task RunAsync(string mode, int? startOffset = null) => throw new NotImplementedException("[square]");
    private Task RefreshLoggedInShopsAsync() => throw new NotImplementedException("[square]");
    public void BeginDailyOwnership() => throw new NotImplementedException("[square]");
    public void EndDailyOwnership() => throw new NotImplementedException("[square]");
    public Task<string> SelfTestAsync(int take) => throw new NotImplementedException("[square]");
    public Task<string> RunPagedSelfTestAsync(int take) => throw new NotImplementedException("[square]");
    public Task<string> SeqAlignCheckAsync(int pages) => throw new NotImplementedException("[square]");
    public Task<string> TabCleanTestAsync() => throw new NotImplementedException("[square]");
}
