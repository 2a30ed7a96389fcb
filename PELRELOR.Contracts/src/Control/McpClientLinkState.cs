/*
 * Enumerates the states a client link can report, from not installed through connected or failed.
 */
namespace PELRELOR.Contracts.Control;

public enum McpClientLinkState
{
    NotInstalled,
    NotConnected,
    Connected,
    Failed
}
