/*
 * Serves localized chat text from embedded resources through one ResourceManager for the current
 * UI culture. ForCulture, and Current which calls it with CurrentUICulture, export only the fixed
 * key list as a dictionary. Individual properties look up their own name one at a time.
 * ToolDisplayName maps the tool function names it knows to localized labels.
 */
using System.Globalization;
using System.Resources;

namespace PELRELOR.ViewModel.AI;

public static class ProbeChatLocalization
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name, or every lookup returns null
    /// and falls back as the callers below decide.
    /// </summary>
    private static readonly ResourceManager Resources =
        new("PELRELOR.ViewModel.AI.ProbeChatLocalization", typeof(ProbeChatLocalization).Assembly);

    /// <summary>
    /// Only these keys go into the dictionary from ForCulture, so a string needed there must be
    /// added here; strings reached only through properties need no entry.
    /// </summary>
    private static readonly string[] Keys =
    [
        "ProbeCopilot",
        "WelcomeSubtitleReady",
        "WelcomeSubtitleNoAuth",
        "LoginRequiredMessage",
        "LoginButton",
        "NoSignal",
        "ToolCancelledByUser",
        "SignInWithGoogle",
        "SignInWithFacebook",
        "CopyCode",
        "CodeCopied",
        "AvatarUser",
        "AvatarAI",
    ];

    /// <summary>
    /// Reads CurrentUICulture on each access and builds a new dictionary every time, so a culture
    /// change shows up on the next read.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Current => ForCulture(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Each property passes its own name through nameof, so renaming a property changes the
    /// resource key it reads.
    /// </summary>
    public static string PowerShellUnavailable => Text(nameof(PowerShellUnavailable));

    public static string ToolStatusRunning => Text(nameof(ToolStatusRunning));

    public static string ToolStatusCancelled => Text(nameof(ToolStatusCancelled));

    public static string ToolStatusError => Text(nameof(ToolStatusError));

    public static string ToolStatusCompleted => Text(nameof(ToolStatusCompleted));

    public static string HostLoading => Text(nameof(HostLoading));

    public static string HostPageMissing => Text(nameof(HostPageMissing));

    public static string HostLoadFailed => Text(nameof(HostLoadFailed));

    public static string HostCommunicationFailed => Text(nameof(HostCommunicationFailed));

    public static string HostRuntimeWindows => Text(nameof(HostRuntimeWindows));

    public static string HostRuntimeLinux => Text(nameof(HostRuntimeLinux));

    public static string HostRuntimeMac => Text(nameof(HostRuntimeMac));

    public static string LoginErrorTitle => Text(nameof(LoginErrorTitle));

    public static string NewChat => Text(nameof(NewChat));

    public static string OpenLogs => Text(nameof(OpenLogs));

    public static string AttachFileInDevelopment => Text(nameof(AttachFileInDevelopment));

    public static string MoreSettingsInDevelopment => Text(nameof(MoreSettingsInDevelopment));

    public static string EnterToSendHint => Text(nameof(EnterToSendHint));

    public static string SendMessage => Text(nameof(SendMessage));

    public static string StopResponse => Text(nameof(StopResponse));

    public static string InputPlaceholder => Text(nameof(InputPlaceholder));

    public static string InputAccessibleName => Text(nameof(InputAccessibleName));

    public static string ModelAccessibleName => Text(nameof(ModelAccessibleName));

    public static string SignIn => Text(nameof(SignIn));

    public static IReadOnlyDictionary<string, string> ForCulture(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // A missing resource maps to an empty string here, unlike Text, which returns the key. The
        // Ordinal comparer makes lookups case-sensitive, and a duplicate in Keys would make
        // ToDictionary throw.
        return Keys.ToDictionary(
            key => key,
            key => Resources.GetString(key, culture) ?? string.Empty,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// For example, "GetPowerShellStatus" reads resource "ToolGetPowerShellStatus", "Foo" comes
    /// back unchanged as "Foo", and null becomes an empty string.
    /// </summary>
    public static string ToolDisplayName(string functionName) => functionName switch
    {
        "ExecutePowerShell" => Text("ToolExecutePowerShell"),
        "ExecutePowerShellScript" => Text("ToolExecutePowerShellScript"),
        "GetPowerShellStatus" => Text("ToolGetPowerShellStatus"),
        _ => functionName ?? string.Empty,
    };

    private static string Text(string key)
    {
        // If the resource is missing, the key itself is shown, so an absent "NewChat" entry
        // displays the literal text "NewChat".
        return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }
}
