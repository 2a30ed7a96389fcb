using Lantevel.Client;
using PELRELOR.Backend.Stub;
using PELRELOR.Contracts;
using PELRELOR.ViewModel.Auth;

namespace PELRELOR.Tests.Online;

/// <summary>Sign-in and sign-out through the session keeper against the backend stand-in.</summary>
[Collection(nameof(OnlineApp))]
public sealed class SignInTests
{
    [Fact]
    public async Task BrowserLoginSignsInTheTestUserAndSignOutForgetsIt()
    {
        await using var server = await BackendStub.StartAsync(new BackendStubOptions { HttpPort = 0, HttpsPort = 0 });
        await using var app = new OnlineApp(server);

        var login = await app.SignInAsync();

        Assert.Equal(InteractiveLoginOutcome.SignedIn, login.Outcome);
        Assert.Equal("test@example.com", app.Get<AppData>().LoginUser?.Email);
        Assert.NotEmpty((await app.Get<ITokenStore>().GetAsync()).RefreshToken);

        await app.Get<LoginSessionKeeper>().SignOutAsync();

        Assert.Null(app.Get<AppData>().LoginUser);
        Assert.Empty((await app.Get<ITokenStore>().GetAsync()).RefreshToken);
    }

    [Fact]
    public async Task SavedLoginWhoseRefreshTokenWasUsedIsRemovedAtStart()
    {
        await using var server = await BackendStub.StartAsync(new BackendStubOptions { HttpPort = 0, HttpsPort = 0 });
        await using var first = new OnlineApp(server);
        await first.SignInAsync();
        var (access, refresh) = await first.Get<ITokenStore>().GetAsync();

        // The next start restores the saved login; its refresh token is single-use.
        await using var next = new OnlineApp(server);
        await next.Get<ITokenStore>().SetAsync(access, refresh);
        Assert.Equal(AutoLoginOutcome.SignedIn, await next.Get<LoginSessionKeeper>().RestoreAsync().WaitAsync(OnlineApp.Timeout));

        // A start that still holds the used token is told so by the server and forgets it.
        await using var stale = new OnlineApp(server);
        await stale.Get<ITokenStore>().SetAsync(access, refresh);
        Assert.Equal(AutoLoginOutcome.SavedLoginRejected, await stale.Get<LoginSessionKeeper>().RestoreAsync().WaitAsync(OnlineApp.Timeout));
        Assert.Empty((await stale.Get<ITokenStore>().GetAsync()).RefreshToken);
        Assert.Null(stale.Get<AppData>().LoginUser);
    }
}
