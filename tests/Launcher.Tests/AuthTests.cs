/*
 * Drives the stub sign-in service through the launcher's auth and session services. A redirect
 * from the portal yields a one-time code, the code is exchanged for a user and a token, and the
 * token validates until logout revokes it. Refusals come back as reason strings, not exceptions,
 * and that includes the case where nothing listens on the port.
 */
using System.Net.Http;
using Launcher.Models;
using Launcher.Services;

namespace Launcher.Tests;

/// <summary>Browser sign-in, session restore and logout against the stub sign-in service.</summary>
public class AuthTests
{
    /// <summary>What the portal hands to the browser: the one-time code in the gta4one:// link.</summary>
    private static async Task<string> LoginCodeAsync(TestHost stub)
    {
        // Redirects are not followed, so the Location header of the portal's redirect answer can
        // be read directly.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await browser.GetAsync(stub.Url + "/?launcher=connect&nickname=Tester");
        var link = response.Headers.Location!.OriginalString;
        Assert.StartsWith("gta4one://auth?code=", link);
        // The code is everything after the fixed prefix, so a link ending in "code=abc" gives
        // "abc".
        return link["gta4one://auth?code=".Length..];
    }

    [Fact]
    public async Task SignIn_ExchangesCodeOnce_AndSetsSessionUser()
    {
        await using var stub = await TestHost.StartAsync();
        var auth = new AuthService(stub.Url + "/functions/v1");
        var code = await LoginCodeAsync(stub);

        var result = await auth.ExchangeCodeAsync(code);

        Assert.True(result.Ok);
        Assert.Equal("Tester", result.User!.Nickname);
        Assert.False(string.IsNullOrEmpty(result.Session!.Token));
        var session = new LauncherSessionService(auth);
        var changed = 0;
        session.SessionChanged += (_, _) => changed++;
        session.SetAuthenticatedUser(new LauncherUser { Id = result.User.Id, Nickname = result.User.Nickname }, result.Session.Token);
        Assert.Equal("Tester", session.CurrentUser!.Nickname);
        // Setting the user raises SessionChanged exactly once.
        Assert.Equal(1, changed);

        // Codes are single-use: the code that just succeeded is now refused, while an unknown code
        // gets a different reason.
        Assert.Equal("code_already_used", (await auth.ExchangeCodeAsync(code)).Reason);
        Assert.Equal("invalid_code", (await auth.ExchangeCodeAsync("nope")).Reason);
        // A free port has no listener, so the request fails in transport and still returns a
        // result carrying network_error.
        var stopped = new AuthService($"http://127.0.0.1:{TestHost.FreePort()}/functions/v1");
        Assert.Equal("network_error", (await stopped.ExchangeCodeAsync(code)).Reason);
    }

    [Fact]
    public async Task Session_IsValidUntilLogoutRevokesIt()
    {
        await using var stub = await TestHost.StartAsync();
        var auth = new AuthService(stub.Url + "/functions/v1");
        var token = (await auth.ExchangeCodeAsync(await LoginCodeAsync(stub))).Session!.Token!;
        var session = new LauncherSessionService(auth);
        // A new session service has nothing stored to restore yet, so restoring reports false.
        Assert.False(await session.TryRestoreAsync());
        session.SetAuthenticatedUser(new LauncherUser { Nickname = "Tester" }, token);

        Assert.True((await auth.ValidateSessionAsync(token)).Ok);
        session.Logout();

        Assert.Null(session.CurrentUser);
        var reason = "";
        // Logout clears the user at once, but the server sees the revocation later. Validation is
        // therefore polled up to 100 times, 50 ms apart (about five seconds), and stops as soon as
        // session_revoked comes back.
        for (var i = 0; i < 100 && reason != "session_revoked"; i++, await Task.Delay(50))
            reason = (await auth.ValidateSessionAsync(token)).Reason;
        Assert.Equal("session_revoked", reason);
        // A blank token is refused before any request: a dead address would say network_error.
        var offline = new AuthService($"http://127.0.0.1:{TestHost.FreePort()}/functions/v1");
        Assert.Equal("invalid_session", (await offline.ValidateSessionAsync(" ")).Reason);
    }
}
