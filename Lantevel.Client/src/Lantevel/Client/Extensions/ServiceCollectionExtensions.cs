using Lantevel.Client.Api;
using Lantevel.Client.Auth;
using Lantevel.Client.Services;
using Lantevel.Http;
using Microsoft.Extensions.DependencyInjection;
using Refit;

namespace Lantevel.Client.Extensions;

/// <summary>
/// Registers the Lantevel client: app data, the server APIs and the sign-in services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the client for one app. The common APIs sit at the server's base URL, the app's
    /// own project API under "{appCode}/". Returns the collection so that the app's own APIs can
    /// be chained with <see cref="AddRefitService{T}"/>.
    /// </summary>
    public static IServiceCollection AddLantevelClient(
        this IServiceCollection services, string appCode, string appName, Action<LantevelClientOptions> configure)
    {
        LantevelClientOptions options = new();
        configure(options);
        string variable = appCode.ToUpperInvariant() + "_API_BASE_URL";
        LantevelAppConfig config = new()
        {
            AppCode = appCode,
            AppName = appName,
            Platform = options.Platform,
            AppVersion = options.AppVersion.ToString(),
            BaseUrl = Environment.GetEnvironmentVariable(variable) is { Length: > 0 } fromEnvironment
                ? fromEnvironment
                : options.BaseUrl ?? throw new InvalidOperationException($"No server address: set {variable} or LantevelClientOptions.BaseUrl."),
        };

        services.AddSingleton(options)
            .AddSingleton(config)
            .AddSingleton<AppData>()
            .AddSingleton<IConfigurationService, ConfigurationService>()
            .AddSingleton<ISupabaseClientService, SupabaseClientService>()
            .AddSingleton<IAuthenticationFlowService, AuthenticationFlowService>()
            .AddSingleton<SupabaseAuthService>()
            .AddSingleton<IAuthenticationService>(static sp => sp.GetRequiredService<SupabaseAuthService>())
            .AddSingleton<ITokenService, SupabaseTokenService>()
            .AddTransient<BearerTokenHandler>();
        return services.AddRefitService<ICommonApiService>()
            .AddRefitService<IOdataApiService>()
            .AddRefitService<IProjectApiService>(relativeUrl: appCode + "/");
    }

    /// <summary>
    /// Registers a Refit API at the server's base URL joined with <paramref name="relativeUrl"/>,
    /// sending the signed-in user's token.
    /// </summary>
    public static IServiceCollection AddRefitService<T>(this IServiceCollection services, string relativeUrl = "")
        where T : class
    {
        RegisterCheckedInClient<T>();
        services.AddRefitClient<T>()
            .ConfigureHttpClient((sp, client) =>
                client.BaseAddress = new Uri(new Uri(sp.GetRequiredService<LantevelAppConfig>().BaseUrl), relativeUrl))
            .AddHttpMessageHandler<BearerTokenHandler>();
        return services;
    }

    /// <summary>
    /// Refit 16 looks a client up under a per-assembly generated name; the checked-in stubs carry
    /// the earlier name "Refit.Implementation.Generated+{namespace}{interface}", so the stub of
    /// <typeparamref name="T"/> is registered under that name here.
    /// </summary>
    private static void RegisterCheckedInClient<T>()
    {
        Type stub = typeof(T).Assembly.GetType(
            "Refit.Implementation.Generated+" + typeof(T).FullName!.Replace(".", string.Empty), throwOnError: true)!;
        RestService.RegisterGeneratedFactory(typeof(T), (client, builder) => Activator.CreateInstance(stub, client, builder)!);
    }
}
