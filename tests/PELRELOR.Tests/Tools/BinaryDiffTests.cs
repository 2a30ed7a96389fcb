using PELRELOR.Common.IO;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.Tools;

/// <summary>
/// Binary diff: two files opened as the shell opens them, walked with the view's commands,
/// and the block rules of the scanner behind "compare all".
/// </summary>
public sealed class BinaryDiffTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task FindNextCompareAllAndBlockListWalkTheDifferences()
    {
        var left = Enumerable.Range(0, 3000).Select(i => (byte)(i % 251)).ToArray();
        var right = left.Concat(new byte[10]).ToArray();
        right[5] ^= 0xFF;
        right[2000] ^= 0xFF; right[2001] ^= 0xFF; right[2002] ^= 0xFF;
        var leftPath = Path.Combine(_host.Root, "old.bin");
        var rightPath = Path.Combine(_host.Root, "new.bin");
        await File.WriteAllBytesAsync(leftPath, left, TestContext.Current.CancellationToken);
        await File.WriteAllBytesAsync(rightPath, right, TestContext.Current.CancellationToken);

        await using var diff = await PagedBinaryDiffVM.OpenAsync(leftPath, rightPath, _host, 1024, TestContext.Current.CancellationToken);

        await diff.FindNextDifferenceCommand.ExecuteAsync(null);
        Assert.Equal((5L, 0L, "Difference found at 5."), (diff.FoundDifferenceOffset, diff.PageOffset, diff.StatusText));
        await diff.FindNextDifferenceCommand.ExecuteAsync(null);
        Assert.Equal((2000L, 1024L), (diff.FoundDifferenceOffset, diff.PageOffset));
        // Past the last changed byte the next difference is the first byte the shorter file lacks.
        diff.SearchOffset = "0x7D3";
        await diff.FindNextDifferenceCommand.ExecuteAsync(null);
        Assert.Equal((3000L, 2048L), (diff.FoundDifferenceOffset, diff.PageOffset));

        await diff.CompareAllCommand.ExecuteAsync(null);
        Assert.Equal<BinaryDifferenceBlock>([new(5, 1), new(2000, 3), new(3000, 10)], diff.DifferenceBlocks);
        Assert.Equal((3L, 14L, 100d), (diff.DifferenceBlockCount, diff.DifferenceByteCount, diff.ComparisonProgress));
        Assert.Equal(string.Empty, diff.ErrorText);

        await diff.NavigateDifferenceBlockAsync(diff.DifferenceBlocks[1].Offset, TestContext.Current.CancellationToken);
        Assert.Equal((2000L, 1024L, 3), (diff.FoundDifferenceOffset, diff.PageOffset, diff.PageDifferenceCount));
    }

    private static async Task<IReadOnlyList<BinaryDifferenceBlock>> BlocksAsync(byte[] left, byte[] right)
    {
        await using var index = await BinaryDifferenceScanner.CompareAsync(new MemoryStream(left), new MemoryStream(right),
            cancellationToken: TestContext.Current.CancellationToken);
        return await index.ReadPageAsync(0, cancellationToken: TestContext.Current.CancellationToken);
    }

    [Fact]
    public async Task BlocksMergeAdjacentBytesAndSplitOnEqualOnes()
    {
        // Neighbouring changed bytes form one block, one equal byte splits them, the last byte counts.
        Assert.Equal<BinaryDifferenceBlock>([new(1, 2), new(4, 1)], await BlocksAsync([1, 2, 3, 4, 5], [1, 9, 9, 4, 9]));

        // A run across the 64 KiB read chunks stays one block; a run ended by a wholly equal chunk
        // closes at that chunk's start.
        var data = new byte[3 * 65536];
        var across = data.ToArray(); across[65535] = 1; across[65536] = 1;
        var closed = data.ToArray(); closed[65534] = 1; closed[65535] = 1;
        Assert.Equal<BinaryDifferenceBlock>([new(65535, 2)], await BlocksAsync(data, across));
        Assert.Equal<BinaryDifferenceBlock>([new(65534, 2)], await BlocksAsync(data, closed));
    }

    [Fact]
    public async Task LengthTailIsOneBlockJoinedToARunBeforeIt()
    {
        Assert.Equal<BinaryDifferenceBlock>([new(4, 2)], await BlocksAsync([1, 2, 3, 4], [1, 2, 3, 4, 5, 6]));
        Assert.Equal<BinaryDifferenceBlock>([new(3, 3)], await BlocksAsync([1, 2, 3, 4, 5, 6], [1, 2, 3, 9]));
        Assert.Empty(await BlocksAsync([7, 7], [7, 7]));
    }
}
