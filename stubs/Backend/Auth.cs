// Stand-in for the maker's sign-in: the GoTrue-shaped service under /auth/v1 that the Supabase
// stand-in calls, and the backend's /configuration, /signup, /signin and /user_profile. A plain
// stand-in: every sign-in gives one fixed test user. Written from PELRELOR's calls, not the maker's
// or the vendor's code.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PELRELOR.Backend.Stub;

/// <summary>The one account every sign-in gives.</summary>
internal sealed record StubUser(ulong Id, string SignInId, string Email, string Name);

/// <summary>
/// Sign-in state: codes waiting for their PKCE exchange, sign-in sessions and their tokens.
/// Tokens are JWT-shaped but unsigned, so they are only trusted by looking them up here.
/// </summary>
internal sealed class AuthStore(string clientId)
{
    public static readonly StubUser TestUser = new(1, "5e1f0c2a-7b3d-4c8e-9a61-2f4d8b0c1e37", "test@example.com", "Test User");

    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private readonly object _lock = new();
    private readonly Dictionary<string, PendingCode> _codes = [];
    private readonly Dictionary<string, RefreshToken> _refreshTokens = [];
    private readonly Dictionary<string, (string Session, DateTimeOffset Expires)> _accessTokens = [];
    // Sign-in session id -> the provider it started with.
    private readonly Dictionary<string, string> _sessions = [];

    /// <summary>The public key the sign-in routes want as apikey.</summary>
    public string ClientId => clientId;

    private sealed record PendingCode(string Challenge, string Method, string Provider, DateTimeOffset Expires);

    private sealed class RefreshToken(string session)
    {
        public string Session { get; } = session;
        public bool Used { get; set; }
    }

    /// <summary>The user of the request's bearer token; null without a live one.</summary>
    public StubUser? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header[7..].Trim();
        lock (_lock)
            return _accessTokens.TryGetValue(token, out var access) && access.Expires > DateTimeOffset.UtcNow
                && _sessions.ContainsKey(access.Session) ? TestUser : null;
    }

    /// <summary>Stands in for the provider's consent: issues a code bound to the PKCE challenge.</summary>
    public string IssueCode(string challenge, string method, string provider)
    {
        var code = RandomText();
        lock (_lock) _codes[code] = new PendingCode(challenge, method, provider, DateTimeOffset.UtcNow + CodeLifetime);
        return code;
    }

    /// <summary>Exchanges a code (once) for a new sign-in session when the verifier matches its challenge.</summary>
    public object? ExchangeCode(string code, string verifier, out string error)
    {
        PendingCode? pending;
        lock (_lock)
        {
            if (_codes.Remove(code, out pending) && pending.Expires < DateTimeOffset.UtcNow) pending = null;
        }
        error = "flow_state_not_found";
        if (pending is null) return null;
        var computed = pending.Method == "plain" ? verifier : Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        error = "bad_code_verifier";
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(pending.Challenge))) return null;
        error = string.Empty;
        var session = RandomText();
        lock (_lock) _sessions[session] = pending.Provider;
        return Tokens(session);
    }

    /// <summary>Refresh tokens are single-use: each exchange returns a new pair of the same session.</summary>
    public object? Refresh(string refreshToken, out string error)
    {
        lock (_lock)
        {
            if (!_refreshTokens.TryGetValue(refreshToken, out var known) || !_sessions.ContainsKey(known.Session))
            {
                error = "refresh_token_not_found";
                return null;
            }
            if (known.Used)
            {
                error = "refresh_token_already_used";
                return null;
            }
            known.Used = true;
            error = string.Empty;
            return Tokens(known.Session);
        }
    }

    /// <summary>Ends the sign-in session of the access token: its tokens stop working.</summary>
    public void Logout(string accessToken)
    {
        lock (_lock)
        {
            if (!_accessTokens.TryGetValue(accessToken, out var access)) return;
            _sessions.Remove(access.Session);
            foreach (var token in _refreshTokens.Where(pair => pair.Value.Session == access.Session).Select(pair => pair.Key).ToList())
                _refreshTokens.Remove(token);
            foreach (var token in _accessTokens.Where(pair => pair.Value.Session == access.Session).Select(pair => pair.Key).ToList())
                _accessTokens.Remove(token);
        }
    }

    /// <summary>A GoTrue session answer with a new access and refresh token.</summary>
    private object Tokens(string session)
    {
        var now = DateTimeOffset.UtcNow;
        var expires = now + AccessLifetime;
        var access = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "none", typ = "JWT" })) + "."
            + Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
            {
                sub = TestUser.SignInId,
                email = TestUser.Email,
                session_id = session,
                role = "authenticated",
                iat = now.ToUnixTimeSeconds(),
                exp = expires.ToUnixTimeSeconds(),
                jti = RandomText(),
            })) + ".";
        var refresh = RandomText();
        string provider;
        lock (_lock)
        {
            provider = _sessions[session];
            _accessTokens[access] = (session, expires);
            _refreshTokens[refresh] = new RefreshToken(session);
        }
        return new
        {
            access_token = access,
            token_type = "bearer",
            expires_in = (long)AccessLifetime.TotalSeconds,
            expires_at = expires.ToUnixTimeSeconds(),
            refresh_token = refresh,
            provider_token = (string?)null,
            provider_refresh_token = (string?)null,
            user = new
            {
                id = TestUser.SignInId,
                email = TestUser.Email,
                identities = new[] { new { id = provider + "-test-user", provider, last_sign_in_at = now } },
                user_metadata = new Dictionary<string, object> { ["full_name"] = TestUser.Name, ["picture"] = string.Empty },
            },
        };
    }

    private static string RandomText() => Base64Url(RandomNumberGenerator.GetBytes(24));

    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>The sign-in routes.</summary>
internal static class AuthRoutes
{
    public static void MapAuth(this WebApplication app)
    {
        // The page the app opens in the browser: the stand-in consents at once and sends the
        // browser back to the app's loopback callback with a code.
        app.MapGet("/auth/v1/authorize", (HttpRequest request, AuthStore auth) =>
        {
            string provider = request.Query["provider"].ToString().ToLowerInvariant();
            string challenge = request.Query["code_challenge"].ToString();
            string method = request.Query["code_challenge_method"].ToString().ToLowerInvariant();
            string redirect = request.Query["redirect_to"].ToString();
            if (provider.Length == 0 || challenge.Length == 0 || method is not ("s256" or "plain")
                || !Uri.TryCreate(redirect, UriKind.Absolute, out _))
                return GotrueError(400, "validation_failed", "provider, code_challenge, code_challenge_method and redirect_to are required");
            var code = auth.IssueCode(challenge, method, provider);
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code));
        });

        app.MapPost("/auth/v1/token", async (HttpContext context, AuthStore auth) =>
        {
            if (context.Request.Headers["apikey"] != auth.ClientId) return Results.Json(new { message = "Invalid API key" }, statusCode: 401);
            var body = await ReadJsonAsync(context.Request);
            object? session;
            string error;
            switch (context.Request.Query["grant_type"].ToString())
            {
                case "pkce":
                    session = auth.ExchangeCode(Field(body, "auth_code"), Field(body, "code_verifier"), out error);
                    return session is not null ? Results.Json(session)
                        : GotrueError(400, error, error == "bad_code_verifier" ? "code challenge does not match previously saved code verifier" : "invalid flow state, no valid flow state found");
                case "refresh_token":
                    session = auth.Refresh(Field(body, "refresh_token"), out error);
                    return session is not null ? Results.Json(session)
                        : GotrueError(400, error, error == "refresh_token_already_used" ? "Invalid Refresh Token: Already Used" : "Invalid Refresh Token: Refresh Token Not Found");
                default:
                    return GotrueError(400, "validation_failed", "unsupported grant_type");
            }
        });

        app.MapPost("/auth/v1/logout", (HttpContext context, AuthStore auth) =>
        {
            if (context.Request.Headers["apikey"] != auth.ClientId) return Results.Json(new { message = "Invalid API key" }, statusCode: 401);
            var header = context.Request.Headers.Authorization.ToString();
            if (auth.UserOf(context) is null) return GotrueError(401, "no_authorization", "This endpoint requires a valid Bearer token");
            auth.Logout(header[7..].Trim());
            return Results.NoContent();
        });

        // Points the app's sign-in client at this server.
        app.MapPost("/PELRELOR/configuration", (HttpRequest request, AuthStore auth) =>
            Results.Json(new { domain = $"{request.Scheme}://{request.Host}", clientId = auth.ClientId, redirectUri = string.Empty }));

        app.MapPost("/signup", SignIn);
        app.MapPost("/PELRELOR/signin", SignIn);
        app.MapGet("/PELRELOR/user_profile", (HttpContext context, AuthStore auth, CreditLedger ledger) =>
            auth.UserOf(context) is { } user ? Results.Json(UserDto(user, ledger)) : Refusal.Unauthorized());
    }

    /// <summary>The backend's own sign-in after the sign-in service's session: answers the fixed user.</summary>
    private static IResult SignIn(HttpContext context, AuthStore auth, CreditLedger ledger) =>
        auth.UserOf(context) is { } user ? Results.Json(UserDto(user, ledger)) : Refusal.Unauthorized();

    /// <summary>The user record with its current balance.</summary>
    private static object UserDto(StubUser user, CreditLedger ledger)
    {
        var now = DateTime.UtcNow;
        return new
        {
            id = user.Id,
            provider = "supabase",
            userId = user.SignInId,
            userName = user.Name,
            email = user.Email,
            pictureUrl = string.Empty,
            cash = ledger.Balance,
            totSpentCash = ledger.Spent,
            adminLevel = 0,
            rechargeableCount = 0,
            createdAt = ledger.Opened,
            recentComeAt = now,
            nextChargeableTimeUTC = now,
            adsViewCount = 0,
            extensionData = new Dictionary<string, object>(),
        };
    }

    /// <summary>GoTrue's error body; the app's session keeper reads error_code from it.</summary>
    private static IResult GotrueError(int status, string errorCode, string message) =>
        Results.Json(new { code = status, error_code = errorCode, msg = message }, statusCode: status);

    internal static async Task<JsonElement> ReadJsonAsync(HttpRequest request)
    {
        try { return await request.ReadFromJsonAsync<JsonElement>(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return default; }
    }

    internal static string Field(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : string.Empty;
}
