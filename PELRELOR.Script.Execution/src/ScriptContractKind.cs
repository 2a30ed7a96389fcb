using System.Buffers;
using System.Net.Sockets;
using PELRELOR.Script;

namespace PELRELOR.Script.Execution;

/// <summary>
/// Fixed script contract families used by PELRELOR-specific call sites.
/// </summary>
public enum ScriptContractKind
{
    /// <summary>
    /// The sender contract: optional start and <c>transform(input)</c> per datagram.
    /// </summary>
    Sender,

    /// <summary>
    /// The TCP test contract: optional start and <c>run(context)</c> until cancelled.
    /// </summary>
    TcpTest
}
