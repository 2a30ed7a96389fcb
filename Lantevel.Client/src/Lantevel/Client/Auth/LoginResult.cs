namespace Lantevel.Client.Auth;

/// <summary>
/// Outcome of a login, silent login or refresh: the session's tokens on success, the message
/// (and exception, where there was one) on failure.
/// </summary>
public class LoginResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Exception? Exception { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? TokenType { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public long ExpiresInSeconds { get; set; }
    public string? Provider { get; set; }
    public string? SupabaseUserId { get; set; }
    public string? Email { get; set; }
    public string? ProviderAccessToken { get; set; }
    public string? ProviderRefreshToken { get; set; }

    /// <summary>The user the server returned at sign-in.</summary>
    public UserDto? AppUser { get; set; }
}
