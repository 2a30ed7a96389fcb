/*
 * Contract for reading, adding and removing client links for a server URL; every operation returns
 * the resulting list of links.
 */
namespace PELRELOR.Contracts.Control;

public interface IMcpClientRegistry
{
    IReadOnlyList<McpClientLink> GetStatus(string serverUrl);
    Task<IReadOnlyList<McpClientLink>> RegisterAsync(string serverUrl, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<McpClientLink>> UnregisterAsync(string serverUrl, CancellationToken cancellationToken = default);
}
