/*
 * Pairs a ConnectionType with its SSHConnectionData; both are set only through the primary
 * constructor and read back unchanged.
 */
using PELRELOR.Model;
using PELRELOR.Model.Entities;

namespace PELRELOR.ViewModel.Message;

internal class NewConnectionMessage(ConnectionType type, SSHConnectionData connectionInfo)
{
    public SSHConnectionData ConnectionInfo { get; private set; } = connectionInfo;
    public ConnectionType ConnectionType { get; private set; } = type;
}
