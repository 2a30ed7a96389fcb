/*
 * Immutable positional records that carry results of macro, serial-port, connection and
 * client-link operations as plain data, so two instances are equal when all their listed values
 * are equal.
 */
using System.Collections.Generic;

namespace PELRELOR.Contracts.Control
{
    public sealed record MacroActionResult(
        string Status,
        string Message,
        IReadOnlyList<MacroInfo> Macros);

    /// <summary>
    /// CoTrace is optional and stays null unless a caller supplies it.
    /// </summary>
    public sealed record PortActionResult(
        bool Success,
        string PortName,
        string Message,
        SerialPortInfo Port,
        CoTraceResult? CoTrace = null);

    public sealed record SerialPortInfo(
        string PortName,
        string Description,
        string Caption,
        bool IsUsb,
        bool IsOpen,
        int BaudRate,
        int DataBits,
        string Parity,
        string StopBits,
        string Handshake);

    public sealed record ConnectionStatus(
        IReadOnlyList<SerialPortInfo> OpenPorts,
        int TotalPorts);

    /// <summary>
    /// Status defaults to null when only the first three values are given.
    /// </summary>
    public sealed record SerialDataResult(
        string PortName,
        IReadOnlyList<string> Lines,
        bool SessionFound,
        string? Status = null);

    /// <summary>
    /// Detail and Failure are optional and default to null.
    /// </summary>
    public sealed record McpClientLink(
        string ClientName,
        McpClientLinkState State,
        string? Detail = null,
        McpClientFailure? Failure = null);
}
