/*
 * Pairs a port with its pending co-trace result and a confirmation message, optionally tied to a
 * target id.
 */
namespace PELRELOR.Contracts.Control;

public sealed record CoTraceStartReview(String PortName,PELRELOR.Contracts.Control.CoTraceResult Result,String ConfirmationMessage,String? TargetId=null);
