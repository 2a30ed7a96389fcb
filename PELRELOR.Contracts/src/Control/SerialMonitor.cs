/*
 * Immutable records describing a serial monitor: what it supports, its current view settings, a
 * selected span, search hits, and a result carrying status, port name and message.
 */
namespace PELRELOR.Contracts.Control;

public sealed record SerialMonitorCapabilities(
    bool Clear,
    bool AutoScroll,
    bool ShowSentData,
    bool RangeSelection,
    bool Bookmarks,
    bool InputMarkers);

public sealed record SerialMonitorState(
    SerialMonitorCapabilities Capabilities,
    bool? AutoScroll,
    bool? ShowSentData,
    bool? HexView);

public sealed record SerialMonitorSelection(
    bool Hex,
    int Offset,
    int Length,
    int Line,
    int Column);

/// <summary>
/// State and Selection default to null, so a result can be built from status, port name and message
/// alone.
/// </summary>
public sealed record SerialMonitorResult(
    string Status,
    string PortName,
    string Message,
    SerialMonitorState? State = null,
    SerialMonitorSelection? Selection = null);

public sealed record SerialSearchMatch(
    int Offset,
    int Length,
    int Line,
    int Column,
    string Preview);
