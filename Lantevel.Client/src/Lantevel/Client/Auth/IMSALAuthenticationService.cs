/*
 * Declares an authentication contract: initialize, interactive login by provider (Google by
 * default), logout, token refresh and silent login from a refresh token, with events that report
 * when login and logout complete.
 */
using Microsoft.Identity.Client;
using Lantevel.Client.Models.Responses;
using Supabase.Gotrue.Constants;

namespace Lantevel.Client.Auth;

/// <summary>
/// OIDC public client authentication service.
/// </summary>
public interface IMSALAuthenticationService
{
    Task InitializeAsync();

    bool IsAuthenticated { get; }
    UserDto? CurrentUser { get; }
    string? AccessToken { get; }  

    Task<AuthenticationResult?> LoginAsync(Provider authProvider = Provider.Google);

    Task LogoutAsync();

    Task<AuthenticationResult?> RefreshTokenAsync();

    Task<LoginResult> SilentLoginAsync(string refreshToken);

    event EventHandler<AuthenticationEventArgs>? LoginCompleted;
    event EventHandler? LogoutCompleted;
}
