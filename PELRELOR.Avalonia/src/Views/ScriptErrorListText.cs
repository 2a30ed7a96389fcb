/*
 * Supplies localized text for a script error list. The column headers and severity labels come
 * straight from resource strings, and the title fills the error count into a resource pattern
 * using the current culture.
 */
using System.Globalization;
using PELRELOR.Script;

namespace PELRELOR.Avalonia.Views;

internal static class ScriptErrorListText
{
    internal static string LineHeader => Properties.Strings.Tcp_ErrorListLine;
    internal static string CharacterHeader => Properties.Strings.Tcp_ErrorListChar;
    internal static string DescriptionHeader => Properties.Strings.Tcp_ErrorListDescription;

    internal static string Title(int count)
    {
        return string.Format(
            CultureInfo.CurrentCulture,
            Properties.Strings.Tcp_ErrorListTitle,
            count);
    }

    /// <summary>
    /// Any value other than Error or Warning, including an undefined enum value, is shown as
    /// Information.
    /// </summary>
    internal static string Severity(ScriptDiagnosticSeverity severity)
    {
        return severity switch
        {
            ScriptDiagnosticSeverity.Error => ViewModel.Properties.Resource.Error,
            ScriptDiagnosticSeverity.Warning => ViewModel.Properties.Resource.Warning,
            _ => ViewModel.Properties.Resource.Information
        };
    }
}
