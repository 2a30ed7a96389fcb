/*
 * Selects a run of ByteCount bytes from ByteStart within a source column.
 */
namespace PELRELOR.Avalonia.Views;

internal readonly record struct InspectorHighlightSelection(InspectorByteColumn Source, int ByteStart, int ByteCount);
