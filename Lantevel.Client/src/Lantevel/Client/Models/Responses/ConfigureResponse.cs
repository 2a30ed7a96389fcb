namespace Lantevel.Client.Models.Responses;

/// <summary>
/// Answer of POST /configuration: where the sign-in service is (its URL and public client key)
/// and where it sends the browser back.
/// </summary>
public class ConfigureResponse
{
    /// <summary>URL of the sign-in service's project.</summary>
    public string Domain { get; set; } = string.Empty;

    /// <summary>The project's public client key.</summary>
    public string ClientId { get; set; } = string.Empty;

    public string RedirectUri { get; set; } = string.Empty;
}
