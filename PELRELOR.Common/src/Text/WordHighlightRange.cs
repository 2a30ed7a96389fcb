namespace PELRELOR.Common.Text;

/// <summary>
/// Identifies a half-open range within a text buffer.
/// </summary>
public readonly record struct WordHighlightRange(
    int Offset,
    int Length)
{
    /// <summary>
    /// Gets the exclusive end offset.
    /// </summary>
    public int EndOffset => Offset + Length;
}
