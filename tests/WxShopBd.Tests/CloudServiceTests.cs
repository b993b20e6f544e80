/*
 * Tests CloudService's license, trial, sync push, first-run and update flows against a
 * FakeAccountHandler. The handler answers the login path with a fixed session and every other path
 * through a function each test supplies. SignedIn signs a SoftwareAccountClient in first and gives
 * the same HttpClient to the service, so handler.Paths records every request in order. Tests
 * reassign captured variables between calls, which lets one service walk through several server
 * states.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using WxShopBd.App;
using WxShopBd.Core.Cloud;
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using Xunit;

namespace WxShopBd.Tests;

public sealed class CloudServiceTests
{
    /// <summary>
    /// Successful login body carrying user 42 and a session token.
    /// </summary>
    private const string Login = "{\"ok\":true,\"userId\":42,\"token\":\"session-1\"}";

    private static string Iso(DateTimeOffset time) => time.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a software status with one item for this product. serverTime is always now; a null
    /// expiresAt is written as JSON null, and trial sets trialAvailable.
    /// </summary>
    private static string StatusBody(bool active, DateTimeOffset? expiresAt, bool trial = false) =>
        "{\"ok\":true,\"userId\":42,\"points\":10,\"serverTime\":\"" + Iso(DateTimeOffset.UtcNow)
        + "\",\"items\":[{\"product\":\"wxstore-bd\",\"active\":" + (active ? "true" : "false")
        + ",\"trialAvailable\":" + (trial ? "true" : "false") + ",\"expiresAt\":"
        + (expiresAt is { } e ? "\"" + Iso(e) + "\"" : "null") + ",\"trialClaimedAt\":null,\"monthlyPoints\":100}]}";

    /// <summary>A signed-in service whose account server answers every other path with <paramref name="answer"/>.</summary>
    private static async Task<(CloudService Cloud, FakeAccountHandler Handler)> SignedIn(TempDb temp,
        Func<HttpRequestMessage, (HttpStatusCode, string)> answer, string version = "1.0.0")
    {
        // Login is always answered with the fixed session, so only the other paths depend on the
        // test's function.
        var handler = new FakeAccountHandler(r => r.RequestUri!.AbsolutePath == "/api/v1/auth/login"
            ? (HttpStatusCode.OK, Login) : answer(r));
        var http = new HttpClient(handler);
        var account = new SoftwareAccountClient(http);
        // SignInAsync gives null on success, and every service built here starts signed in.
        Assert.Null(await account.SignInAsync("a@b.c", "x", default));
        return (new CloudService(temp.Db, new TalentStore(temp.Db), version, account, http), handler);
    }

    [Fact]
    public async Task ActiveStatusWithinItsTimeLicensesWithRemainingDays()
    {
        using var temp = new TempDb();
        var (cloud, _) = await SignedIn(temp, _ => (HttpStatusCode.OK,
            StatusBody(true, DateTimeOffset.UtcNow.AddDays(10).AddMinutes(-5))));
        int changes = 0;
        cloud.StateChanged += () => changes++;
        var (ok, message) = await cloud.RefreshLicenseAsync();
        Assert.True(ok);
        Assert.True(cloud.Licensed);
        Assert.Equal(10, cloud.RemainingDays);
        Assert.Equal(message, cloud.LicenseMessage);
        Assert.Contains("10", message);
        // One refresh raises StateChanged exactly once.
        Assert.Equal(1, changes);
        // Licensed, so the boundary check must not throw.
        cloud.RequireLicensedBoundary();
    }

    [Fact]
    public async Task RefusedOrUnconfirmedStatesLeaveTheServiceUnlicensed()
    {
        using var temp = new TempDb();
        var expiry = DateTimeOffset.UtcNow.AddDays(3);
        var body = StatusBody(false, expiry);
        // The lambda reads body at call time, so reassigning it further down changes the next
        // answer.
        var (cloud, _) = await SignedIn(temp, _ => (HttpStatusCode.OK, body));
        // Inactive on the server.
        Assert.False((await cloud.RefreshLicenseAsync()).Ok);
        Assert.StartsWith("当前软件未开通或已到期", cloud.LicenseMessage);
        // Even an inactive answer keeps the server's expiry in LastLicense.
        Assert.Equal(expiry, cloud.LastLicense!.ExpiresAt);
        Assert.Throws<ActivationRequiredException>(cloud.RequireLicensedBoundary);
        // Active but already past its end: the client refuses the answer.
        body = StatusBody(true, DateTimeOffset.UtcNow.AddDays(-1));
        // An answer that says active but has an expiry in the past is rejected as invalid, and
        // AccountStatus is cleared rather than kept.
        Assert.Equal((false, "软件权限响应无效。"), await cloud.RefreshLicenseAsync());
        Assert.Null(cloud.AccountStatus);
        Assert.Throws<ActivationRequiredException>(cloud.RequireLicensedBoundary);

        // Active, but the round trip took longer than the time the server had left.
        var now = DateTimeOffset.UtcNow;
        // Active, with an expiry one second after now.
        var status = new SoftwareAccountClient.Status(10, now, true, now.AddSeconds(1), false, null, 100);
        // The third argument is a Stopwatch timestamp taken two seconds earlier. The two seconds
        // that passed are more than the one second the server had left, so the status is refused;
        // with a timestamp of now, the same status is accepted.
        Assert.False(cloud.ApplyAccountStatus(status, null, Stopwatch.GetTimestamp() - 2 * Stopwatch.Frequency).Ok);
        Assert.Equal("软件使用期已结束，请续期后刷新状态。", cloud.LicenseMessage);
        Assert.True(cloud.ApplyAccountStatus(status, null, Stopwatch.GetTimestamp()).Ok);

        // No account at all: the client's own message, never licensed.
        var bare = new CloudService(temp.Db, new TalentStore(temp.Db), "1.0.0", null);
        Assert.Equal((false, "请重新登录 VeltaVel 账号。"), await bare.RefreshLicenseAsync());
        Assert.Throws<ActivationRequiredException>(bare.RequireLicensedBoundary);
        Assert.Equal("请重新登录 VeltaVel 账号。", (await bare.LookupContactsAsync(["a"], default)).Error);
    }

    [Fact]
    public async Task ClaimedTrialIsReadBackFromTheServer()
    {
        using var temp = new TempDb();
        bool claimed = false;
        // The trial path sets claimed. From then on the status answer is active with seven days,
        // and until then it offers the trial.
        var (cloud, handler) = await SignedIn(temp, r =>
        {
            if (r.RequestUri!.AbsolutePath.EndsWith("/trial")) { claimed = true; return (HttpStatusCode.OK, "{\"ok\":true}"); }
            return (HttpStatusCode.OK, StatusBody(claimed, claimed ? DateTimeOffset.UtcNow.AddDays(7) : null, !claimed));
        });
        await cloud.RefreshLicenseAsync();
        Assert.Equal("当前软件未开通，可免费领取 7 天试用。", cloud.LicenseMessage);
        Assert.Null(await cloud.ClaimTrialAsync());
        Assert.True(cloud.Licensed);
        Assert.Equal(7, cloud.RemainingDays);
        // The claim posts to the trial path and then reads the status again, which is where the
        // seven days come from.
        Assert.Equal(["/api/v1/auth/login", "/api/v1/me/software", "/api/v1/me/software/wxstore-bd/trial", "/api/v1/me/software"], handler.Paths);
    }

    [Fact]
    public async Task PushedBatchLeavesTheQueueOnlyWhenTheServerTakesIt()
    {
        using var temp = new TempDb();
        var answer = HttpStatusCode.InternalServerError;
        var (cloud, handler) = await SignedIn(temp, _ => (answer, "{}"));
        // The queue is still empty, so the push sends no request.
        await cloud.PushOnceAsync(default);
        Assert.DoesNotContain("/api/v1/software/wxstore-bd/legacy-import", handler.Paths);
        var talents = new TalentStore(temp.Db);
        talents.Upsert([new Talent { TalentAppid = "a1", Nickname = "甲" }, new Talent { TalentAppid = "a2", Nickname = "乙" }]);
        // Saving a collected contact for both talents puts two rows in sync_queue.
        foreach (var t in talents.List()) talents.SaveCollectedContact(t.Id, "wx_" + t.TalentAppid, null, null, "e-" + t.Id, "shop-1", "A店");
        await cloud.PushOnceAsync(default);
        // A 500 answer leaves both rows queued with one try each.
        Assert.Equal([1L, 1L], Tries(temp.Db));
        answer = HttpStatusCode.Gone;
        // A Gone answer removes both rows, so exactly two import requests were made, one per push
        // that had rows.
        await cloud.PushOnceAsync(default);
        Assert.Empty(Tries(temp.Db));
        Assert.Equal(2, handler.Paths.Count(p => p == "/api/v1/software/wxstore-bd/legacy-import"));
    }

    /// <summary>
    /// Reads the tries column of sync_queue in id order, so there is one entry for each queued row.
    /// </summary>
    private static List<long> Tries(AppDatabase db)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT tries FROM sync_queue ORDER BY id";
        using var r = cmd.ExecuteReader();
        var tries = new List<long>();
        while (r.Read()) tries.Add(r.GetInt64(0));
        return tries;
    }

    [Fact]
    public async Task FirstRunIsReportedOncePerDatabase()
    {
        using var temp = new TempDb();
        var answer = HttpStatusCode.InternalServerError;
        var (cloud, handler) = await SignedIn(temp, _ => (answer, ""));
        // A 500 answer gives false and leaves first run unrecorded, so the 204 call sends again
        // and records it.
        Assert.False(await cloud.ReportFirstRunAsync(default));
        answer = HttpStatusCode.NoContent;
        Assert.True(await cloud.ReportFirstRunAsync(default));
        var (again, _) = await SignedIn(temp, _ => (HttpStatusCode.NoContent, ""));
        // A new service over the same database returns true without a request: the path count
        // stays at two, the failed call plus one success.
        Assert.True(await again.ReportFirstRunAsync(default));
        Assert.Equal(2, handler.Paths.Count(p => p == "/api/v1/software/wxstore-bd/first-run"));
        // A device id has been stored in the settings.
        Assert.NotNull(new SettingsStore(temp.Db).Get("account.device-id"));
    }

    [Fact]
    public async Task UpdateIsOfferedOnlyForANewerVersion()
    {
        using var temp = new TempDb();
        var answer = (HttpStatusCode.OK, "{\"ok\":true,\"version\":\"1.3.0\"}");
        // The installed version is 1.2.5. A newer 1.3.0 is offered and an equal version is not.
        // Even a newer version is ignored when the status is not OK, and a body that is not JSON
        // gives null.
        var (cloud, handler) = await SignedIn(temp, _ => answer, "1.2.5");
        var info = await cloud.CheckUpdateAsync();
        Assert.Equal("1.3.0", info!.Version);
        Assert.Equal("/api/v1/software/wxstore-bd/latest", handler.Paths.Last());
        answer = (HttpStatusCode.OK, "{\"ok\":true,\"version\":\"1.2.5\"}");
        Assert.Null(await cloud.CheckUpdateAsync());
        answer = (HttpStatusCode.InternalServerError, "{\"ok\":true,\"version\":\"9.0.0\"}");
        Assert.Null(await cloud.CheckUpdateAsync());
        answer = (HttpStatusCode.OK, "not json");
        Assert.Null(await cloud.CheckUpdateAsync());
    }
}
