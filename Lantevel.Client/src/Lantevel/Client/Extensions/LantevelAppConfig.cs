using Lantevel.Client.Auth;

namespace Lantevel.Client.Extensions;

/// <summary>
/// The app's identity and server address, fixed when the client is registered.
/// </summary>
public class LantevelAppConfig
{
    public string AppCode { get; init; } = string.Empty;

    public string AppName { get; init; } = string.Empty;

    public PlatformCode Platform { get; init; }

    public string AppVersion { get; init; } = string.Empty;

    /// <summary>
    /// Server base URL; it ends with a slash so relative paths join onto it.
    /// </summary>
    public string BaseUrl { get; init; } = string.Empty;
}
