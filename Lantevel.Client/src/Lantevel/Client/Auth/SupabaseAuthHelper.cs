using Supabase.Gotrue;
using Supabase.Gotrue.Constants;

namespace Lantevel.Client.Auth;

/// <summary>
/// The two steps of a provider sign-in on a Supabase client: start it, then exchange the code the
/// browser brings back.
/// </summary>
public static class SupabaseAuthHelper
{
    /// <summary>
    /// Starts a Google PKCE sign-in that returns to <paramref name="redirectUri"/>; null when it
    /// cannot start.
    /// </summary>
    public static async Task<ProviderAuthState?> TryGoogleSignInAsync(Supabase.Client client, string redirectUri)
    {
        try
        {
            return await client.Auth.SignIn(Provider.Google, new SignInOptions
            {
                FlowType = OAuthFlowType.PKCE,
                RedirectTo = redirectUri
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Exchanges the callback code for a session, with the verifier kept when the sign-in started.
    /// </summary>
    public static async Task<Session> ExchangeCodeForSessionAsync(Supabase.Client client, string? pkceVerifier, string authCode) =>
        await client.Auth.ExchangeCodeForSession(pkceVerifier ?? string.Empty, authCode).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The sign-in service returned no session.");
}
