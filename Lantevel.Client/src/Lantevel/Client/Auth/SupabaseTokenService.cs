using Lantevel.Client.Services;
using Lantevel.Http;

namespace Lantevel.Client.Auth;

/// <summary>
/// The access token of the sign-in client's current session, the one the app's session keeper
/// keeps refreshed.
/// </summary>
public class SupabaseTokenService(ISupabaseClientService clients) : ITokenService
{
    public Task<string> GetAccessTokenAsync() =>
        Task.FromResult(clients.Client?.Auth.CurrentSession?.AccessToken ?? string.Empty);
}
