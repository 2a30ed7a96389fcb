using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// The hex editor's document: edits over the paged file, undo/redo, search and Save As.
/// </summary>
public sealed class PagedBinaryFileTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<PagedBinaryFileVM> OpenAsync(byte[] content, string name = "data.bin")
    {
        var path = Path.Combine(_host.Root, name);
        await File.WriteAllBytesAsync(path, content);
        return await PagedBinaryFileVM.OpenAsync(path, _host, 256);
    }

    [Fact]
    public async Task FillUndoAndSaveAsLandInTheSavedFile()
    {
        // (byte)i wraps, so byte 300 is 44 and byte 10 is 10; neither fill value is already in
        // place.
        var original = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
        await using var file = await OpenAsync(original);
        var target = Path.Combine(_host.Root, "data-edited.bin");

        file.FillRange(300, 4, 0xFF);
        file.FillRange(10, 2, 0x00);
        // Undo drops only the last edit, the fill at 10, so the 0xFF fill at 300 still reaches the
        // saved file.
        file.Undo();
        await file.SaveAsAsync(target);

        var expected = original.ToArray();
        expected.AsSpan(300, 4).Fill(0xFF);
        Assert.Equal(expected, await File.ReadAllBytesAsync(target));
        // Save As writes to the new path and leaves the source file as it was.
        Assert.Equal(original, await File.ReadAllBytesAsync(file.SourcePath));
        Assert.Equal(target, file.LastSavedPath);
    }

    [Fact]
    public async Task InsertDeleteAndRedoKeepTheBytesInOrder()
    {
        await using var file = await OpenAsync([1, 2, 3, 4, 5, 6]);

        file.EditBytes(2, [0xA, 0xB], insert: true);
        file.DeleteRange(0, 1);
        // Overwriting at offset Length appends, growing the file by one byte.
        file.EditBytes(file.Length, [9], insert: false);
        Assert.Equal<byte>([2, 0xA, 0xB, 3, 4, 5, 6, 9], file.ReadRange(0, file.Length));
        Assert.Equal<byte>([2, 0xA, 0xB, 3, 4, 5, 6, 9], file.PageBytes.ToArray());

        // Two undos take back the appended 9 and the deletion of the first byte, leaving only the
        // insert.
        file.Undo();
        file.Undo();
        Assert.Equal<byte>([1, 2, 0xA, 0xB, 3, 4, 5, 6], file.ReadRange(0, file.Length));
        file.Redo();
        Assert.Equal<byte>([2, 0xA, 0xB, 3, 4, 5, 6], file.ReadRange(0, file.Length));
        // After the redo, the two inserted bytes 0xA and 0xB are the draft bytes; the deletion
        // adds none.
        Assert.Equal(2, file.DraftByteCount);
    }

    [Fact]
    public async Task ReplaceAllWithAnotherLengthIsOneUndoStep()
    {
        await using var file = await OpenAsync("xxABxxABABx"u8.ToArray());

        // Matches start at 2, 6 and 8; the last two touch, and all three count.
        await file.FindAllAsync("AB"u8.ToArray(), 0, file.Length);
        Assert.Equal(3, file.SearchMatchCount);
        Assert.Equal(2, await file.FindAsync("AB"u8.ToArray(), 1));

        var replaced = await file.ReplaceAllAsync("AB"u8.ToArray(), "C"u8.ToArray(), 0, file.Length);

        Assert.Equal(3, replaced);
        // Each two-byte match becomes one byte, so the 11-byte file shrinks to 8.
        Assert.Equal("xxCxxCCx"u8.ToArray(), file.ReadRange(0, file.Length));
        // Replacing clears the search results, as their offsets no longer hold.
        Assert.False(file.HasSearchResults);
        file.Undo();
        Assert.Equal("xxABxxABABx"u8.ToArray(), file.ReadRange(0, file.Length));
    }

    [Fact]
    public async Task IntelHexIsDecodedAndReadOnly()
    {
        await using var file = await OpenAsync(
            System.Text.Encoding.ASCII.GetBytes(":0400000001020304F2\n:00000001FF\n"), "image.hex");

        Assert.True(file.IsIntelHex);
        Assert.True(file.IsReadOnly);
        Assert.Equal<byte>([1, 2, 3, 4], file.ReadRange(0, file.Length));
        // A decoded image refuses edits by throwing.
        Assert.Throws<InvalidOperationException>(() => file.FillRange(0, 1, 0));
    }
}
