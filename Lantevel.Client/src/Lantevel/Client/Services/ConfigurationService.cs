/*
 * Fetches server configuration for an app name and stores it in the shared AppData.
 * CurrentConfiguration reads it back from there, so every service sharing that AppData sees the
 * last successful result.
 */
using Lantevel.Client.Api;
using Lantevel.Client.Models.Requests;
using Lantevel.Client.Models.Responses;

namespace Lantevel.Client.Services;

/// <summary>
/// 서버 설정 서비스 구현
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly IProjectApiService _apiService;
    private readonly AppData _appData;

    public ConfigureResponse? CurrentConfiguration => _appData.ConfigureResponse;

    public ConfigurationService(IProjectApiService apiService, AppData appData)
    {
        _apiService = apiService;
        _appData = appData;
    }

    /// <summary>
    /// 서버 설정 가져오기
    /// </summary>
    public async Task<ConfigureResponse?> GetConfigurationAsync(string appName = "")
    {
        ConfigureRequest request = new ConfigureRequest
        {
            AppName = appName
        };

        try
        {
            var config = await _apiService.GetConfigurationAsync(request);
            _appData.ConfigureResponse = config;
            return config;
        }
        catch (Exception ex)
        {
            // Any failure is rethrown with the message prefixed and the original kept as the inner
            // exception; AppData.ConfigureResponse keeps its previous value in that case.
            throw new Exception($"Failed to get configuration: {ex.Message}", ex);
        }
    }
}
