/*
 * Reads at most MaximumPreviewCharacters of text from a file for display. A storage file with a
 * local path is opened as a shared file stream, otherwise through the storage provider's stream;
 * both go through ReadPreviewAsync, which detects encoding from a byte order mark.
 */
using Avalonia.Platform.Storage;
using PELRELOR.Common.Text;

namespace PELRELOR.Avalonia.Services;

public static class NativeFileAccess
{
    public const int MaximumPreviewCharacters = 200000;

    public static async Task<string> ReadTextPreviewAsync(
        IStorageFile file, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (file.TryGetLocalPath() is { } localPath)
            return await ReadTextPreviewAsync(localPath, cancellationToken);

        await using var stream = await file.OpenReadAsync();
        return await ReadPreviewAsync(stream, cancellationToken);
    }

    public static async Task<string> ReadTextPreviewAsync(
        string path, CancellationToken cancellationToken = default)
    {
        // Sharing ReadWrite and Delete lets a file still being written or deleted by another
        // process be previewed.
        await using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await ReadPreviewAsync(stream, cancellationToken);
    }

    private static async Task<string> ReadPreviewAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true,
            bufferSize: -1, leaveOpen: true);
        // One extra slot detects overflow: reading 200001 characters means the text is longer than
        // the limit.
        var buffer = new char[MaximumPreviewCharacters + 1];
        var count = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken);
        if (count <= MaximumPreviewCharacters)
            return new string(buffer, 0, count);

        var notice = "\n" + Properties.Strings.Desk_PreviewLimitNotice;
        // The prefix leaves room for the notice, so the returned text stays within the maximum
        // length.
        return BoundedText.Prefix(new(buffer, 0, count),
            MaximumPreviewCharacters - notice.Length) + notice;
    }
}
