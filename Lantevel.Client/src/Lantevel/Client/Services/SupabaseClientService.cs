/*
 * Builds and holds one Supabase client from the server's configuration, using Domain as the URL
 * and ClientId as the key. IsInitialized reports whether that has happened yet.
 */
using Lantevel.Client.Models.Responses;
using Supabase;

namespace Lantevel.Client.Services;

/// <summary>
/// Supabase 클라이언트 서비스 구현
/// </summary>
public class SupabaseClientService : ISupabaseClientService
{
    private Supabase.Client? _client;

    public Supabase.Client? Client => _client;
    public bool IsInitialized => _client != null;

    /// <summary>
    /// Supabase 클라이언트 초기화
    /// </summary>
    public async Task<Supabase.Client> InitializeAsync(ConfigureResponse config)
    {
        var options = new SupabaseOptions
        {
                AutoRefreshToken = true,
                AutoConnectRealtime = true
        };

        // Each call replaces any earlier client.
        _client = new Supabase.Client(config.Domain, config.ClientId, options);
        await Task.CompletedTask;
        return _client;
    }
}
