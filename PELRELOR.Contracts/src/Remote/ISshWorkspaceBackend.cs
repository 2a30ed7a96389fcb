/*
 * Contract for an async-disposable SSH backend: the probe yields a host key pin, and the command,
 * listing and download calls each take a pin as approvedPin plus explicit authentication, so a pin
 * is obtained first.
 */
namespace PELRELOR.Contracts.Remote;

public interface ISshWorkspaceBackend : IAsyncDisposable
{
    Task<SshHostKeyPin> ProbeHostKeyAsync(
        SshEndpoint endpoint,
        CancellationToken cancellationToken);

    /// <summary>
    /// Runs commandText with the given pin and authentication and returns its outcome as a
    /// snapshot.
    /// </summary>
    Task<SshCommandSnapshot> ExecuteCommandAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string commandText,
        CancellationToken cancellationToken);

    Task<SftpDirectorySnapshot> ListDirectoryAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string remotePath,
        CancellationToken cancellationToken);

    Task<SftpDownloadSnapshot> DownloadFileAsync(
        SshHostKeyPin approvedPin,
        SshExplicitAuthentication authentication,
        string remotePath,
        string localDestination,
        CancellationToken cancellationToken);
}
