// Stand-in for the Supabase Gotrue library: the sign-in client contract PELRELOR holds, written
// from PELRELOR's calls, not the vendor's code.
using Supabase.Gotrue.Constants;

namespace Supabase.Gotrue.Interfaces;

/// <summary>
/// A sign-in client: starts a provider sign-in, turns its code into a session, keeps the session
/// current and tells listeners when it changes.
/// </summary>
public interface IGotrueClient<TUser, TSession>
    where TUser : User
    where TSession : Session
{
    /// <summary>Called after the client's session changed.</summary>
    delegate void AuthEventHandler(IGotrueClient<TUser, TSession> sender, AuthState stateChanged);

    /// <summary>The session held now; null when signed out.</summary>
    TSession? CurrentSession { get; }

    /// <summary>False once the owner has taken the client out of use.</summary>
    bool Online { get; set; }

    void AddStateChangedListener(AuthEventHandler authEventHandler);

    /// <summary>Stops telling listeners anything.</summary>
    void Shutdown();

    /// <summary>Starts a provider sign-in; the caller opens the returned page in a browser.</summary>
    Task<ProviderAuthState> SignIn(Provider provider, SignInOptions? options = null);

    /// <summary>Exchanges the code the browser brought back for a session (PKCE).</summary>
    Task<TSession?> ExchangeCodeForSession(string codeVerifier, string authCode);

    /// <summary>
    /// Takes over a saved session. With <paramref name="forceAccessTokenRefresh"/> the refresh
    /// token is exchanged for a fresh session; empty tokens end the local session.
    /// </summary>
    Task<TSession?> SetSession(string accessToken, string refreshToken, bool forceAccessTokenRefresh = false);

    /// <summary>Exchanges the current refresh token for a new session.</summary>
    Task<TSession?> RefreshSession();

    /// <summary>Same as <see cref="RefreshSession"/>.</summary>
    Task RefreshToken();

    /// <summary>Asks the service to end the session, then drops it locally.</summary>
    Task SignOut(SignOutScope scope = SignOutScope.Global);
}
