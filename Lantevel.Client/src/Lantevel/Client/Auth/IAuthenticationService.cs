using Supabase.Gotrue.Constants;

namespace Lantevel.Client.Auth;

/// <summary>
/// Sign-in to the Lantevel server through a browser provider login, kept alive by silent login
/// from saved tokens.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>Fetches the server configuration and prepares the sign-in client.</summary>
    Task InitializeAsync();

    /// <summary>The user the server returned at the last login; null when signed out.</summary>
    UserDto? CurrentUser { get; }

    /// <summary>True while a server user is signed in.</summary>
    bool IsAuthenticated => CurrentUser is not null;

    Task<LoginResult> LoginAsync(Provider authProvider = Provider.Google);

    /// <summary>Restores a session from saved tokens without a browser.</summary>
    Task<LoginResult> SilentLoginAsync(string accessToken, string refreshToken);

    event EventHandler<AuthenticationEventArgs>? LoginCompleted;
    event EventHandler? LogoutCompleted;
}
