/*
 * Enumerates why a client link operation can fail: problems with the settings, or a CLI error or
 * timeout.
 */
namespace PELRELOR.Contracts.Control;

public enum McpClientFailure
{
    SettingsUnreadable,
    SettingsNotChanged,
    SettingsReadOnly,
    CliFailed,
    CliTimedOut
}
