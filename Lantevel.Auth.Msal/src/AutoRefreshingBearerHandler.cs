/*
 * Attaches a bearer token from a shared token store to each outgoing HTTP request, refreshing the
 * token first when it is missing or within a skew window of its expiry. When the response is 401,
 * the handler forces a refresh and sends a copy of the request one more time. Refreshes are
 * serialized by a semaphore. The expiry check is repeated once the lock is held, so callers queued
 * behind an unforced refresh reuse the token it stored instead of refreshing again.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Lantevel.Auth.Msal;

public sealed class AutoRefreshingBearerHandler : DelegatingHandler
{
    private readonly IAccessTokenStore _store;
    private readonly Func<CancellationToken, Task<(string token, DateTimeOffset expUtc)>> _refreshAsync;
    private readonly TimeSpan _skew;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AutoRefreshingBearerHandler(
        IAccessTokenStore store,
        Func<CancellationToken, Task<(string, DateTimeOffset)>> refreshAsync,
        TimeSpan? refreshSkew = null)
    {
        _store = store;
        _refreshAsync = refreshAsync;
        // The default skew is five minutes. For example, a token expiring at 12:00 is refreshed by
        // any request made from 11:55 onward.
        _skew = refreshSkew ?? TimeSpan.FromMinutes(5);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // 1) Pre-emptive refresh if missing or near expiry
        await EnsureValidTokenAsync(force: false, ct);

        // 2) Attach current token
        if (!string.IsNullOrWhiteSpace(_store.AccessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _store.AccessToken);

        var resp = await base.SendAsync(request, ct);

        // 3) On 401, force refresh and replay once
        if (resp.StatusCode != HttpStatusCode.Unauthorized)
            return resp;

        // The 401 response is disposed before the retry. The caller only ever receives the second
        // response, whatever its status, so a request is sent at most twice.
        resp.Dispose();
        await EnsureValidTokenAsync(force: true, ct);

        // A new message is built because the original has already been sent.
        var cloned = await CloneAsync(request);
        if (!string.IsNullOrWhiteSpace(_store.AccessToken))
            cloned.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _store.AccessToken);

        return await base.SendAsync(cloned, ct);
    }

    private async Task EnsureValidTokenAsync(bool force, CancellationToken ct)
    {
        var token = _store.AccessToken;
        var exp = _store.ExpiresAtUtc;

        // A non-blank token with no recorded expiry counts as valid and is only replaced after a
        // 401.
        var needsRefresh = force ||
                           string.IsNullOrWhiteSpace(token) ||
                           (exp.HasValue && DateTimeOffset.UtcNow >= exp.Value - _skew);

        if (!needsRefresh) return;

        await _refreshLock.WaitAsync(ct);
        try
        {
            // Values are re-read after taking the lock because another caller may have stored a
            // fresh token while this one waited.
            token = _store.AccessToken;
            exp = _store.ExpiresAtUtc;
            var stillNeeds = force ||
                             string.IsNullOrWhiteSpace(token) ||
                             (exp.HasValue && DateTimeOffset.UtcNow >= exp.Value - _skew);

            if (!stillNeeds) return;

            // If the refresh delegate throws, the store keeps its old values and the exception
            // reaches the caller of SendAsync. The finally block still releases the lock.
            var (newToken, newExpUtc) = await _refreshAsync(ct);
            _store.Set(newToken, newExpUtc);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static async Task<HttpRequestMessage> CloneAsync(HttpRequestMessage req)
    {
        var clone = new HttpRequestMessage(req.Method, req.RequestUri);

        foreach (var kv in req.Headers)
            clone.Headers.TryAddWithoutValidation(kv.Key, kv.Value);

        foreach (var kv in req.Options)
            clone.Options.Set(new HttpRequestOptionsKey<object?>(kv.Key), kv.Value);

        if (req.Content != null)
        {
            // The body is buffered fully into memory so it can be sent again. Content headers such
            // as Content-Type are copied onto the new content.
            var bytes = await req.Content.ReadAsByteArrayAsync();
            var content = new ByteArrayContent(bytes);
            foreach (var h in req.Content.Headers)
                content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            clone.Content = content;
        }

        return clone;
    }
}
