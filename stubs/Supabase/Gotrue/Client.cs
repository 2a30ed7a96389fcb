// Stand-in for the Supabase Gotrue library: a sign-in client doing plain HTTP calls against the
// configured service (GoTrue-shaped routes under {project}/auth/v1), written from PELRELOR's
// calls, not the vendor's code.
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

namespace Supabase.Gotrue;

/// <summary>
/// Sign-in client of one project. Routes: GET /authorize (opened in the browser),
/// POST /token?grant_type=pkce|refresh_token and POST /logout?scope=..., JSON bodies.
/// </summary>
public class Client : IGotrueClient<User, Session>
{
    private static readonly HttpClient Http = new();

    private readonly string _url;
    private readonly string? _key;
    private readonly List<IGotrueClient<User, Session>.AuthEventHandler> _listeners = [];
    private volatile Session? _session;

    /// <param name="url">The service root, e.g. https://host/auth/v1.</param>
    /// <param name="key">The project's public key, sent as the apikey header.</param>
    public Client(string url, string? key)
    {
        _url = url.TrimEnd('/');
        _key = key;
    }

    public Session? CurrentSession => _session;

    public bool Online { get; set; } = true;

    public void AddStateChangedListener(IGotrueClient<User, Session>.AuthEventHandler authEventHandler)
    {
        lock (_listeners) _listeners.Add(authEventHandler);
    }

    public void Shutdown()
    {
        lock (_listeners) _listeners.Clear();
    }

    public Task<ProviderAuthState> SignIn(Provider provider, SignInOptions? options = null)
    {
        // PKCE: the verifier stays in this process; only its SHA-256 challenge goes to the browser.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string query = $"provider={provider.ToString().ToLowerInvariant()}&code_challenge={challenge}&code_challenge_method=s256";
        if (options?.RedirectTo is { Length: > 0 } redirect)
            query += "&redirect_to=" + Uri.EscapeDataString(redirect);
        return Task.FromResult(new ProviderAuthState(new Uri($"{_url}/authorize?{query}")) { PKCEVerifier = verifier });
    }

    public async Task<Session?> ExchangeCodeForSession(string codeVerifier, string authCode) =>
        Publish(await PostTokenAsync("pkce", new { auth_code = authCode, code_verifier = codeVerifier }).ConfigureAwait(false), AuthState.SignedIn);

    public async Task<Session?> SetSession(string accessToken, string refreshToken, bool forceAccessTokenRefresh = false)
    {
        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
            return Publish(null, AuthState.SignedOut);
        if (forceAccessTokenRefresh)
            return Publish(await PostTokenAsync("refresh_token", new { refresh_token = refreshToken }).ConfigureAwait(false), AuthState.SignedIn);
        // Taken as given: its lifetime and user are not known without a refresh.
        return Publish(new Session { AccessToken = accessToken, RefreshToken = refreshToken, TokenType = "bearer" }, AuthState.SignedIn);
    }

    public Task<Session?> RefreshSession() =>
        RefreshToken(_session?.AccessToken ?? string.Empty, _session?.RefreshToken ?? string.Empty);

    public Task RefreshToken() => RefreshSession();

    /// <summary>Exchanges the given refresh token, so it also works once the held session has expired.</summary>
    public async Task<Session?> RefreshToken(string accessToken, string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken))
            throw new GotrueException("No refresh token to exchange.", 0);
        return Publish(await PostTokenAsync("refresh_token", new { refresh_token = refreshToken }).ConfigureAwait(false), AuthState.TokenRefreshed);
    }

    public async Task SignOut(SignOutScope scope = SignOutScope.Global)
    {
        try
        {
            if (_session?.AccessToken is { Length: > 0 } token)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/logout?scope={scope.ToString().ToLowerInvariant()}");
                request.Headers.Authorization = new("Bearer", token);
                (await SendAsync(request).ConfigureAwait(false)).Dispose();
            }
        }
        finally
        {
            // The local session ends even when the service could not be told.
            Publish(null, AuthState.SignedOut);
        }
    }

    private async Task<Session> PostTokenAsync(string grantType, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/token?grant_type={grantType}")
        {
            Content = JsonContent.Create(body),
        };
        using HttpResponseMessage response = await SendAsync(request).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<Session>().ConfigureAwait(false)
            ?? throw new GotrueException("The service returned no session.", (int)response.StatusCode);
    }

    /// <summary>Sends with the project key; a refusal becomes a <see cref="GotrueException"/> carrying the error body.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
    {
        if (_key is not null)
            request.Headers.Add("apikey", _key);
        HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return response;
        using (response)
        {
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new GotrueException(body, (int)response.StatusCode);
        }
    }

    private Session? Publish(Session? session, AuthState state)
    {
        _session = session;
        IGotrueClient<User, Session>.AuthEventHandler[] listeners;
        lock (_listeners) listeners = [.. _listeners];
        foreach (var listener in listeners)
            listener(this, state);
        return session;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
