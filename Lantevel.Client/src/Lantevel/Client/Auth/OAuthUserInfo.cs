namespace Lantevel.Client.Auth;

/// <summary>
/// The signed-in user as sent to /signup and /signin: the provider's identity, the access token
/// the server checks, and which app, version and platform ask.
/// </summary>
public class OAuthUserInfo
{
    public PlatformCode Platform { get; set; }
    public string? AppCode { get; set; }
    public string? AppVersion { get; set; }
    public string? UserId { get; set; }
    public string? Email { get; set; }
    public string? AccessToken { get; set; }
    public string? Provider { get; set; }
    public string? ProviderUserId { get; set; }
    public string? ServiceName { get; set; }
    public string? UserName { get; set; }
    public string? ProfileUrl { get; set; }
    public string? Domain { get; set; }
    public string? Locale { get; set; }
}
