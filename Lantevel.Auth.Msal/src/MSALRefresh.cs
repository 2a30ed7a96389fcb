/*
 * Wraps one process-wide MSAL public client application held in static fields. Init builds it from
 * an MsalConfig and must run first; every other method throws InvalidOperationException until it
 * has. RefreshAsync tries a silent acquisition for the configured scopes using the first cached
 * account. When MSAL reports that user interaction is required, it falls back to an interactive
 * sign-in, and it returns only the token string and its expiry. The remaining methods expose
 * interactive or silent acquisition directly, for the configured scopes or for scopes the caller
 * supplies.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Lantevel.Auth.Msal;

public static class MSALRefresh
{
    private static IPublicClientApplication? _pca;
    private static string[]? _scopes;

    /// <summary>
    /// Calling Init again replaces the client and scopes for all later calls.
    /// </summary>
    public static void Init(MsalConfig config, Action<ITokenCache>? configureCache = null)
    {
        _pca = PublicClientApplicationBuilder.Create(config.ClientId)
            .WithAuthority(config.Authority, true)
            .WithRedirectUri(config.RedirectUri)
            .Build();

        _scopes = config.Scopes;

        // If you want to persist MSAL cache (optional):
        // - default in-memory cache is always used by MSAL itself
        // - you can inject a custom cache via configureCache delegate
        if (configureCache != null)
            configureCache(_pca.UserTokenCache);
    }

    public static async Task<AuthenticationResult> LoginInteractiveAsync(CancellationToken ct = default)
    {
        EnsureInit();
        var result = await _pca!
            .AcquireTokenInteractive(_scopes)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct)
            .ConfigureAwait(false);

        return result;
    }

    public static async Task<(string accessToken, DateTimeOffset expUtc)> RefreshAsync(CancellationToken ct = default)
    {
        EnsureInit();
        var accounts = await _pca!.GetAccountsAsync().ConfigureAwait(false);
        // With no cached account this is null, so the silent attempt fails with
        // MsalUiRequiredException and the interactive branch runs.
        var account = accounts.FirstOrDefault();

        try
        {
            // Only MsalUiRequiredException is caught. Other MSAL errors and cancellation propagate
            // to the caller.
            var result = await _pca.AcquireTokenSilent(_scopes, account)
                .ExecuteAsync(ct)
                .ConfigureAwait(false);

            return (result.AccessToken, result.ExpiresOn);
        }
        catch (MsalUiRequiredException)
        {
            // Silent failed -> try interactive
            var result = await _pca.AcquireTokenInteractive(_scopes)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync(ct)
                .ConfigureAwait(false);

            return (result.AccessToken, result.ExpiresOn);
        }
    }

    public static async Task<AuthenticationResult> AcquireInteractiveForScopesAsync(string[] scopes, CancellationToken ct = default)
    {
        EnsureInit();
        return await _pca!
            .AcquireTokenInteractive(scopes)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct)
            .ConfigureAwait(false);
    }

    public static async Task<AuthenticationResult> AcquireSilentForScopesAsync(
        string[] scopes, CancellationToken ct = default)
    {
        EnsureInit();
        var accounts = await _pca!.GetAccountsAsync().ConfigureAwait(false);
        var first = accounts.FirstOrDefault();
        // Unlike RefreshAsync, there is no interactive fallback, so a missing account or required
        // consent surfaces as the MSAL exception.
        return await _pca.AcquireTokenSilent(scopes, first)
            .ExecuteAsync(ct)
            .ConfigureAwait(false);
    }

    private static void EnsureInit()
    {
        // Both fields are checked, and scopes are assigned only after the client is built.
        if (_pca is null || _scopes is null)
            throw new InvalidOperationException("MSALRefresh not initialized. Call MSALRefresh.Init(...) first.");
    }
}
