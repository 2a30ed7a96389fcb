/*
 * Immutable record pairing a status string and message with a guest state.
 */
namespace PELRELOR.ViewModel.Collaboration;

public sealed record CoTraceGuestResult(string Status, string Message, CoTraceGuestState State);
