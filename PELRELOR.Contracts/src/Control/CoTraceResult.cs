/*
 * Outcome of a co-trace call; state, settlement and confirmation token are optional and default to
 * null.
 */
namespace PELRELOR.Contracts.Control;

public sealed record CoTraceResult(
    String Status,
    String PortName,
    String Message,
    CoTraceState? State=null,
    CoTraceSettlement?Settlement=null,
    String? ConfirmationToken=null);
