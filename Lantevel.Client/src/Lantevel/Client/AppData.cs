/*
 * Holds the client's shared session state: server configuration, the logged-in user, and the OAuth
 * identity that other services read and send to the server. Platform, app code and app version
 * always come from the LantevelAppConfig given at construction. Each Set… method and ClearAuth
 * therefore builds a new OAuthInfo object that takes those three values again, rather than
 * changing fields on the existing one. ConfigureResponse and LoginUser are filled directly by
 * callers. ClearAuth resets the identity and LoginUser but leaves ConfigureResponse in place.
 */
using Lantevel.Client.Auth;
using Lantevel.Client.Extensions;
using Lantevel.Client.Models.Responses;

namespace Lantevel.Client;

/// <summary>
/// Application data storage for Lantevel Client - Updated for OData support
/// </summary>
public class AppData
{
    /// <summary>
    /// Kept for the object's lifetime so that every rebuilt OAuthInfo can take Platform, AppCode
    /// and AppVersion from it; BaseUrl, AppName and AppCode read through to it on each access
    /// instead of holding their own values.
    /// </summary>
    private readonly LantevelAppConfig _config;

    #region Properties

    /// <summary>
    /// Base URL for API requests
    /// </summary>
    public string BaseUrl => _config.BaseUrl;

    /// <summary>
    /// Application name
    /// </summary>
    public string AppName => _config.AppName;

    /// <summary>
    /// Application code
    /// </summary>
    public string AppCode => _config.AppCode;

    /// <summary>
    /// Configuration response containing server settings
    /// </summary>
    public ConfigureResponse? ConfigureResponse { get; set; }

    /// <summary>
    /// Current login user information
    /// </summary>
    public UserDto? LoginUser { get; set; }

    /// <summary>
    /// OAuth user information
    /// </summary>
    public OAuthUserInfo OAuthInfo { get; private set; } = new OAuthUserInfo();

    #endregion

    #region Constructor

    /// <summary>
    /// Initialize AppData with configuration
    /// </summary>
    public AppData(LantevelAppConfig config)
    {
        // The OAuthInfo created by the property initializer is filled in place here, so before any
        // sign-in it carries only platform, app code and version, the same shape ClearAuth
        // produces.
        _config = config;

        // Initialize OAuth info with config values
        OAuthInfo.Platform = config.Platform;
        OAuthInfo.AppCode = config.AppCode;
        OAuthInfo.AppVersion = config.AppVersion;
    }

    #endregion

    #region Auth Info Methods

    /// <summary>
    /// Set authentication information
    /// </summary>
    public void SetAuthInfo(
        System.IdentityModel.Tokens.Jwt.JwtSecurityToken jsonToken,
        string accessToken,
        string domain)
    {
        // Only the JWT's "sub" and "email" claims are read; if either is absent, FirstOrDefault
        // yields null and that field stays null. Provider, user name and profile URL are left
        // unset, and this is the only setter that fills Domain.
        OAuthInfo = new OAuthUserInfo
        {
            UserId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value,
            Email = jsonToken.Claims.FirstOrDefault(c => c.Type == "email")?.Value,
            AccessToken = accessToken,
            Domain = domain,
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion
        };
    }

    /// <summary>
    /// Set Google authentication information
    /// </summary>
    public void SetGoogleAuthInfo(
        string googleUserId,
        string serviceName,
        string serviceUserId,
        string userName,
        string email,
        string profileUrl,
        string accessToken)
    {
        // Replacing the whole object drops anything from an earlier sign-in, such as Domain or
        // Locale. The provider tag is fixed to "google", the Google account id goes to
        // ProviderUserId, and UserId takes the service's own id.
        OAuthInfo = new OAuthUserInfo
        {
            Provider = "google",
            ProviderUserId = googleUserId,
            ServiceName = serviceName,
            UserId = serviceUserId,
            UserName = userName,
            Email = email,
            ProfileUrl = profileUrl,
            AccessToken = accessToken,
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion
        };
    }

    /// <summary>
    /// Set Facebook authentication information
    /// </summary>
    public void SetFacebookAuthInfo(
        string facebookUserId,
        string serviceName,
        string serviceUserId,
        string userName,
        string email,
        string profileUrl,
        string accessToken)
    {
        // Same shape as the Google setter, with the provider tag "facebook" and the Facebook
        // account id as ProviderUserId.
        OAuthInfo = new OAuthUserInfo
        {
            Provider = "facebook",
            ProviderUserId = facebookUserId,
            ServiceName = serviceName,
            UserId = serviceUserId,
            UserName = userName,
            Email = email,
            ProfileUrl = profileUrl,
            AccessToken = accessToken,
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion
        };
    }

    /// <summary>
    /// Set email authentication information
    /// </summary>
    public void SetEmailAuthInfo(
        string userId,
        string serviceName,
        string serviceUserId,
        string userName,
        string email,
        string profileUrl,
        string accessToken)
    {
        // Same shape again with the tag "email"; here userId is the provider-side id and
        // serviceUserId becomes UserId.
        OAuthInfo = new OAuthUserInfo
        {
            Provider = "email",
            ProviderUserId = userId,
            ServiceName = serviceName,
            UserId = serviceUserId,
            UserName = userName,
            Email = email,
            ProfileUrl = profileUrl,
            AccessToken = accessToken,
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion
        };
    }

    /// <summary>
    /// Set OAuth authentication information for any provider
    /// </summary>
    public void SetOAuthInfo(
        string provider,
        string providerUserId,
        string serviceName,
        string serviceUserId,
        string userName,
        string email,
        string profileUrl,
        string accessToken,
        string locale)
    {
        // The general form used by the sign-in flow. The provider string is stored exactly as
        // given, with no case normalizing, and this is the only setter that fills Locale.
        OAuthInfo = new OAuthUserInfo()
        {
            Provider = provider,
            ProviderUserId = providerUserId,
            ServiceName = serviceName,
            UserId = serviceUserId,
            UserName = userName,
            Email = email,
            ProfileUrl = profileUrl,
            AccessToken = accessToken,
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion,
            Locale = locale
        };
    }

    /// <summary>
    /// Clear authentication information
    /// </summary>
    public void ClearAuth()
    {
        // The config-derived fields are restored so the signed-out object matches the one the
        // constructor builds; user, token and provider fields are left at their defaults.
        OAuthInfo = new OAuthUserInfo
        {
            Platform = _config.Platform,
            AppCode = _config.AppCode,
            AppVersion = _config.AppVersion
        };
        // Clearing LoginUser lets code that tests it for null see the session as ended;
        // ConfigureResponse is deliberately not touched, so the server configuration survives
        // sign-out.
        LoginUser = null;
    }

    #endregion
}
