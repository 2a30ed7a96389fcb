/*
 * Contract that asynchronously decides whether a first-use SSH host key pin is accepted.
 */
namespace PELRELOR.Contracts.Remote;

public interface ISshHostKeyApproval
{
    Task<bool> ApproveFirstUseAsync(
        SshHostKeyPin candidate,
        CancellationToken cancellationToken);
}
