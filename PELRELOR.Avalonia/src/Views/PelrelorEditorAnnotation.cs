/*
 * Immutable record pairing a kind label with an offset and length span.
 */
namespace PELRELOR.Avalonia.Views;

public sealed record PelrelorEditorAnnotation(string Kind, int Offset, int Length);
