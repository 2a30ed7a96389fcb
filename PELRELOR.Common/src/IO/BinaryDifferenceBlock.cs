namespace PELRELOR.Common.IO;

/// <summary>
/// Represents one contiguous changed byte range.
/// </summary>
public sealed record BinaryDifferenceBlock(long Offset, long Length);
