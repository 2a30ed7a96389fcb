/*
 * Decides whether a WebView source is the bundled chat page, and whether a link from it may open
 * outside the app.
 */
namespace PELRELOR.ViewModel.AI;

/// <summary>
/// The WebView owns the UI. Keep navigation, scripting and external-link
/// authority outside that page's own JavaScript.
/// </summary>
public static class ProbeChatPagePolicy
{
    /// <summary>
    /// Recomputed on every call from the application base directory, so it follows wherever the app
    /// is installed.
    /// </summary>
    public static string PagePath => Path.Combine(AppContext.BaseDirectory, "Resources", "WebView", "AIChat", "chat.html");

    public static bool IsTrustedPage(string? source) => IsTrustedPage(source, PagePath);

    internal static bool IsTrustedPage(string? source, string pagePath)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)
            || !uri.IsFile
            || uri.IsUnc
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        try
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // GetFullPath normalizes both sides, so ".../AIChat/../AIChat/chat.html" still matches
            // the expected page.
            return string.Equals(
                Path.GetFullPath(uri.LocalPath),
                Path.GetFullPath(pagePath),
                comparison);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or IOException
            or NotSupportedException
            or System.Security.SecurityException)
        {
            // Malformed or inaccessible paths count as not trusted instead of throwing to the
            // caller.
            return false;
        }
    }

    public static bool CanOpenExternalLink(string? source, string? destination, bool userInitiated)
    {
        // Requires all of: a user action, a trusted source page, an absolute http or https
        // destination, and no user info.
        return userInitiated
            && IsTrustedPage(source)
            && Uri.TryCreate(destination, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}
