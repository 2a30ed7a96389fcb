/*
 * Finds a loopback login callback address stored in a private string field of an authentication
 * object, and can cancel a pending browser login by sending the superseded error code to that
 * address. TryRead and CancelAsync both accept only addresses that pass IsCallback. ReadOAuthError
 * pulls an OAuth error code from an exception chain or a prefixed message, and IsSuperseded
 * compares that code with the one CancelAsync sends.
 */
using System.Reflection;
using System.Net.Http;

namespace PELRELOR.ViewModel.Auth;

internal static class BrowserLoginCallback
{
    internal const string SupersededError = "pelrelor_login_superseded";
    internal const string AccessDeniedError = "access_denied";
    internal const string CallbackPath = "/lantevel-oauth/callback/";
    internal const string RedirectUriField = "_redirectUri";
    internal static readonly TimeSpan CallbackLimit = TimeSpan.FromSeconds(120);
    private const string OAuthErrorPrefix = "OAuth error: ";
    private const string LoginFailedPrefix = "Login failed: ";

    internal static Uri? TryRead(object authentication)
    {
        try
        {
            // Walking BaseType with DeclaredOnly is needed because GetField on a derived type does
            // not return private fields declared in its base classes. The first type declaring a
            // string field with this name ends the search, and an unusable value there yields
            // null.
            for (Type? type = authentication.GetType(); type is not null; type = type.BaseType)
            {
                FieldInfo? field = type.GetField(
                    RedirectUriField,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field?.FieldType != typeof(string))
                    continue;

                return Uri.TryCreate(field.GetValue(authentication) as string,
                    UriKind.Absolute, out var uri)
                    && IsCallback(uri)
                        ? uri
                        : null;
            }
        }
        catch
        {
            // A provider without this field simply does not expose cancellation.
        }
        return null;
    }

    internal static async Task<bool> CancelAsync(Uri callback, TimeSpan limit)
    {
        if (!IsCallback(callback))
            return false;
        try
        {
            using var httpHandler = new SocketsHttpHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false,
                ConnectTimeout = limit
            };
            using var http = new HttpClient(httpHandler) { Timeout = limit };
            // Setting Query replaces any existing query, for example giving
            // ?error=pelrelor_login_superseded. The response is not inspected, so any reply, even
            // an error status, returns true; only a thrown failure such as a timeout returns
            // false.
            using var response = await http.GetAsync(
                new UriBuilder(callback) { Query = "error=" + SupersededError }.Uri)
                .ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static string? ReadOAuthError(Exception? exception, string? errorMessage)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Only the exact Exception type counts, not subclasses; for example, "OAuth error:
            // access_denied" yields "access_denied".
            if (current.GetType() == typeof(Exception)
                && current.Message.StartsWith(OAuthErrorPrefix, StringComparison.Ordinal))
            {
                return current.Message.Substring(OAuthErrorPrefix.Length);
            }
        }
        // The message is used only when there is no exception; for example, "Login failed: OAuth
        // error: x" yields "x".
        return exception is null && errorMessage?.StartsWith(LoginFailedPrefix
            + OAuthErrorPrefix, StringComparison.Ordinal) == true
            ? errorMessage.Substring(LoginFailedPrefix.Length + OAuthErrorPrefix.Length)
            : null;
    }

    internal static bool IsSuperseded(Exception? exception, string? errorMessage)
    {
        // PELRELOR itself supplies this sentinel via the callback query. Keep the
        // cancellation acknowledgement distinct from a user-visible OAuth failure.
        return string.Equals(ReadOAuthError(exception, errorMessage), SupersededError,
            StringComparison.Ordinal);
    }

    private static bool IsCallback(Uri uri)
    {
        // Only a loopback HTTP address on the exact callback path is accepted.
        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttp
            && uri.IsLoopback
            && uri.Port > 0
            && string.Equals(uri.AbsolutePath, CallbackPath, StringComparison.Ordinal);
    }
}
