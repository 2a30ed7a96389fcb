namespace Lantevel.Client.Models.Requests;

/// <summary>
/// Body of POST /configuration: which app the client asks the settings for.
/// </summary>
public class ConfigureRequest
{
    public string AppName { get; set; } = string.Empty;
}
