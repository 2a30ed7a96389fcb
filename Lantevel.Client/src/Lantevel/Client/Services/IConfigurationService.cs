using Lantevel.Client.Models.Responses;

namespace Lantevel.Client.Services;

/// <summary>
/// Fetches a ConfigureResponse by app name and exposes a current one, which may be null.
/// </summary>
public interface IConfigurationService
{
    Task<ConfigureResponse> GetConfigurationAsync(string appName = "");
    ConfigureResponse? CurrentConfiguration { get; }
}
