/*
 * Immutable selection start offset and length, compared by value.
 */
namespace PELRELOR.Avalonia.Views;

public sealed record PelrelorEditorSelection(int Offset, int Length);
