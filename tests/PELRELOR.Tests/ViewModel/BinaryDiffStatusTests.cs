using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// Comparing two files ends with the count line read from the Resource strings, its
/// placeholders filled.
/// </summary>
public sealed class BinaryDiffStatusTests
{
    [Fact]
    public async Task CompareReportsBlocksAndBytesInTheStatusLine()
    {
        using var host = new ViewModelTestHost();
        var left = Path.Combine(host.Root, "left.bin");
        var right = Path.Combine(host.Root, "right.bin");
        await File.WriteAllBytesAsync(left, [1, 2, 3, 4], TestContext.Current.CancellationToken);
        // Only offsets 1 and 2 differ, and they touch, so the status line counts them as one block
        // of two bytes.
        await File.WriteAllBytesAsync(right, [1, 9, 9, 4], TestContext.Current.CancellationToken);

        // The host serves as storage paths, dispatcher and logger service for the diff.
        await using var diff = await PagedBinaryDiffVM.OpenAsync(left, right, host, cancellationToken: TestContext.Current.CancellationToken);
        await diff.CompareAllAsync(TestContext.Current.CancellationToken);

        Assert.Equal("Comparison completed: 1 different blocks, 2 different bytes.", diff.StatusText);
    }
}
