/*
 * Drives SoftwareAccountClient over an HttpClient whose FakeAccountHandler answers each request
 * from a lambda. A 401 on sign-in returns the user-facing message and leaves no session. An
 * accepted login sets the user id, yet a status whose entitlement has expired yields no status and
 * an invalid-response message.
 */
using System.Net;
using WxShopBd.Core.Cloud;
using Xunit;

namespace WxShopBd.Tests;

public sealed class SignInTests
{
    /// <summary>
    /// A successful login reply: user 42 with a session token.
    /// </summary>
    private const string Login = "{\"ok\":true,\"userId\":42,\"token\":\"session-1\"}";

    /// <summary>
    /// A status reply for one product; only the active flag and expiry vary, while serverTime stays
    /// fixed, so a test chooses the expiry relative to it.
    /// </summary>
    private static string StatusBody(bool active, string expiresAt) =>
        "{\"ok\":true,\"userId\":42,\"points\":10,\"serverTime\":\"2026-12-01T00:00:00Z\",\"items\":[{\"product\":\"wxstore-bd\",\"active\":"
        + (active ? "true" : "false") + ",\"trialAvailable\":false,\"expiresAt\":\"" + expiresAt
        + "\",\"trialClaimedAt\":null,\"monthlyPoints\":100}]}";

    [Fact]
    public async Task WrongPasswordGivesItsMessageAndNoSession()
    {
        // Every request gets 401 with an empty JSON object.
        var client = new SoftwareAccountClient(new HttpClient(new FakeAccountHandler(_ => (HttpStatusCode.Unauthorized, "{}"))));
        Assert.Equal("手机号、邮箱或密码错误。", await client.SignInAsync("a@b.c", "x", default));
        Assert.False(client.SignedIn);
        Assert.Equal(0, client.UserId);
    }

    [Fact]
    public async Task AcceptedSignInSetsUserAndExpiredEntitlementIsRefused()
    {
        // The login path gets Login; every other path gets an active entitlement whose expiry
        // comes before the server time.
        var client = new SoftwareAccountClient(new HttpClient(new FakeAccountHandler(r =>
            r.RequestUri!.AbsolutePath == "/api/v1/auth/login"
                ? (HttpStatusCode.OK, Login)
                : (HttpStatusCode.OK, StatusBody(true, "2026-11-01T00:00:00Z")))));
        // A null return means sign-in succeeded.
        Assert.Null(await client.SignInAsync("a@b.c", "x", default));
        Assert.True(client.SignedIn);
        Assert.Equal(42, client.UserId);
        var (status, error) = await client.GetStatusAsync(default);
        // Although the entitlement is flagged active, its expiry makes GetStatusAsync return no
        // status.
        Assert.Null(status);
        Assert.Equal("软件权限响应无效。", error);
    }
}
