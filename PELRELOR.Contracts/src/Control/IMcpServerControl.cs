/*
 * Contract for starting and stopping a server asynchronously and for reporting whether it runs and
 * at which URL.
 */
namespace PELRELOR.Contracts.Control;

public interface IMcpServerControl
{
    bool IsRunning { get; }

    string Url { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
