/*
 * Compares two files byte by byte, one page at a time, and can also run a full scan that builds an
 * index of difference blocks, which is then browsed in pages. Each public operation runs through
 * WithIoAsync or WithQuietIoAsync: both let one operation run at a time through a single-slot
 * semaphore and tie the caller's token to the object's lifetime token, and WithIoAsync also sets
 * IsBusy and records the operation so CancelSearch can cancel it. File reads run off the UI
 * thread, and observable state is written inside _dispatcher.Invoke callbacks. VerifySources runs
 * before and after reads; an IOException from either side marks the view stale, which turns
 * CanOperate off for good. Disposal cancels the lifetime token, waits for the gate, releases the
 * index and both file views, and clears what is shown.
 */
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Common.IO;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.DocumentViewModel;


public sealed partial class PagedBinaryDiffVM : DocumentVM, IAsyncDisposable
{
    /// <summary>
    /// 64 KiB, used both as the size of each scan buffer in FindNextCoreAsync and as the FileStream
    /// buffer in OpenSource.
    /// </summary>
    private const int SearchBufferSize = 64 * 1024;
    /// <summary>
    /// Number of index blocks fetched per page of the difference list; ChangePageSizeAsync also
    /// uses it as the smallest byte page size it accepts.
    /// </summary>
    public const int DifferenceBlockPageSize = 256;

    [ObservableProperty]
    private long differenceBlockCount;

    [ObservableProperty]
    private long differenceByteCount;

    [ObservableProperty]
    private long differenceBlockPageOffset;

    /// <summary>
    /// Null until CompareAllAsync finishes; after that it is owned here and replaced or disposed
    /// only while the I/O gate is held.
    /// </summary>
    private BinaryDifferenceIndex? _differenceIndex;
    /// <summary>
    /// The page of blocks currently shown, starting at DifferenceBlockPageOffset within the index.
    /// </summary>
    private IReadOnlyList<BinaryDifferenceBlock> _differenceBlocks = [];

    [ObservableProperty]
    private long comparedBytes;

    [ObservableProperty]
    private bool isComparing;

    public IReadOnlyList<BinaryDifferenceBlock> DifferenceBlocks => _differenceBlocks;
    public bool HasCompleteComparison => _differenceIndex is not null;

    /// <summary>
    /// A zero-length pair has nothing to count, so it shows 100 only after a finished comparison;
    /// otherwise, for example, 1024 of 4096 bytes compared gives 25.
    /// </summary>
    public double ComparisonProgress =>
        Length == 0
            ? (HasCompleteComparison ? 100 : 0)
            : Math.Clamp((double)ComparedBytes / Length * 100.0, 0, 100);

    public bool CanPreviousDifferenceBlockPage =>
        CanOperate && HasCompleteComparison && DifferenceBlockPageOffset > 0;

    /// <summary>
    /// True while blocks remain past the current page: with 600 blocks and offset 512, the page
    /// holds 88 and 88 &lt; 600 - 512 is false.
    /// </summary>
    public bool CanNextDifferenceBlockPage =>
        CanOperate && HasCompleteComparison
        && _differenceBlocks.Count < DifferenceBlockCount - DifferenceBlockPageOffset;

    public Task CompareAllAsync(CancellationToken cancellationToken = default)
        => WithIoAsync(async token =>
        {
            // Checked before opening streams so a source that has already changed marks the view
            // stale instead of being scanned.
            VerifySources();
            _dispatcher.Invoke(() =>
            {
                IsComparing = true;
                ComparedBytes = 0;
                StatusText = Resource.BinaryDiff_Comparing;
            });

            // Holds the new index until it is installed; the finally block disposes it if it is
            // still set, which covers failure, cancellation and disposal during the scan.
            BinaryDifferenceIndex? candidate = null;
            try
            {
                await using (var left = OpenSource(_left.DataPath))
                await using (var right = OpenSource(_right.DataPath))
                {
                    // The progress callback throws on cancellation or a changed source, which
                    // stops the scan from inside.
                    candidate = await BinaryDifferenceScanner.CompareAsync(
                        left, right,
                        scanned =>
                        {
                            token.ThrowIfCancellationRequested();
                            VerifySources();
                            _dispatcher.Invoke(() => ComparedBytes = scanned);
                        },
                        token).ConfigureAwait(false);
                }
                // The first page is read before the swap, so a failure here leaves the earlier
                // index and its page untouched.
                var blocks = await candidate
                    .ReadPageAsync(0, DifferenceBlockPageSize, token)
                    .ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                VerifySources();

                BinaryDifferenceIndex? previous = null;
                _dispatcher.Invoke(() =>
                {
                    // Cancellation and disposal are checked again on the dispatcher because either
                    // can happen while the page is read; throwing here leaves candidate set so the
                    // finally block disposes it.
                    token.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                    previous = _differenceIndex;
                    _differenceIndex = candidate;
                    // Clearing candidate hands ownership to _differenceIndex so the finally block
                    // does not dispose the installed index.
                    candidate = null;
                    _differenceBlocks = blocks;
                    DifferenceBlockCount = _differenceIndex.BlockCount;
                    DifferenceByteCount = _differenceIndex.DifferenceByteCount;
                    DifferenceBlockPageOffset = 0;
                    OnPropertyChanged(nameof(HasCompleteComparison));
                    OnPropertyChanged(nameof(DifferenceBlocks));
                    OnPropertyChanged(nameof(ComparisonProgress));
                    NotifyComparisonCommands();
                    StatusText = DifferenceBlockCount == 0
                        ? Resource.BinaryDiff_NoDifferences
                        : string.Format(Resource.BinaryDiff_CompareCompleted,
                            DifferenceBlockCount, DifferenceByteCount);
                });
                // The replaced index is disposed after the swap and outside the dispatcher call,
                // so the UI never refers to a disposed index.
                if (previous is not null)
                    await previous.DisposeAsync().ConfigureAwait(false);
                return true;
            }
            finally
            {
                try
                {
                    if (candidate is not null)
                        await candidate.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    // Runs in its own finally so IsComparing is cleared even when disposing the
                    // candidate throws.
                    _dispatcher.Invoke(() => IsComparing = false);
                }
            }
        }, cancellationToken);

    public Task ReadDifferenceBlockPageAsync(
        long blockOffset,
        CancellationToken cancellationToken = default)
        => WithIoAsync(async token =>
        {
            // Paging needs a finished comparison; the command's CanExecute checks the same
            // condition through HasCompleteComparison.
            if (_differenceIndex is null)
                throw new InvalidOperationException(Resource.BinaryDiff_RunFullComparison);
            VerifySources();
            var blocks = await _differenceIndex
                .ReadPageAsync(blockOffset, DifferenceBlockPageSize, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            VerifySources();
            _dispatcher.Invoke(() =>
            {
                _differenceBlocks = blocks;
                // The offset is stored only after the read succeeds, so a failed read keeps the
                // page that was already shown.
                DifferenceBlockPageOffset = blockOffset;
                OnPropertyChanged(nameof(DifferenceBlocks));
                NotifyComparisonCommands();
            });
            return true;
        }, cancellationToken);

    /// <summary>
    /// Steps back one block page and clamps at zero: offset 300 goes to 44, offset 100 goes to 0.
    /// </summary>
    public Task PreviousDifferenceBlockPageAsync(CancellationToken cancellationToken = default)
        => ReadDifferenceBlockPageAsync(
            Math.Max(0, DifferenceBlockPageOffset - DifferenceBlockPageSize),
            cancellationToken);

    /// <summary>
    /// Clamped to DifferenceBlockCount, so at the end the read starts exactly at the block count.
    /// </summary>
    public Task NextDifferenceBlockPageAsync(CancellationToken cancellationToken = default)
        => ReadDifferenceBlockPageAsync(
            Math.Min(DifferenceBlockCount, DifferenceBlockPageOffset + DifferenceBlockPageSize),
            cancellationToken);

    /// <summary>Loads only the indexed blocks that intersect the requested range,
    /// without changing the busy state.</summary>
    public Task<IReadOnlyList<BinaryDifferenceBlock>> ReadDifferenceBlocksInRangeAsync(
        long offset,
        int length,
        CancellationToken cancellationToken = default)
        => WithQuietIoAsync(async token =>
        {
            // Returns an empty list when no comparison exists, so callers can ask for the blocks
            // of a range before any full scan.
            if (_differenceIndex is null)
                return [];
            VerifySources();
            var blocks = await _differenceIndex
                .ReadIntersectingAsync(offset, length, token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            VerifySources();
            return blocks;
        }, cancellationToken);

    public Task NavigateDifferenceBlockAsync(
        long offset,
        CancellationToken cancellationToken = default)
        => WithIoAsync(async token =>
        {
            // The offset is rounded down to the start of its page: with PageSize 1024, offset 5000
            // loads the page at 4096.
            if (offset < 0 || offset >= Length)
                throw new ArgumentOutOfRangeException(nameof(offset));
            await ReadPairCoreAsync(
                offset / PageSize * PageSize,
                PageSize,
                token,
                resetSearch: false).ConfigureAwait(false);
            // ReadPairCoreAsync was told not to reset the search fields, so the chosen offset set
            // here stays as the found difference and the next search start.
            _dispatcher.Invoke(() =>
            {
                FoundDifferenceOffset = offset;
                SearchOffset = $"0x{offset:X}";
            });
            return true;
        }, cancellationToken);

    /// <summary>
    /// The generated commands wrap the async methods in ObserveAsync, which turns failures into
    /// status or error text instead of throwing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private Task CompareAll() => ObserveAsync(() => CompareAllAsync());

    [RelayCommand(CanExecute = nameof(CanPreviousDifferenceBlockPage))]
    private Task PreviousDifferenceBlockPage()
        => ObserveAsync(() => PreviousDifferenceBlockPageAsync());

    [RelayCommand(CanExecute = nameof(CanNextDifferenceBlockPage))]
    private Task NextDifferenceBlockPage()
        => ObserveAsync(() => NextDifferenceBlockPageAsync());

    /// <summary>
    /// The paging flags depend on HasCompleteComparison, the offsets and CanOperate, so they and
    /// the three comparison commands are raised together.
    /// </summary>
    private void NotifyComparisonCommands()
    {
        OnPropertyChanged(nameof(CanPreviousDifferenceBlockPage));
        OnPropertyChanged(nameof(CanNextDifferenceBlockPage));
        CompareAllCommand.NotifyCanExecuteChanged();
        PreviousDifferenceBlockPageCommand.NotifyCanExecuteChanged();
        NextDifferenceBlockPageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clears only what is shown; releasing _differenceIndex is left to the caller.
    /// </summary>
    private void ClearComparisonPresentation()
    {
        _differenceBlocks = [];
        DifferenceBlockCount = DifferenceByteCount = DifferenceBlockPageOffset = ComparedBytes = 0;
        OnPropertyChanged(nameof(DifferenceBlocks));
        OnPropertyChanged(nameof(HasCompleteComparison));
        OnPropertyChanged(nameof(ComparisonProgress));
    }

    private readonly PagedBinaryFileVM _left;
    private readonly PagedBinaryFileVM _right;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Single slot: page reads, searches, comparisons, range lookups and disposal never overlap.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    /// <summary>
    /// Cancelled once during disposal; every operation's token is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Lock object that makes sure only the first DisposeAsync call starts cleanup.
    /// </summary>
    private readonly object _disposeGate = new();
    private Task? _disposeTask;
    /// <summary>
    /// The token source of the running WithIoAsync operation, read by CancelSearch; null when idle.
    /// </summary>
    private CancellationTokenSource? _activeOperation;
    /// <summary>
    /// Completed after the running operation has released the gate, so CancelSearch can wait for
    /// the whole unwind.
    /// </summary>
    private TaskCompletionSource? _operationCompletion;
    /// <summary>
    /// 0 while live and 1 once disposal starts; an int so it can be read with Volatile and set with
    /// Interlocked.
    /// </summary>
    private int _disposed;
    private int _pageSize;
    private long _pageOffset;
    private int _pageLength;
    private DifferencePageRow[] _rows = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isStale;

    [ObservableProperty]
    private string errorText = string.Empty;

    [ObservableProperty]
    private string statusText = Resource.BinaryDiff_ShowingPage;

    [ObservableProperty]
    private string jumpOffset = "0";

    [ObservableProperty]
    private string searchOffset = "0";

    [ObservableProperty]
    private long? foundDifferenceOffset;

    [ObservableProperty]
    private long scannedBytes;

    [ObservableProperty]
    private int pageDifferenceCount;

    [ObservableProperty]
    private DifferencePageRow? selectedRow;

    public string LeftPath => _left.SourcePath;
    public string RightPath => _right.SourcePath;
    public long LeftLength => _left.Length;
    public long RightLength => _right.Length;
    /// <summary>
    /// The longer file sets the range; past the end of the shorter file its bytes show as null
    /// cells.
    /// </summary>
    public long Length => Math.Max(LeftLength, RightLength);
    public long PageOffset => _pageOffset;
    public int PageSize => _pageSize;
    public int PageLength => _pageLength;
    public IReadOnlyList<DifferencePageRow> Rows => _rows;
    /// <summary>
    /// Stale is never reset here, so a changed source turns off every command that depends on this.
    /// </summary>
    public bool CanOperate => !IsBusy && !IsStale && Volatile.Read(ref _disposed) == 0;
    public bool CanPrevious => CanOperate && PageOffset > 0;
    public bool CanNext => CanOperate && PageLength < Length - PageOffset;
    /// <summary>
    /// Cancel stays available only while an operation runs and the object is not disposed.
    /// </summary>
    public bool CanCancel => IsBusy && Volatile.Read(ref _disposed) == 0;

    partial void OnComparedBytesChanged(long value)
        => OnPropertyChanged(nameof(ComparisonProgress));

    /// <summary>
    /// Busy and stale feed every CanExecute, so each change raises all command states.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => NotifyCommands();

    partial void OnIsStaleChanged(bool value) => NotifyCommands();

    /// <summary>
    /// Picking a row seeds the search start with that row's offset in hex, so the next search
    /// begins there.
    /// </summary>
    partial void OnSelectedRowChanged(DifferencePageRow? value)
    {
        if (value is not null)
            SearchOffset = $"0x{value.Offset:X}";
    }

    protected override void Close()
    {
    }

    /// <summary>
    /// Private: instances come from OpenAsync, which also loads the first page. The tooltip text
    /// joins both paths with a newline, and the id is a new GUID in "N" format (32 hex digits).
    /// </summary>
    private PagedBinaryDiffVM(
        PagedBinaryFileVM left,
        PagedBinaryFileVM right,
        IUiDispatcher dispatcher,
        int pageSize)
        : base(
            string.Format(
                Resource.BinaryDiff_Title,
                Path.GetFileName(left.SourcePath),
                Path.GetFileName(right.SourcePath)),
            left.SourcePath + "\n" + right.SourcePath,
            Guid.NewGuid().ToString("N"))
    {
        _left = left;
        _right = right;
        _dispatcher = dispatcher;
        _pageSize = pageSize;
        IsReadOnly = true;
    }

    public static async Task<PagedBinaryDiffVM> OpenAsync(
        string leftPath,
        string rightPath,
        IUiDispatcher dispatcher,
        int pageSize = 1024,
        CancellationToken cancellationToken = default)
    {
        // The dispatcher is checked before any file is opened, so no view needs disposing when it
        // is null.
        ArgumentNullException.ThrowIfNull(dispatcher);
        PagedBinaryFileVM? left = null;
        PagedBinaryFileVM? right = null;
        PagedBinaryDiffVM? result = null;
        try
        {
            left = await PagedBinaryFileVM.OpenAsync(
                leftPath, dispatcher, pageSize, cancellationToken).ConfigureAwait(false);
            right = await PagedBinaryFileVM.OpenAsync(
                rightPath, dispatcher, pageSize, cancellationToken).ConfigureAwait(false);
            result = new PagedBinaryDiffVM(left, right, dispatcher, pageSize);
            // Reads the first page before returning so the caller gets an instance with rows
            // already loaded.
            await result.ReadPageAsync(0, cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // Once the diff exists it owns both sides and its own disposal releases them; before
            // that each opened side is disposed on its own.
            if (result is not null)
            {
                await result.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                // The nested finally still disposes the right side when disposing the left one
                // throws.
                try { if (left is not null) await left.DisposeAsync().ConfigureAwait(false); }
                finally { if (right is not null) await right.DisposeAsync().ConfigureAwait(false); }
            }
            // Rethrows the original failure after cleanup.
            throw;
        }
    }

    public Task ReadPageAsync(long offset, CancellationToken cancellationToken = default)
        => WithIoAsync(async token =>
        {
            await ReadPairCoreAsync(offset, PageSize, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public Task ChangePageSizeAsync(int pageSize, CancellationToken cancellationToken = default)
    {
        // Accepts 256 through 4096; the check runs before the gate is taken, so a bad size fails
        // without touching any state.
        if (pageSize is < DifferenceBlockPageSize or > 4096)
            throw new ArgumentOutOfRangeException(
                nameof(pageSize), Resource.Conn_BinaryPageSizeRange);
        return WithIoAsync(async token =>
        {
            // Keeps the current offset and rereads it with the new size, which also resizes both
            // sides in ReadSideAsync.
            await ReadPairCoreAsync(PageOffset, pageSize, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    public Task<long?> FindNextDifferenceAsync(
        long startOffset,
        CancellationToken cancellationToken = default)
        => WithIoAsync(token => FindNextCoreAsync(startOffset, token), cancellationToken);

    private async Task ReadPairCoreAsync(
        long offset, int pageSize, CancellationToken token, bool resetSearch = true)
    {
        // The offset must lie inside the longer file; for two empty files only 0 is valid, so an
        // empty page can still be shown.
        if (offset < 0 || (Length == 0 ? offset != 0 : offset >= Length))
            throw new ArgumentOutOfRangeException(
                null, Resource.Conn_BinaryDiffOffsetOutOfRange);
        VerifySources();
        // The sides are read one after another; a side whose length ends before the offset adds no
        // bytes.
        var left = await ReadSideAsync(_left, offset, pageSize, token).ConfigureAwait(false);
        var right = await ReadSideAsync(_right, offset, pageSize, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        VerifySources();
        // Rows hold 16 bytes: with 20 bytes, (20 + 15) / 16 gives 2 rows, the second with 4 cells;
        // with left 1024 bytes and right 1000, cells 1000 to 1023 get a null right byte.
        var length = Math.Max(left.Length, right.Length);
        var rows = Enumerable.Range(0, (length + 15) / 16).Select(row =>
        {
            var rowOffset = row * 16;
            var cells = Enumerable.Range(rowOffset, Math.Min(16, length - rowOffset))
                         .Select(index =>
                         {
                             var absolute = offset + index;
                             return new DifferenceByteCell(
                                 absolute,
                                 index < left.Length ? left[index] : null,
                                 index < right.Length ? right[index] : null);
                         }).ToArray();
            return new DifferencePageRow(offset + rowOffset, cells);
        }).ToArray();
        // State changes only after both reads and the row building succeed, so a failure leaves
        // the previous page shown.
        _dispatcher.Invoke(() =>
        {
            _pageOffset = offset;
            _pageSize = pageSize;
            _pageLength = length;
            _rows = rows;
            JumpOffset = $"0x{offset:X}";
            // Plain paging moves the search start to the new page and clears any found offset;
            // navigation calls skip this so they can set both.
            if (resetSearch)
            {
                SearchOffset = JumpOffset;
                FoundDifferenceOffset = null;
            }
            // Totals the differing cells across the page's rows.
            PageDifferenceCount = rows.Sum(row => row.DifferenceCount);
            OnPropertyChanged(nameof(PageOffset));
            OnPropertyChanged(nameof(PageSize));
            OnPropertyChanged(nameof(PageLength));
            OnPropertyChanged(nameof(Rows));
            NotifyCommands();
        });
    }

    private static async Task<byte[]> ReadSideAsync(
        PagedBinaryFileVM source, long offset, int size, CancellationToken token)
    {
        // Past the end of this side there is nothing to read, so an empty array stands for the
        // missing bytes.
        if (offset >= source.Length)
            return [];
        // Each side keeps its own page size, so it is changed to match before reading.
        if (source.PageSize != size)
            await source.ChangePageSizeAsync(size, token).ConfigureAwait(false);
        await source.ReadPageAsync(offset, token).ConfigureAwait(false);
        // Copied so the rows keep their bytes after the side reads another page.
        return source.PageBytes.ToArray();
    }

    private async Task<long?> FindNextCoreAsync(long startOffset, CancellationToken token)
    {
        // startOffset may equal Length; then the loop does not run and the search reports no
        // further difference.
        if (startOffset < 0 || startOffset > Length)
            throw new ArgumentOutOfRangeException(
                null, Resource.Conn_BinaryDiffOffsetOutOfRange);
        VerifySources();
        _dispatcher.Invoke(() =>
        {
            ScannedBytes = 0;
            FoundDifferenceOffset = null;
            StatusText = Resource.BinaryDiff_SearchingNext;
        });

        // Buffers are reused for every chunk; only the first leftCount and rightCount bytes of
        // each are valid.
        var leftBytes = new byte[SearchBufferSize];
        var rightBytes = new byte[SearchBufferSize];
        long? found = null;
        await using (var left = OpenSource(_left.DataPath))
        await using (var right = OpenSource(_right.DataPath))
        {
            // A start past the shorter file's end parks that stream at its end, where its count is
            // zero.
            left.Position = Math.Min(startOffset, LeftLength);
            right.Position = Math.Min(startOffset, RightLength);
            for (var offset = startOffset; offset < Length; )
            {
                token.ThrowIfCancellationRequested();
                // Each count is what remains of that side, at most 64 KiB: with lengths 100000 and
                // 70000 and offset 65536, the counts are 34464 and 4464.
                var leftCount = (int)Math.Min(SearchBufferSize, Math.Max(0, LeftLength - offset));
                var rightCount = (int)Math.Min(SearchBufferSize, Math.Max(0, RightLength - offset));
                if (leftCount > 0)
                    await left.ReadExactlyAsync(leftBytes.AsMemory(0, leftCount), token).ConfigureAwait(false);
                if (rightCount > 0)
                    await right.ReadExactlyAsync(rightBytes.AsMemory(0, rightCount), token).ConfigureAwait(false);
                // Only bytes present in both files are compared one by one.
                var pairs = Math.Min(leftCount, rightCount);
                for (var i = 0; i < pairs; i++)
                {
                    if (leftBytes[i] != rightBytes[i])
                    {
                        found = offset + i;
                        break;
                    }
                }
                // If the shared bytes match but one side ran out, the first byte that only one
                // file has is the difference: 65536 + 4464 = 70000 in the example above.
                if (found is null && leftCount != rightCount)
                    found = offset + pairs;
                // With a hit, this counts up to and including it; otherwise it counts to the end
                // of this chunk.
                var scanned = found is { } hit
                    ? hit - startOffset + 1
                    : offset - startOffset + Math.Max(leftCount, rightCount);
                // Progress goes out on a hit, on each full MiB scanned, and at the last chunk,
                // which keeps dispatcher calls few on large files.
                if (found is not null || scanned % (1024 * 1024) == 0 ||
                    offset + Math.Max(leftCount, rightCount) == Length)
                {
                    VerifySources();
                    _dispatcher.Invoke(() => ScannedBytes = scanned);
                    // Yields after each report so the loop does not run unbroken between progress
                    // updates.
                    await Task.Yield();
                }
                if (found is not null)
                    break;
                // Advancing by the larger count keeps both streams at the same absolute offset, as
                // the shorter one reaches its end.
                offset += Math.Max(leftCount, rightCount);
            }
        }
        token.ThrowIfCancellationRequested();
        VerifySources();
        // Loads the page that holds the difference, rounded down to a page boundary, without
        // resetting the search fields.
        if (found is { } difference)
            await ReadPairCoreAsync(
                difference / PageSize * PageSize,
                PageSize,
                token,
                resetSearch: false).ConfigureAwait(false);
        _dispatcher.Invoke(() =>
        {
            FoundDifferenceOffset = found;
            // The next search starts one byte past the hit; with no hit, found + 1 is null and
            // Length is used instead.
            SearchOffset = $"0x{(found + 1 ?? Length):X}";
            StatusText = found is null
                ? Resource.BinaryDiff_NoFurtherDifferences
                : string.Format(Resource.BinaryDiff_FoundAt, found);
        });
        return found;
    }

    /// <summary>
    /// Read-only, while letting other processes write or delete the file; sequential and
    /// asynchronous for the scans.
    /// </summary>
    private static FileStream OpenSource(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            SearchBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Any IOException from either side's check is reported as a stale view and rethrown, so the
    /// current operation stops too.
    /// </summary>
    private void VerifySources()
    {
        try
        {
            _left.VerifySourceUnchanged();
            _right.VerifySourceUnchanged();
        }
        catch (IOException exception)
        {
            _dispatcher.Invoke(() =>
            {
                IsStale = true;
                ErrorText = exception.Message;
                StatusText = Resource.BinaryDiff_FileChanged;
            });
            throw;
        }
    }

    /// <summary>
    /// Runs one operation at a time: marks it busy, lets CancelSearch reach it, and always releases
    /// the gate and signals completion.
    /// </summary>
    private async Task<T> WithIoAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Checked before waiting on the gate and again after, because disposal can start while a
        // call waits.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token, cancellationToken);
        await _ioGate.WaitAsync(linked.Token).ConfigureAwait(false);
        // Signals after the gate is released, so a waiting CancelSearch resumes only when the
        // operation is fully done.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            linked.Token.ThrowIfCancellationRequested();
            _dispatcher.Invoke(() =>
            {
                _activeOperation = linked;
                _operationCompletion = completion;
                IsBusy = true;
                ErrorText = string.Empty;
            });
            return await action(linked.Token).ConfigureAwait(false);
        }
        catch (IOException)
        {
            VerifySources();
            throw;
        }
        finally
        {
            try
            {
                // Clears busy state before releasing the gate so the next operation starts from an
                // idle state.
                _dispatcher.Invoke(() =>
                {
                    _activeOperation = null;
                    _operationCompletion = null;
                    IsBusy = false;
                });
            }
            finally
            {
                _ioGate.Release();
                completion.TrySetResult();
            }
        }
    }

    /// <summary>Shares the I/O gate without changing the busy state or the
    /// active operation.</summary>
    private async Task<T> WithQuietIoAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        // Same gate, lifetime link and I/O handling as WithIoAsync, but IsBusy, the error text and
        // CancelSearch are left alone.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            _lifetime.Token, cancellationToken);
        await _ioGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            linked.Token.ThrowIfCancellationRequested();
            return await action(linked.Token).ConfigureAwait(false);
        }
        catch (IOException)
        {
            VerifySources();
            throw;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    /// <summary>
    /// Clamped so going back from a first page that is shorter than PageSize lands on 0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private Task PreviousPageAsync() => ObserveAsync(
        () => ReadPageAsync(Math.Max(0, PageOffset - PageSize)));

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextPageAsync() => ObserveAsync(
        () => ReadPageAsync(PageOffset + PageSize));

    /// <summary>
    /// A parse failure throws inside the ObserveAsync callback, so it ends up in ErrorText.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperate))]
    private Task JumpAsync() => ObserveAsync(
        () => ReadPageAsync(ParseOffset(JumpOffset)));

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private Task FindNextDifference()
        => ObserveAsync(async () =>
        {
            await FindNextDifferenceAsync(ParseOffset(SearchOffset));
        });

    /// <summary>
    /// Cancels the running operation and waits for it to unwind, including release of the gate.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private async Task CancelSearchAsync()
    {
        var completion = _operationCompletion?.Task;
        _activeOperation?.Cancel();
        if (completion is not null)
            await completion;
    }

    /// <summary>
    /// Runs a command body so nothing escapes: cancellation sets status text unless the object is
    /// disposed, and other failures set ErrorText.
    /// </summary>
    private async Task ObserveAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            if (Volatile.Read(ref _disposed) == 0)
                _dispatcher.Invoke(() => StatusText = Resource.BinaryDiff_SearchCanceled);
        }
        catch (Exception exception)
        {
            _dispatcher.Invoke(() => ErrorText = exception.Message);
        }
    }

    /// <summary>
    /// Reads "0x"-prefixed text as hex and other text as decimal: "0x1F" gives 31, "42" gives 42;
    /// negative or unparsable text throws.
    /// </summary>
    private static long ParseOffset(string text)
    {
        var value = text.Trim();
        var hexadecimal = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        if (!long.TryParse(
                hexadecimal ? value[2..] : value,
                hexadecimal
                    ? NumberStyles.HexNumber
                    : NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var offset) || offset < 0)
            throw new ArgumentException(Resource.BinaryDiff_InvalidOffset);
        return offset;
    }

    /// <summary>
    /// Raises every flag and command state that busy, stale and disposal affect, the comparison
    /// ones included.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(CanCancel));
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        JumpCommand.NotifyCanExecuteChanged();
        FindNextDifferenceCommand.NotifyCanExecuteChanged();
        CancelSearchCommand.NotifyCanExecuteChanged();
        NotifyComparisonCommands();
    }

    /// <summary>Returns one completion task to synchronous and tab-close callers,
    /// including concurrent callers, without starting multiple disposal paths.</summary>
    public ValueTask DisposeAsync()
    {
        Task task;
        TaskCompletionSource? completion = null;
        // Only the first caller creates the completion source; later and concurrent callers get
        // the same task.
        lock (_disposeGate)
        {
            if (_disposeTask is null)
            {
                completion = new(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeTask = completion.Task;
            }
            task = _disposeTask;
        }
        if (completion is not null)
            _ = CompleteDisposalAsync(completion);
        return new ValueTask(task);
    }

    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await DisposeCoreAsync().ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Set first so new calls are refused, then the lifetime token is cancelled to stop the
        // running operation.
        Interlocked.Exchange(ref _disposed, 1);
        _lifetime.Cancel();
        // Waits without a token so cleanup starts only after any running operation has left the
        // gate.
        await _ioGate.WaitAsync()
            .ConfigureAwait(false);
        // Each release is attempted even when an earlier one throws; the failures are collected
        // and rethrown together at the end.
        var errors = new List<Exception>();
        try
        {
            try
            {
                if (_differenceIndex is not null)
                    await _differenceIndex.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception exception) { errors.Add(exception); }
            _differenceIndex = null;
            try { await _left.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
            try { await _right.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
            _dispatcher.Invoke(() =>
            {
                _rows = [];
                _pageLength = 0;
                PageDifferenceCount = 0;
                ClearComparisonPresentation();
                OnPropertyChanged(nameof(Rows));
                OnPropertyChanged(nameof(PageLength));
                NotifyCommands();
            });
        }
        finally
        {
            // The gate is released, but later calls still fail their disposed check.
            _ioGate.Release();
        }
        if (errors.Count != 0)
            throw new AggregateException(Resource.Conn_BinaryCleanupFailed, errors);
    }
}
