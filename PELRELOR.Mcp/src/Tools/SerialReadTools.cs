/*
 * Exposes read-only queries as MCP tools: the port list, connection status, recent monitor lines,
 * macros and data senders. Every tool is flagged ReadOnly and awaits the matching
 * IPelrelorControlSurface method, returning its result as structured content. Only GetSerialData
 * does local work, parsing its format argument before the surface is called.
 */
using System.ComponentModel;
using PELRELOR.Contracts.Control;
using ModelContextProtocol.Server;

namespace PELRELOR.Mcp.Tools;

/// <summary>Read-only serial inspection — no side effects.</summary>
[McpServerToolType]
public sealed class SerialReadTools
{
    /// <summary>
    /// The port names in this list are the values the portName parameters of the other tools ask
    /// for. The list is returned exactly as the surface produces it.
    /// </summary>
    [McpServerTool(Name = "list_serial_ports", ReadOnly = true, OpenWorld = false, UseStructuredContent = true), Description("Lists all serial ports currently recognized by PELRELOR (for example \"COM4\" on Windows or \"/dev/cu.usbserial-0001\" on macOS), including whether each port is open and its configured baud rate.")]
    public static async Task<IReadOnlyList<SerialPortInfo>> ListSerialPorts(IPelrelorControlSurface surface, CancellationToken cancellationToken)
        => await surface.ListSerialPortsAsync(cancellationToken);

    /// <summary>
    /// Takes only the cancellation token. The open ports and the port count both come from
    /// GetConnectionStatusAsync.
    /// </summary>
    [McpServerTool(Name = "get_connection_status", ReadOnly = true, OpenWorld = false, UseStructuredContent = true), Description("Returns the current serial connection status: which ports are currently open, and the total number of recognized ports.")]
    public static async Task<ConnectionStatus> GetConnectionStatus(IPelrelorControlSurface surface, CancellationToken cancellationToken)
        => await surface.GetConnectionStatusAsync(cancellationToken);

    /// <summary>
    /// count defaults to 50 and has no bounds check in this method. A null portName is forwarded,
    /// and per the description it selects the active session. Any "ambiguous" status comes from the
    /// surface, not from this code.
    /// </summary>
    [McpServerTool(Name = "get_serial_data", ReadOnly = true, OpenWorld = false, UseStructuredContent = true), Description("Returns the most recent serial communication data exactly as shown in the communication window. If portName is omitted, the currently active session is used. If several communication windows use that port name (for example a leftover disconnected tab), the connected one is read; status \"ambiguous\" (with sessionFound false) means none or more than one of them is connected.")]
    public static async Task<SerialDataResult> GetSerialData(IPelrelorControlSurface surface,
        [Description("Number of most recent lines to return.")] int count = 50,
        [Description("Optional serial port name to read from, as list_serial_ports" +
                     " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS). Omit to use the active session.")] string? portName = null,
        [Description("Data format: \"text\" (default/null) or \"hex\", case-insensitive. Other values are rejected.")] string? format = null,
        CancellationToken cancellationToken = default)
    {
        // An unknown format throws ArgumentException here, before the surface is called. For
        // example, "HEX" gives true and null gives false.
        var asHex = SerialDataFormat.ParseHex(format);
        return await surface.GetSerialDataAsync(count, portName, asHex, cancellationToken);
    }

    /// <summary>
    /// Returns the surface's macro list unchanged. These entries carry the values that remove_macro
    /// and update_macro match against.
    /// </summary>
    [McpServerTool(Name = "list_macros", ReadOnly = true, OpenWorld = false, UseStructuredContent = true), Description("Lists all auto-response macros. A macro auto-sends 'toSendTextOnFound' to the device whenever received data contains 'monitoringText'.")]
    public static async Task<IReadOnlyList<MacroInfo>> ListMacros(IPelrelorControlSurface surface, CancellationToken cancellationToken)
        => await surface.ListMacrosAsync(cancellationToken);

    /// <summary>
    /// Forwards to ListDataSendersAsync and returns its list unchanged. Per the description, the
    /// list includes saved senders whose windows are closed.
    /// </summary>
    [McpServerTool(Name = "list_data_senders", ReadOnly = true, OpenWorld = false, UseStructuredContent = true), Description("Lists configured data senders, including saved senders whose windows are closed, with each sender's data payload, target port, and send settings (hex, CR/LF, integrity, script).")]
    public static async Task<IReadOnlyList<DataSenderInfo>> ListDataSenders(IPelrelorControlSurface surface, CancellationToken cancellationToken)
        => await surface.ListDataSendersAsync(cancellationToken);
}
