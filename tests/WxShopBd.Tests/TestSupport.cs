using System.Net;
using WxShopBd.Core.Data;

namespace WxShopBd.Tests;

/// <summary>A temporary account database that is deleted with the test.</summary>
public sealed class TempDb : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "wxshopbd-test-" + Guid.NewGuid().ToString("N"));
    public AppDatabase Db { get; }
    public TempDb() => Db = new AppDatabase(Path.Combine(Folder, "wxshop.db"));
    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>Answers the account client's requests as the test says; records what was asked.</summary>
public sealed class FakeAccountHandler(Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public List<string> Paths { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Paths.Add(request.RequestUri!.AbsolutePath);
        var (status, body) = answer(request);
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
