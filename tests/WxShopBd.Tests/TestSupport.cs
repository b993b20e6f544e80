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
            // Without a handler, Mono shows a modal error dialog for a late exception and the thread stops pumping.
            Application.ThreadException += (_, e) => Console.Error.WriteLine("UI thread: " + e.Exception);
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

/// <summary>
/// A headless Chromium on a free loopback DevTools port with a fresh profile, started with the
/// given extra arguments; stopped and removed on Dispose.
/// </summary>
public sealed class TestChromium : IDisposable
{
    private readonly System.Diagnostics.Process _process;
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "wxshopbd-chromium-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    public TestChromium(string extraArguments = "")
    {
        Directory.CreateDirectory(_profile);
        _process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/chromium",
            "--headless --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 --no-sandbox --disable-gpu --disable-quic " +
            $"--no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir={_profile} {extraArguments} about:blank")
        { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        var portFile = Path.Combine(_profile, "DevToolsActivePort");
        for (int i = 0; i < 300 && Port == 0; i++)
        {
            Thread.Sleep(100);
            try { if (int.TryParse(File.ReadAllLines(portFile).FirstOrDefault(), out var p)) Port = p; } catch (IOException) { }
        }
        if (Port == 0) { Dispose(); throw new InvalidOperationException("Chromium did not open DevTools"); }
    }

    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        // Chromium's helpers may still be writing the profile for a moment after it exits.
        for (var i = 0; i < 10 && Directory.Exists(_profile); i++)
            try { Directory.Delete(_profile, true); } catch (IOException) { Thread.Sleep(200); }
    }
}
