/*
 * Declares what a host implements so callers can drive its serial ports: list and connect ports,
 * change settings, read, search and send data, manage a monitor view, run co-trace sessions, and
 * manage data senders and macros. Every member returns a Task and takes an optional
 * CancellationToken. Members without a body must be implemented. The rest have default bodies that
 * return an already-faulted task with NotSupportedException, so callers see the failure when they
 * await, not at the call. Two defaults forward to other members instead of always faulting.
 */
using System.Threading;

namespace PELRELOR.Contracts.Control;

public interface IPelrelorControlSurface
{
    /// <summary>
    /// These port basics have no default body, so every implementer must provide them.
    /// </summary>
    Task<IReadOnlyList<SerialPortInfo>>ListSerialPortsAsync(CancellationToken cancellationToken=default);
    Task<ConnectionStatus>GetConnectionStatusAsync(CancellationToken cancellationToken=default);
    Task<SerialDataResult>GetSerialDataAsync(Int32 count,String? portName=null,Boolean hex=false,CancellationToken cancellationToken=default);
    Task<PortActionResult>ConnectAsync(String portName,CancellationToken cancellationToken=default);
    Task<PortActionResult>DisconnectAsync(String portName,CancellationToken cancellationToken=default);
    Task<PortActionResult>SetPortConfigAsync(String portName,Int32? baudRate=null,Int32? dataBits=null,String? parity=null,String? stopBits=null,String? handshake=null,CancellationToken cancellationToken=default);
    Task<PortActionResult>SendSerialDataAsync(String portName,String data,Boolean hex=false,Boolean appendNewLine=false,String? integrity=null,CancellationToken cancellationToken=default);

    /// <summary>
    /// This overload adds byte-order reversal of the integrity value, and by default only the
    /// non-reversed case works. With reverseIntegrityBytes false the call forwards unchanged to the
    /// overload above. With true it returns a faulted task instead of throwing, so an implementer
    /// that can reverse bytes must override this member.
    /// </summary>
    Task<PortActionResult>SendSerialDataAsync(
        String portName,
        String data,
        Boolean hex,
        Boolean appendNewLine,
        String? integrity,
        Boolean reverseIntegrityBytes,
        CancellationToken cancellationToken=default)
        => reverseIntegrityBytes
            ? Task.FromException<PortActionResult>(new NotSupportedException("Reversed integrity bytes are not supported by this surface."))
            : SendSerialDataAsync(portName,data,hex,appendNewLine,integrity,cancellationToken);

    /// <summary>
    /// Unlike sending, this default faults even when reverseIntegrityBytes is false, so computing
    /// an integrity value on its own needs an override.
    /// </summary>
    Task<IntegrityCalculationResult>CalculateIntegrityAsync(
        String data,
        Boolean hex,
        String? integrity,
        Boolean reverseIntegrityBytes=false,
        CancellationToken cancellationToken=default)
        => Task.FromException<IntegrityCalculationResult>(new NotSupportedException());

    Task<SerialMonitorResult>GetSerialMonitorStateAsync(String? portName=null,CancellationToken cancellationToken=default)
        => Task.FromException<SerialMonitorResult>(new NotSupportedException());

    Task<SerialMonitorResult>ConfigureSerialMonitorAsync(String? portName=null,Boolean? autoScroll=null,Boolean? showSentData=null,CancellationToken cancellationToken=default)
        => Task.FromException<SerialMonitorResult>(new NotSupportedException());

    Task<SerialMonitorResult>ClearSerialMonitorAsync(String? portName=null,CancellationToken cancellationToken=default)
        => Task.FromException<SerialMonitorResult>(new NotSupportedException());

    /// <summary>
    /// A call that passes only the query searches from offset 0 with a count of 50, but the default
    /// body still faults.
    /// </summary>
    Task<SerialSearchResult>SearchSerialDataAsync(String query,String? portName=null,Boolean hex=false,Boolean caseSensitive=false,Boolean useRegex=false,Int32 startOffset=0,Int32 count=50,CancellationToken cancellationToken=default)
        => Task.FromException<SerialSearchResult>(new NotSupportedException());

    Task<SerialMonitorResult>NavigateSerialMonitorAsync(Int32 offset,Int32 length=0,String? portName=null,Boolean hex=false,String? expectedText=null,CancellationToken cancellationToken=default)
        => Task.FromException<SerialMonitorResult>(new NotSupportedException());

    Task<SerialMonitorResult>ManageSerialAnnotationsAsync(String kind,String action,String? portName=null,Boolean hex=false,Int32? offset=null,Int32? length=null,CancellationToken cancellationToken=default)
        => Task.FromException<SerialMonitorResult>(new NotSupportedException());

    Task<CoTraceResult>GetCoTraceStateAsync(String? portName=null,CancellationToken cancellationToken=default)
        => Task.FromException<CoTraceResult>(new NotSupportedException());

    Task<CoTraceResult>StartCoTraceAsync(String? portName=null,CoTraceOptions? options=null,CancellationToken cancellationToken=default)
        => Task.FromException<CoTraceResult>(new NotSupportedException());

    /// <summary>
    /// First step of a two-step start: an implementer returns a CoTraceStartReview, which the
    /// caller later passes to StartReviewedCoTraceAsync.
    /// </summary>
    Task<CoTraceStartReview>ReviewCoTraceStartAsync(String? portName=null,CoTraceOptions? options=null,CancellationToken cancellationToken=default)
        => Task.FromException<CoTraceStartReview>(new NotSupportedException());

    /// <summary>
    /// Without a TargetId, the default ignores the review's Result and ConfirmationMessage and
    /// starts on review.PortName with the given options, so it succeeds only if StartCoTraceAsync
    /// is overridden. A review that carries a TargetId faults here, because checking that target
    /// needs an override.
    /// </summary>
    Task<CoTraceResult>StartReviewedCoTraceAsync(CoTraceStartReview review,CoTraceOptions? options=null,CancellationToken cancellationToken=default)
        => review.TargetId is null
            ? StartCoTraceAsync(review.PortName,options,cancellationToken)
            : Task.FromException<CoTraceResult>(new NotSupportedException("Reviewed document identity validation is required."));

    Task<CoTraceResult>ConfigureCoTraceAsync(CoTraceOptionsPatch patch,String? portName=null,CancellationToken cancellationToken=default)
        => Task.FromException<CoTraceResult>(new NotSupportedException());

    Task<CoTraceResult>StopCoTraceAsync(String? portName=null,CancellationToken cancellationToken=default)
        => Task.FromException<CoTraceResult>(new NotSupportedException());

    /// <summary>
    /// Like the port basics, the data sender and macro members have no default and must be
    /// implemented.
    /// </summary>
    Task<IReadOnlyList<DataSenderInfo>>ListDataSendersAsync(CancellationToken cancellationToken=default);
    Task<IReadOnlyList<MacroInfo>>ListMacrosAsync(CancellationToken cancellationToken=default);
    Task<MacroActionResult>AddMacroAsync(String monitoringText,String toSendTextOnFound,Boolean addNewLine=true,String? name=null,String? foundTextColor=null,Boolean? useDefaultColor=null,CancellationToken cancellationToken=default);
    Task<MacroActionResult>RemoveMacroAsync(String? monitoringText=null,String? toSendTextOnFound=null,String? name=null,CancellationToken cancellationToken=default);
    Task<MacroActionResult>UpdateMacroAsync(String? monitoringText=null,String? toSendTextOnFound=null,String? name=null,String? newName=null,String? newMonitoringText=null,String? newToSendTextOnFound=null,Boolean? newAddNewLine=null,String? newFoundTextColor=null,Boolean? newUseDefaultColor=null,CancellationToken cancellationToken=default);
}
