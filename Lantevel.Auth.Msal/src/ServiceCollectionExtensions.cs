/*
 * Registers a Refit client for TApi whose HttpClient sends every request through
 * AutoRefreshingBearerHandler, using camel-case, case-insensitive JSON. MSAL is initialized during
 * registration rather than at first use. The handler refreshes tokens through
 * MSALRefresh.RefreshAsync and keeps them in a singleton in-memory store.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Refit;
using Microsoft.Identity.Client;
using System.Text.Json;

namespace Lantevel.Auth.Msal;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Each call runs MSALRefresh.Init again, replacing the shared static client. It also adds
    /// another IAccessTokenStore registration, and only the last one is resolved, so handlers for
    /// every registered API share one token store and one signed-in account.
    /// </summary>
    public static IServiceCollection AddRefitApiWithMsal<TApi>(
        this IServiceCollection services,
        string baseUrl,
        MsalConfig msal,
        TimeSpan? refreshSkew = null,
        Action<ITokenCache>? configureCache = null) where TApi : class
    {
        // 1) MSAL init
        MSALRefresh.Init(msal, configureCache);

        // 2) Token store
        services.AddSingleton<IAccessTokenStore, InMemoryAccessTokenStore>();

        // 3) Auto-refresh handler
        services.AddTransient<AutoRefreshingBearerHandler>(sp =>
            new AutoRefreshingBearerHandler(
                sp.GetRequiredService<IAccessTokenStore>(),
                MSALRefresh.RefreshAsync,
                refreshSkew));

        // 4) Refit settings
        var refitSettings = new RefitSettings
        {
            ContentSerializer = new SystemTextJsonContentSerializer(new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            })
        };

        // 5) Register Refit client + handler
        services.AddRefitClient<TApi>(refitSettings)
            .ConfigureHttpClient(c => c.BaseAddress = new Uri(baseUrl))
            .AddHttpMessageHandler<AutoRefreshingBearerHandler>();

        return services;
    }
}
