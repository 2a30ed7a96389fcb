/*
 * Exposes the state-changing serial operations as MCP tools: opening and closing ports, changing
 * port settings, sending data, and adding, removing or updating auto-response macros. The
 * ModelContextProtocol server finds each static method through the McpServerToolType and
 * McpServerTool attributes. The Description texts become the tool and parameter descriptions the
 * client sees, and every tool here is flagged Destructive as a hint to clients. Each method passes
 * its arguments to the matching async method of IPelrelorControlSurface and returns that result
 * unchanged, so validation and side effects happen behind the surface. The only local step is in
 * SendSerialData, where SerialDataFormat.ParseHex turns the format argument into a hex flag before
 * anything is sent. Nullable parameters with null defaults let the caller leave a setting out
 * rather than pass a value that would overwrite it.
 */
using System.ComponentModel;
using PELRELOR.Contracts.Control;
using ModelContextProtocol.Server;

namespace PELRELOR.Mcp.Tools;

/// <summary>Port open/close, config, and macro control — changes real hardware/host state.</summary>
[McpServerToolType]
public sealed class SerialControlTools
{
    /// <summary>
    /// A const string, so its concatenation is folded at compile time and it may be used inside
    /// attribute arguments. Its text matches the port-name hint that the portName descriptions in
    /// this class spell out inline.
    /// </summary>
    internal const string PortNameExamples =
        "as list_serial_ports" +
        " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS)";
    // ---------------- Port open / close ----------------

    [McpServerTool(Name = "connect_serial_port", Destructive = true, Idempotent = true, OpenWorld = false,
        UseStructuredContent = true), Description("Opens (connects) the specified serial port and starts a communication session. If that port's communication window is still open from an earlier disconnect, it is reconnected in place and keeps its contents. Succeeds if the port is already open. CONTROL action affecting real hardware.")]
    public static async Task<PortActionResult> ConnectSerialPort(IPelrelorControlSurface surface,
        [Description("Serial port name to open, as list_serial_ports" +
                     " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS).")] string portName,
        CancellationToken cancellationToken) => await surface.ConnectAsync(portName, cancellationToken);

    /// <summary>
    /// Flagged Idempotent because, as its description states, calling it on a port that is already
    /// closed still succeeds. It is also flagged Destructive because it changes real port state.
    /// The coTrace status values listed in the description come back inside the PortActionResult
    /// returned by the surface; this method does not inspect them.
    /// </summary>
    [McpServerTool(Name = "disconnect_serial_port", Destructive = true, Idempotent = true, OpenWorld = false,
        UseStructuredContent = true), Description("Closes (disconnects) the specified serial port. Its communication window stays open in a disconnected state with its contents; any CoTrace share of that port is stopped first, exactly like stop_cotrace_share, and never blocks the disconnect. coTrace in the result reports that share's status: stopped or settlement_pending when the server confirmed the close, stopped_unconfirmed when it did not (the server then settles automatically when it detects the host disconnect). Succeeds if the port is already closed. CONTROL action affecting real hardware.")]
    public static async Task<PortActionResult> DisconnectSerialPort(IPelrelorControlSurface surface,
        [Description("Serial port name to close, as list_serial_ports" +
                     " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS).")] string portName,
        CancellationToken cancellationToken) => await surface.DisconnectAsync(portName, cancellationToken);

    // ---------------- Port config ----------------

    [McpServerTool(Name = "set_serial_port_config", Destructive = true, Idempotent = true, OpenWorld = false,
        UseStructuredContent = true), Description("Changes the serial communication settings of a port. Only the provided fields are changed; applied immediately even while connected. CONTROL action affecting real hardware.")]
    public static async Task<PortActionResult> SetSerialPortConfig(IPelrelorControlSurface surface,
        [Description("Serial port name, as list_serial_ports" +
                     " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS).")] string portName,
        [Description("Baud rate (e.g. 115200). Omit to keep current.")] int? baudRate = null,
        [Description("Data bits (5-8). Omit to keep current.")] int? dataBits = null,
        [Description("Parity: None | Odd | Even | Mark | Space. Omit to keep current.")] string? parity = null,
        [Description("Stop bits: One | Two | OnePointFive. Omit to keep current.")] string? stopBits = null,
        [Description("Handshake: None | XOnXOff | RequestToSend | RequestToSendXOnXOff. Omit to keep current.")] string? handshake = null,
        CancellationToken cancellationToken = default)
        => await surface.SetPortConfigAsync(portName, baudRate, dataBits, parity, stopBits, handshake, cancellationToken);

    // ---------------- Send data ----------------

    [McpServerTool(Name = "send_serial_data", Destructive = true, Idempotent = false, OpenWorld = false,
        UseStructuredContent = true), Description("Sends data to an open serial port (the data is also shown in the communication window as sent). The port must be connected first. CONTROL action affecting real hardware.")]
    public static async Task<PortActionResult> SendSerialData(IPelrelorControlSurface surface,
        [Description("Serial port name, as list_serial_ports" +
                     " returns it, e.g. \"COM4\" (Windows) or \"/dev/cu.usbserial-0001\" (macOS).")] string portName,
        [Description("Data to send. format=text → UTF-8 with backslash escapes (\\r \\n \\t \\0 \\xHH \\\\); format=hex → bytes like \"02 10 AB\".")] string data,
        [Description("Data format: \"text\" (default/null) or \"hex\", case-insensitive. Other values are rejected before sending.")] string? format = null,
        [Description("Append CR LF (\\r\\n) after the data. Default false.")] bool appendNewLine = false,
        [Description("Append a checksum/CRC over the data. One of: Checksum8_NMEA, Checksum8_Modulo256, Checksum8_TwosComplement, CRC8_Classic, CRC8_Maxim, CRC16_Classic, CRC16_Modbus, CRC16_xModem, CRC16_DNP, CRC32_Classic, CRC16_CCITTFalse, CRC16_X25, CRC32C, CRC64_NVME. Frame: data → CRC → newline.")] string? integrity = null,
        [Description("Reverse only the appended checksum/CRC bytes. Default false preserves the existing wire format.")] bool reverseIntegrityBytes = false,
        CancellationToken cancellationToken = default)
    {
        // The format is parsed before the surface is called, so a bad value throws
        // ArgumentException and no byte is sent. For example, null or "TEXT" gives false, "Hex"
        // gives true, and "binary" throws.
        var asHex = SerialDataFormat.ParseHex(format);
        // The integrity name is forwarded as a raw string, and this method does not check it
        // against the listed algorithms. appendNewLine and reverseIntegrityBytes also pass through
        // unchanged. The description's framing of data, then CRC, then newline is up to the
        // surface.
        return await surface.SendSerialDataAsync(portName, data, asHex, appendNewLine, integrity, reverseIntegrityBytes, cancellationToken);
    }

    // ---------------- Macros ----------------

    [McpServerTool(Name = "add_macro", Destructive = true, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Adds a new auto-response macro: when received serial data contains monitoringText, toSendTextOnFound is automatically sent to the device. CONTROL action affecting real hardware.")]
    public static async Task<MacroActionResult> AddMacro(IPelrelorControlSurface surface,
        [Description("Text to watch for in received data.")] string monitoringText,
        [Description("Text to auto-send when monitoringText is found.")] string toSendTextOnFound,
        [Description("Append a newline to the sent text. Default true.")] bool addNewLine = true,
        [Description("Optional macro name. Auto-generated if omitted.")] string? name = null,
        [Description("Optional highlight color for matched text, hex like \"#5F9EA0\".")] string? foundTextColor = null,
        [Description("Use the default highlight color (true) instead of foundTextColor.")] bool? useDefaultColor = null,
        CancellationToken cancellationToken = default)
        => await surface.AddMacroAsync(monitoringText, toSendTextOnFound, addNewLine, name, foundTextColor, useDefaultColor, cancellationToken);

    /// <summary>
    /// All three filters are optional and are forwarded even when every one of them is null.
    /// Choosing a target, and returning an "ambiguous" status with candidates when several macros
    /// match, both happen behind the surface. This method only passes the filters along.
    /// </summary>
    [McpServerTool(Name = "remove_macro", Destructive = true, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Removes an auto-response macro identified by its values (monitoringText / toSendTextOnFound, partial match) and/or exact name. If multiple macros match, none is removed and the candidates are returned (Status=\"ambiguous\") so the user can pick one. CONTROL action.")]
    public static async Task<MacroActionResult> RemoveMacro(IPelrelorControlSurface surface,
        [Description("Match macros whose monitored text contains this (partial, case-insensitive).")] string? monitoringText = null,
        [Description("Match macros whose sent text contains this (partial, case-insensitive).")] string? toSendTextOnFound = null,
        [Description("Match the macro with this exact name (use for disambiguation).")] string? name = null,
        CancellationToken cancellationToken = default)
        => await surface.RemoveMacroAsync(monitoringText, toSendTextOnFound, name, cancellationToken);

    /// <summary>
    /// The first three arguments pick the target macro, and the new* arguments carry the changes.
    /// Nullable bools such as newAddNewLine let an omitted value (null, leave unchanged) be told
    /// apart from an explicit false. All ten values are forwarded in order to UpdateMacroAsync.
    /// </summary>
    [McpServerTool(Name = "update_macro", Destructive = true, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Updates an existing auto-response macro (including renaming). The target is identified by its current values (monitoringText / toSendTextOnFound, partial match) and/or exact name; if multiple match, nothing is changed and candidates are returned (Status=\"ambiguous\"). Only the provided new* fields are changed. CONTROL action.")]
    public static async Task<MacroActionResult> UpdateMacro(IPelrelorControlSurface surface,
        [Description("Identify target: monitored text contains this (partial, case-insensitive).")] string? monitoringText = null,
        [Description("Identify target: sent text contains this (partial, case-insensitive).")] string? toSendTextOnFound = null,
        [Description("Identify target: exact macro name (use for disambiguation).")] string? name = null,
        [Description("New name to assign.")] string? newName = null,
        [Description("New monitored text.")] string? newMonitoringText = null,
        [Description("New text to auto-send.")] string? newToSendTextOnFound = null,
        [Description("New newline-append setting.")] bool? newAddNewLine = null,
        [Description("New highlight color for matched text, hex like \"#5F9EA0\".")] string? newFoundTextColor = null,
        [Description("New 'use default highlight color' setting.")] bool? newUseDefaultColor = null,
        CancellationToken cancellationToken = default)
        => await surface.UpdateMacroAsync(monitoringText, toSendTextOnFound, name, newName, newMonitoringText,
            newToSendTextOnFound, newAddNewLine, newFoundTextColor, newUseDefaultColor, cancellationToken);

}
