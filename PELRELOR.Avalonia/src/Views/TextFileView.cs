namespace PELRELOR.Avalonia.Views;

/// <summary>Line lengths offered by the binary edit panels.</summary>
internal static class TextFileView
{
    /// <summary>Bytes per line that can be chosen; the same set the hex editor's options offer.</summary>
    internal static IReadOnlyList<int> InsertableByteLimits { get; } = [8, 16, 32];
}
