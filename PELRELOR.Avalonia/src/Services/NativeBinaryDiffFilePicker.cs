/*
 * Shows a single-file open dialog through the owner window's storage provider and returns the
 * chosen file's local path, or null when the dialog returns no file. Every storage file the dialog
 * returns is disposed before the method returns, whatever happened. A cancellation or path failure
 * seen after the dialog closes is held until that cleanup is done, then rethrown with its original
 * stack trace, or wrapped in an AggregateException together with any disposal failures.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using PELRELOR.Avalonia.Properties;
using PELRELOR.ViewModel.Properties;
using System.Runtime.ExceptionServices;

namespace PELRELOR.Avalonia.Services;

public sealed class NativeBinaryDiffFilePicker : INativeBinaryDiffFilePicker
{
    private readonly Func<Window, IStorageProvider> _storageProvider;

    public NativeBinaryDiffFilePicker()
        : this(owner => owner.StorageProvider)
    {
    }

    /// <summary>
    /// Lets the storage provider lookup be replaced; the public constructor takes it from the owner
    /// window, and a null lookup throws at once.
    /// </summary>
    internal NativeBinaryDiffFilePicker(Func<Window, IStorageProvider> storageProvider) =>
        _storageProvider = storageProvider ?? throw new ArgumentNullException(nameof(storageProvider));

    public async Task<string?> PickAsync(
        Window owner,
        BinaryDiffFileSide side,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Checked before the dialog opens, so an already-cancelled token never shows a picker.
        cancellationToken.ThrowIfCancellationRequested();
        var provider = _storageProvider(owner);
        // macOS gets no filter at all; other platforms get an all-files entry plus a *.hex entry.
        IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Resource.Open,
            AllowMultiple = false,
            FileTypeFilter = DesktopPlatform.IsMacOS ? null : new[]
            {
                new FilePickerFileType(Strings.Desk_AllFilesFilter)
                {
                    Patterns = new[] { "*" }
                },
                new FilePickerFileType(Strings.Hex_HexFilesFilter)
                {
                    Patterns = new[] { "*.hex" }
                }
            }
        });
        string? selected = null;
        Exception? result = null;
        try
        {
            // A cancellation after the dialog closes is caught below like any other failure, so
            // the returned files are still disposed.
            cancellationToken.ThrowIfCancellationRequested();
            // An empty list leaves selected as null; a file with no local path throws
            // NotSupportedException.
            if (files.Count != 0)
                selected = files[0].TryGetLocalPath()
                    ?? throw new NotSupportedException(Strings.Desk_FileCompareLocalFilesOnly);
        }
        catch (Exception error)
        {
            result = error;
        }

        var cleanup = new List<Exception>();
        // Each file is disposed even if an earlier Dispose threw, and every such failure is
        // collected.
        foreach (var file in files)
        {
            try { file.Dispose(); }
            catch (Exception error) { cleanup.Add(error); }
        }

        if (result is not null)
        {
            if (cleanup.Count != 0)
                throw new AggregateException(Strings.Desk_FilePickAndResultCleanupFailed,
                    new[] { result }.Concat(cleanup));
            // Rethrows the held failure with its original stack trace when disposal raised
            // nothing.
            ExceptionDispatchInfo.Capture(result).Throw();
        }
        // One disposal failure is rethrown as it is; two or more are wrapped together.
        if (cleanup.Count == 1) ExceptionDispatchInfo.Capture(cleanup[0]).Throw();
        if (cleanup.Count > 1)
            throw new AggregateException(Strings.Desk_FilePickResultCleanupFailed, cleanup);
        return selected;
    }
}
