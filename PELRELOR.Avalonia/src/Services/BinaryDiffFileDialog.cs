/*
 * Defines which side of a binary diff a file is for, and a cancellable async picker that returns a
 * path or null.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace PELRELOR.Avalonia.Services;

public enum BinaryDiffFileSide
{
    Left,
    Right
}

public interface INativeBinaryDiffFilePicker
{
    Task<string?> PickAsync(Window owner, BinaryDiffFileSide side, CancellationToken cancellationToken);
}
