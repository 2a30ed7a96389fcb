/*
 * Operations on a serial monitor session: read its state, set auto-scroll and sent-data display,
 * clear it, and select or annotate text or hex ranges.
 */
using PELRELOR.Contracts.Control;

namespace PELRELOR.ViewModel.Control;

public interface IPelrelorMonitorSession
{
    SerialMonitorState GetState();
    void Configure(bool? autoScroll, bool? showSentData);
    Task ClearAsync();
    SerialMonitorSelection Select(bool hex, int offset, int length, string expectedSnapshot);
    SerialMonitorSelection Annotate(string kind, string action, bool hex, int? offset, int? length);
}
