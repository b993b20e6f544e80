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

/// <summary>
/// One pumping thread for every test that makes controls: Mono's WinForms synchronization context
/// posts continuations to the first thread that made it, so forms tests share that thread.
/// </summary>
public static class UiThread
{
    private static readonly Lazy<Control> Invoker = new(() =>
    {
        Control? invoker = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            invoker = new Control();
            invoker.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return invoker!;
    });

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; }).GetAwaiter().GetResult();

    public static Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Invoker.Value.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }));
        return done.Task;
    }
}
