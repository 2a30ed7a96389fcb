using PELRELOR.Contracts.Control;

namespace PELRELOR.Mcp.Clients;

/// <summary>
/// Registers this server with each known assistant client by writing the client's own config, and
/// reports the link state of each, in a fixed order.
/// </summary>
public sealed class McpClientRegistry : IMcpClientRegistry
{
    private readonly IReadOnlyList<IMcpClientConfig> _clients;

    public McpClientRegistry()
        : this([new ClaudeDesktopConfig()])
    {
    }

    internal McpClientRegistry(IReadOnlyList<IMcpClientConfig> clients) => _clients = clients;

    public IReadOnlyList<McpClientLink> GetStatus(string serverUrl) =>
        _clients.Select(client => client.GetStatus(serverUrl)).ToArray();

    public Task<IReadOnlyList<McpClientLink>> RegisterAsync(string serverUrl, CancellationToken cancellationToken = default) =>
        ForEachAsync(client => client.RegisterAsync(serverUrl, cancellationToken), cancellationToken);

    public Task<IReadOnlyList<McpClientLink>> UnregisterAsync(string serverUrl, CancellationToken cancellationToken = default) =>
        ForEachAsync(client => client.UnregisterAsync(serverUrl, cancellationToken), cancellationToken);

    /// <summary>
    /// Clients are changed one after another; a cancellation stops before the next client.
    /// </summary>
    private async Task<IReadOnlyList<McpClientLink>> ForEachAsync(
        Func<IMcpClientConfig, Task<McpClientLink>> change,
        CancellationToken cancellationToken)
    {
        var links = new List<McpClientLink>(_clients.Count);
        foreach (var client in _clients)
        {
            cancellationToken.ThrowIfCancellationRequested();
            links.Add(await change(client).ConfigureAwait(false));
        }
        return links;
    }
}
