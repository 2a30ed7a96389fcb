using PELRELOR.Contracts.Control;

namespace PELRELOR.Mcp.Clients;

/// <summary>
/// Per-client config reader and writer.
/// Each client has its own config format and location.
/// </summary>
internal interface IMcpClientConfig
{
    /// <summary>Display name shown in claude list (e.g. "claude-desktop").</summary>
    string Name { get; }

    /// <summary>Read current registration status without side effects.</summary>
    McpClientLink GetStatus(string serverUrl);

    /// <summary>
    /// Adds this server's entry to the client's own config file and returns the link status that
    /// results.
    /// </summary>
    Task<McpClientLink> RegisterAsync(string serverUrl, CancellationToken cancellationToken);

    /// <summary>
    /// Removes this server's entry from the client's config and reports the resulting link status.
    /// </summary>
    Task<McpClientLink> UnregisterAsync(string serverUrl, CancellationToken cancellationToken);
}
