// Stand-in for the Supabase Gotrue library: the session and user shapes the sign-in service
// answers with (its JSON names), written from PELRELOR's calls, not the vendor's code.
using System.Text.Json.Serialization;

namespace Supabase.Gotrue;

/// <summary>
/// A signed-in session as the token route returns it. <see cref="CreatedAt"/> is when this
/// process received it, so the lifetime counts from there.
/// </summary>
public class Session
{
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }

    /// <summary>Lifetime of the access token in seconds.</summary>
    [JsonPropertyName("expires_in")]
    public long ExpiresIn { get; set; }

    [JsonPropertyName("provider_token")]
    public string? ProviderToken { get; set; }

    [JsonPropertyName("provider_refresh_token")]
    public string? ProviderRefreshToken { get; set; }

    [JsonPropertyName("user")]
    public User? User { get; set; }

    [JsonIgnore]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>When the access token stops being valid (UTC).</summary>
    public DateTime ExpiresAt() => CreatedAt.AddSeconds(ExpiresIn);

    public bool Expired() => ExpiresAt() < DateTime.UtcNow;
}

/// <summary>The signed-in user.</summary>
public class User
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    /// <summary>One entry per provider the user has signed in with.</summary>
    [JsonPropertyName("identities")]
    public List<UserIdentity>? Identities { get; set; }

    /// <summary>Profile fields the provider gave (full_name, name, picture, avatar_url ...).</summary>
    [JsonPropertyName("user_metadata")]
    public Dictionary<string, object>? UserMetadata { get; set; }
}

/// <summary>The user's account at one provider.</summary>
public class UserIdentity
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("last_sign_in_at")]
    public DateTime? LastSignInAt { get; set; }
}

/// <summary>A started provider sign-in: the page to open and the PKCE verifier kept for the exchange.</summary>
public class ProviderAuthState
{
    public ProviderAuthState(Uri uri) => Uri = uri;

    public Uri Uri { get; }

    public string? PKCEVerifier { get; set; }
}

/// <summary>How a provider sign-in is started.</summary>
public class SignInOptions
{
    public Constants.OAuthFlowType FlowType { get; set; }

    /// <summary>Where the service sends the browser back with the code.</summary>
    public string? RedirectTo { get; set; }
}
