/*
 * Exposes the communication monitor as MCP tools: computing a checksum or CRC, searching the
 * displayed snapshot, selecting a range, managing bookmarks and input markers, reading or changing
 * monitor settings, and clearing the display. Each method is a single expression that returns the
 * surface's task directly, without async or await. Where a format argument is taken,
 * SerialDataFormat.ParseHex runs while the call's arguments are built. An unknown format therefore
 * throws synchronously, before the surface method is called and before any task exists.
 */
using System.ComponentModel;
using PELRELOR.Contracts.Control;
using ModelContextProtocol.Server;

namespace PELRELOR.Mcp.Tools;

/// <summary>Monitor view/navigation and annotations; persisted log files are not search targets.</summary>
[McpServerToolType]
public sealed class SerialMonitorTools
{
    /// <summary>
    /// Flagged ReadOnly because it only computes a value. The data, the hex flag from ParseHex, the
    /// integrity name and the reverse flag go to CalculateIntegrityAsync as given. Per its
    /// description, reversing affects only the result bytes, not the source data.
    /// </summary>
    [McpServerTool(Name="calculate_serial_crc",ReadOnly=true,OpenWorld=false,UseStructuredContent=true),
     Description("Calculates an existing PELRELOR checksum/CRC without connecting to or sending anything to a device. Uses the same text/HEX parsing and algorithm as send_serial_data.")]
    public static Task<IntegrityCalculationResult> CalculateCrc(IPelrelorControlSurface surface,
        [Description("Data to calculate over; text supports backslash escapes, hex accepts byte pairs.")] string data,
        [Description("PELRELOR IntegrityOption algorithm name. One of: Checksum8_NMEA, Checksum8_Modulo256, Checksum8_TwosComplement, CRC8_Classic, CRC8_Maxim, CRC16_Classic, CRC16_Modbus, CRC16_xModem, CRC16_DNP, CRC32_Classic, CRC16_CCITTFalse, CRC16_X25, CRC32C, CRC64_NVME.")] string integrity,
        [Description("text (default) or hex.")] string? format=null,
        [Description("Reverse the result bytes; does not change the source data.")] bool reverseIntegrityBytes=false,
        CancellationToken cancellationToken=default)
    => surface.CalculateIntegrityAsync(data,SerialDataFormat.ParseHex(format),integrity,reverseIntegrityBytes,cancellationToken);

    /// <summary>
    /// These parameters carry no Description attributes, so the client sees only their names and
    /// types. The limits quoted in the description (query length, count 1-200, snapshot size) are
    /// not checked here. startOffset and count are forwarded as they arrive, with count defaulting
    /// to 50.
    /// </summary>
    [McpServerTool(Name="search_serial_data",ReadOnly=true,OpenWorld=false,UseStructuredContent=true),
     Description("Searches the current displayed text/HEX snapshot without changing the UI. Literal search by default; optionally .NET regex with a timeout. Snapshot limit 200,000 characters, query 4096, count 1-200. Offsets are UTF-16, lines/columns one-based. This does not search historical log files.")]
    public static Task<SerialSearchResult> Search(IPelrelorControlSurface surface,
        string query,string? portName=null,string? format=null,bool caseSensitive=false,bool useRegex=false,
        int startOffset=0,int count=50,CancellationToken cancellationToken=default)
    => surface.SearchSerialDataAsync(query,portName,SerialDataFormat.ParseHex(format),caseSensitive,useRegex,startOffset,count,cancellationToken);

    /// <summary>
    /// length defaults to 0, and expectedText defaults to null, so the caller passes no text for
    /// the surface to compare against. Offsets are passed through without any range check in this
    /// method.
    /// </summary>
    [McpServerTool(Name="navigate_serial_monitor",Destructive=false,Idempotent=true,OpenWorld=false,UseStructuredContent=true),
     Description("Selects/reveals a range in the real text/HEX monitor. Offsets/lengths are UTF-16. Provide expectedText from search to reject a stale target after new data or clearing. Does not change communication data.")]
    public static Task<SerialMonitorResult> Navigate(IPelrelorControlSurface surface,int offset,
        int length=0,string? portName=null,string? format=null,string? expectedText=null,CancellationToken cancellationToken=default)
    => surface.NavigateSerialMonitorAsync(offset,length,portName,SerialDataFormat.ParseHex(format),expectedText,cancellationToken);

    /// <summary>
    /// kind and action are free strings forwarded unchanged, so any value the description does not
    /// list is left for the surface to handle. offset and length are nullable so that omitting them
    /// differs from passing 0. The tool is flagged non-idempotent because a repeated toggle undoes
    /// the previous one.
    /// </summary>
    [McpServerTool(Name="manage_serial_annotations",Destructive=false,Idempotent=false,OpenWorld=false,UseStructuredContent=true),
     Description("Uses the host's existing bookmark/input-marker operations. kind=bookmark: toggle, clear, next, previous; kind=input_marker: add, clear, next, previous. Optional offset+length targets add/toggle; otherwise uses current selection. Returns unsupported when the actual host has no such UI implementation.")]
    public static Task<SerialMonitorResult> Annotations(IPelrelorControlSurface surface,string kind,string action,
        string? portName=null,string? format=null,int? offset=null,int? length=null,CancellationToken cancellationToken=default)
    => surface.ManageSerialAnnotationsAsync(kind,action,portName,SerialDataFormat.ParseHex(format),offset,length,cancellationToken);

    /// <summary>
    /// Takes no format argument, so ParseHex is never called here. A null portName is forwarded as
    /// is; per the description, it selects the active session.
    /// </summary>
    [McpServerTool(Name="get_serial_monitor_state",ReadOnly=true,OpenWorld=false,UseStructuredContent=true),
     Description("Returns actual monitor settings and host capabilities. Omit portName for the active communication session. A host may not implement bookmarks/input markers.")]
    public static Task<SerialMonitorResult> GetState(IPelrelorControlSurface surface,string? portName=null,CancellationToken cancellationToken=default)
    => surface.GetSerialMonitorStateAsync(portName,cancellationToken);

    /// <summary>
    /// Nullable bools mean an omitted option arrives as null and, per the description, stays
    /// unchanged. The tool is flagged Idempotent since applying the same values again leaves the
    /// same settings.
    /// </summary>
    [McpServerTool(Name="configure_serial_monitor",Destructive=false,Idempotent=true,OpenWorld=false,UseStructuredContent=true),
     Description("Changes auto-scroll and sent-data echo using the host's existing monitor settings. Omitted options are unchanged. Does not reconfigure the port or delete logs. Avalonia echo filters presentation only; WPF's existing echo-off setting also omits subsequent sent-data log entries.")]
    public static Task<SerialMonitorResult> Configure(IPelrelorControlSurface surface,string? portName=null,
        bool? autoScroll=null,bool? showSentData=null,CancellationToken cancellationToken=default)
    => surface.ConfigureSerialMonitorAsync(portName,autoScroll,showSentData,cancellationToken);

    /// <summary>
    /// Flagged Destructive because displayed data is discarded. It is also Idempotent, since
    /// clearing an already empty display changes nothing further.
    /// </summary>
    [McpServerTool(Name="clear_serial_monitor",Destructive=true,Idempotent=true,OpenWorld=false,UseStructuredContent=true),
     Description("Clears displayed communication data using the host's existing clear operation. File logs are retained. WPF's existing operation also resets its displayed received-byte counter.")]
    public static Task<SerialMonitorResult> Clear(IPelrelorControlSurface surface,string? portName=null,
        CancellationToken cancellationToken=default)
    => surface.ClearSerialMonitorAsync(portName,cancellationToken);
}
