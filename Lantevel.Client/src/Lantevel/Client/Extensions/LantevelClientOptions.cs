using Lantevel.Client.Auth;

namespace Lantevel.Client.Extensions;

/// <summary>
/// What the app tells <see cref="ServiceCollectionExtensions.AddLantevelClient"/> about itself.
/// </summary>
public class LantevelClientOptions
{
    public PlatformCode Platform { get; set; } = PlatformCode.Unknown;

    public Version AppVersion { get; set; } = new(1, 0);

    /// <summary>
    /// Server base URL, ending with a slash. An environment variable {APPCODE}_API_BASE_URL
    /// (e.g. PELRELOR_API_BASE_URL) takes precedence, so a run can point the app elsewhere.
    /// </summary>
    public string? BaseUrl { get; set; }
}
