using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32.SafeHandles;
using PELRELOR.Common.IO;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>
/// A binary file shown one page at a time in the hex editor. The file is never loaded whole:
/// the document is a list of pieces that point either into the file or into a buffer of edited
/// bytes, so edits, undo and redo only rearrange pieces. An Intel HEX file is decoded to a
/// temporary binary first and stays read-only; Save As writes the decoded or edited bytes.
/// </summary>
public sealed partial class PagedBinaryFileVM : DocumentVM, IAsyncDisposable
{
    private const int ChunkSize = 1024 * 1024;
    private const int SearchResultPageSize = 256;

    /// <summary>One run of bytes: from the file, or from <see cref="_added"/> when Added.</summary>
    private readonly record struct Piece(bool Added, long Start, long Length);

    /// <summary>An immutable state of the document; Starts[i] is the document offset of Pieces[i].</summary>
    private sealed class Content
    {
        public Content(List<Piece> pieces)
        {
            Pieces = [.. pieces];
            Starts = new long[Pieces.Length];
            for (var i = 0; i < Pieces.Length; i++)
            {
                // A running sum: pieces of 10, 5 and 3 bytes give Starts 0, 10 and 15 and a Length
                // of 18.
                Starts[i] = Length;
                Length += Pieces[i].Length;
            }
        }

        public Piece[] Pieces { get; }
        public long[] Starts { get; }
        public long Length { get; }
    }

    private readonly IUiDispatcher _dispatcher;
    private readonly SafeFileHandle _data;
    private readonly OwnedIntelHexFiles _temporaryFiles = new();
    /// <summary>
    /// Append-only. Every Content keeps pointing into it, so undo, redo and discard only swap piece
    /// lists and never copy bytes.
    /// </summary>
    private readonly List<byte> _added = new();
    private readonly Content _original;
    private readonly Stack<Content> _undo = new();
    private readonly Stack<Content> _redo = new();
    private readonly SemaphoreSlim _ioGate = new(1, 1);
    private readonly long _sourceLength;
    private readonly DateTime _sourceWriteTime;
    private readonly object _disposeGate = new();
    private Task? _disposeTask;
    private int _disposed;
    private Content _content;
    private BinarySearchIndex? _search;
    private byte[] _page = [];
    private bool[] _pageEdited = [];
    private BinaryPageRow[] _rows = [];

    [ObservableProperty] private BinaryPageRow? selectedRow;
    [ObservableProperty] private int bytesPerLine = 16;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorText = string.Empty;
    [ObservableProperty] private string jumpOffset = "0";
    [ObservableProperty] private string editOffsetText = "0";
    [ObservableProperty] private string editByteText = "00";
    [ObservableProperty] private bool insertMode;
    [ObservableProperty] private string lastSavedPath = string.Empty;
    [ObservableProperty] private long revision;
    [ObservableProperty] private long searchScannedBytes;
    [ObservableProperty] private long replacedMatchCount;

    private PagedBinaryFileVM(string sourcePath, IUiDispatcher dispatcher, int pageSize)
        : base(Path.GetFileName(sourcePath), sourcePath, Guid.NewGuid().ToString("N"))
    {
        _dispatcher = dispatcher;
        SourcePath = sourcePath;
        PageSize = pageSize;
        var source = new FileInfo(sourcePath);
        _sourceLength = source.Length;
        _sourceWriteTime = source.LastWriteTimeUtc;
        IsIntelHex = Path.GetExtension(sourcePath).Equals(".hex", StringComparison.OrdinalIgnoreCase);
        DataPath = IsIntelHex ? _temporaryFiles.Convert(sourcePath, Path.GetTempPath()) : sourcePath;
        // Decoded Intel HEX is shown as it is; Save As gives a binary copy that can be edited.
        IsReadOnly = IsIntelHex;
        try
        {
            // ReadWrite and Delete sharing let other programs keep using the file. Read notices
            // when the file has become shorter, and VerifySourceUnchanged notices when it has
            // changed.
            _data = File.OpenHandle(DataPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch
        {
            // The constructor rethrows, so nothing else would dispose the decoded copy.
            _temporaryFiles.Dispose();
            throw;
        }
        var length = RandomAccess.GetLength(_data);
        // An empty file has no pieces, so Starts is empty too.
        _original = new Content(length == 0 ? [] : [new Piece(false, 0, length)]);
        _content = _original;
    }

    public string SourcePath { get; }

    /// <summary>The file the bytes are read from: the source, or the decoded copy of an Intel HEX file.</summary>
    public string DataPath { get; }

    public bool IsIntelHex { get; }
    public long Length => _content.Length;
    public long PageOffset { get; private set; }
    public int PageSize { get; private set; }
    public ReadOnlyMemory<byte> PageBytes => _page;

    /// <summary>For each byte of the page, whether it differs from the opened file.</summary>
    public IReadOnlyList<bool> PageEditedFlags => _pageEdited;

    public IReadOnlyList<BinaryPageRow> Rows => _rows;

    /// <summary>Bytes of the document that come from edits rather than from the opened file.</summary>
    public long DraftByteCount => _content.Pieces.Where(piece => piece.Added).Sum(piece => piece.Length);

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool CanNavigate => !IsBusy && Volatile.Read(ref _disposed) == 0;
    public bool CanEdit => CanNavigate && !IsReadOnly;

    public bool HasSearchResults => _search is not null;
    public long SearchMatchCount => _search?.MatchCount ?? 0;
    public int SearchPatternLength => _search?.PatternLength ?? 0;
    public IReadOnlyList<BinarySearchMarkerBucket> SearchMarkerBuckets => _search?.MarkerBuckets ?? [];

    /// <summary>Index of the first match in <see cref="SearchMatches"/>.</summary>
    public long SearchResultPageOffset { get; private set; }

    public IReadOnlyList<BinarySearchMatch> SearchMatches { get; private set; } = [];

    /// <summary>The parts of matches that fall on the current page.</summary>
    public IReadOnlyList<BinarySearchMatch> PageSearchMatches { get; private set; } = [];

    /// <summary>
    /// Opens the file and reads the page at offset 0. Pages hold 256 to 4096 bytes.
    /// </summary>
    public static async Task<PagedBinaryFileVM> OpenAsync(
        string path,
        IUiDispatcher dispatcher,
        int pageSize = 1024,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ValidatePageSize(pageSize);
        var fullPath = Path.GetFullPath(path);
        // The constructor may decode an Intel HEX file and reads file metadata, so it runs off the
        // caller's thread.
        var file = await Task.Run(() => new PagedBinaryFileVM(fullPath, dispatcher, pageSize), cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await file.ReadPageAsync(0, cancellationToken).ConfigureAwait(false);
            return file;
        }
        catch
        {
            // Disposed when the first page fails, so the handle and any decoded copy are released.
            await file.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Shows the page that starts at <paramref name="offset"/>.</summary>
    public Task ReadPageAsync(long offset, CancellationToken cancellationToken = default)
        => WithIoAsync(async token =>
        {
            await ShowPageAsync(offset, PageSize, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public Task ChangePageSizeAsync(int pageSize, CancellationToken cancellationToken = default)
    {
        ValidatePageSize(pageSize);
        return WithIoAsync(async token =>
        {
            // The page keeps its start, which need not be a multiple of the new size.
            await ShowPageAsync(PageOffset, pageSize, token).ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>Copies <paramref name="count"/> bytes from <paramref name="offset"/>.</summary>
    public byte[] ReadRange(long offset, long count)
    {
        CheckRange(offset, count);
        // The checked cast throws for ranges longer than int.MaxValue bytes instead of wrapping.
        return Read(_content, offset, checked((int)count));
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> at <paramref name="offset"/>: inserted, or over the bytes
    /// there, growing the document when they run past its end.
    /// </summary>
    public void EditBytes(long offset, byte[] bytes, bool insert)
    {
        CheckRange(offset, 0);
        // Overwriting replaces only bytes that exist. For example, 4 bytes at offset 8 of a
        // 10-byte document remove 2 bytes and leave a 12-byte document.
        Replace(offset, insert ? 0 : Math.Min(bytes.Length, Length - offset), bytes);
    }

    public void FillRange(long offset, long length, byte value)
    {
        CheckRange(offset, length);
        var bytes = new byte[checked((int)length)];
        Array.Fill(bytes, value);
        Replace(offset, length, bytes);
    }

    public void ReverseRange(long offset, long length)
    {
        var bytes = ReadRange(offset, length);
        Array.Reverse(bytes);
        Replace(offset, length, bytes);
    }

    public void InvertRange(long offset, long length)
    {
        var bytes = ReadRange(offset, length);
        for (var i = 0; i < bytes.Length; i++) bytes[i] = (byte)~bytes[i];
        Replace(offset, length, bytes);
    }

    public void DeleteRange(long offset, long count)
    {
        CheckRange(offset, count);
        Replace(offset, count, []);
    }

    /// <summary>Fills the bytes of the selected row; without a selected row nothing changes.</summary>
    public void FillSelection(byte value)
    {
        if (SelectedRow is not { } row) return;
        FillRange(row.Offset, Math.Min(BytesPerLine, Length - row.Offset), value);
    }

    public void Undo() => Restore(_undo, _redo);

    public void Redo() => Restore(_redo, _undo);

    /// <summary>
    /// First offset at or after <paramref name="start"/> where <paramref name="needle"/> occurs,
    /// or -1.
    /// </summary>
    public Task<long> FindAsync(byte[] needle, long start, CancellationToken cancellationToken = default)
    {
        if (needle.Length == 0) throw new ArgumentException(null, nameof(needle));
        // The state is captured at call time, and the search runs on it even if it starts later.
        // This holds because a Content never changes and _added only grows. The same applies to
        // FindAllAsync, ReplaceAllAsync and SaveAsAsync.
        var content = _content;
        return WithIoAsync(token => Task.Run(() =>
        {
            // Chunks overlap by needle.Length - 1 bytes, so a match across two chunks is found.
            for (var position = Math.Max(0, start); position <= content.Length - needle.Length; position += ChunkSize)
            {
                token.ThrowIfCancellationRequested();
                // Example: with a 4-byte needle, each chunk reads 1,048,579 bytes while position
                // moves on by 1,048,576, so the last 3 bytes are read again at the start of the
                // next chunk.
                var count = (int)Math.Min(ChunkSize + needle.Length - 1L, content.Length - position);
                var index = Read(content, position, count).AsSpan().IndexOf(needle);
                if (index >= 0) return position + index;
            }
            return -1L;
        }, token), cancellationToken);
    }

    /// <summary>
    /// Finds every occurrence in the range; the results stay until the next search or edit.
    /// </summary>
    public Task FindAllAsync(byte[] pattern, long offset, long length, CancellationToken cancellationToken = default)
    {
        var content = _content;
        return WithIoAsync(async token =>
        {
            _dispatcher.Invoke(() => SearchScannedBytes = 0);
            var index = await BinarySearchScanner.FindAsync(
                (position, count) => Read(content, position, count), content.Length, pattern, offset, length,
                overlapping: true, progress: scanned => _dispatcher.Post(() => SearchScannedBytes = scanned),
                cancellationToken: token).ConfigureAwait(false);
            try
            {
                var first = await index.ReadPageAsync(0, SearchResultPageSize, token).ConfigureAwait(false);
                var onPage = await index.ReadIntersectingAsync(PageOffset, _page.Length, token).ConfigureAwait(false);
                var previous = _search;
                _dispatcher.Invoke(() =>
                {
                    _search = index;
                    SearchResultPageOffset = 0;
                    SearchMatches = first;
                    PageSearchMatches = onPage;
                    NotifySearch();
                });
                // The old index is disposed only after the new one is published, so _search never
                // refers to a disposed index.
                if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Disposed here because it was never published.
                await index.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            return true;
        }, cancellationToken);
    }

    public Task<long> FindNearestSearchMatchAsync(long target, CancellationToken cancellationToken = default)
        => _search is { } search ? search.FindNearestAsync(Math.Clamp(target, 0, search.SourceLength), cancellationToken) : Task.FromResult(-1L);

    public Task NextSearchResultPageAsync(CancellationToken cancellationToken = default)
        => ShowSearchResultPageAsync(SearchResultPageOffset + SearchResultPageSize, cancellationToken);

    public Task PreviousSearchResultPageAsync(CancellationToken cancellationToken = default)
        => ShowSearchResultPageAsync(Math.Max(0, SearchResultPageOffset - SearchResultPageSize), cancellationToken);

    /// <summary>
    /// Replaces every non-overlapping occurrence in the range as one edit, which one Undo takes
    /// back; the replacement may have another length. Returns the number replaced.
    /// </summary>
    public Task<long> ReplaceAllAsync(byte[] needle, byte[] replacement, long start, long length,
        CancellationToken cancellationToken = default)
    {
        if (IsReadOnly) throw new InvalidOperationException();
        var content = _content;
        return WithIoAsync(async token =>
        {
            _dispatcher.Invoke(() => ReplacedMatchCount = 0);
            await using var matches = await BinarySearchScanner.FindAsync(
                (position, count) => Read(content, position, count), content.Length, needle, start, length,
                overlapping: false, cancellationToken: token).ConfigureAwait(false);
            if (matches.MatchCount == 0) return 0L;
            var pieces = new List<Piece>();
            // Every match points at the same copy of the replacement bytes.
            var inserted = new Piece(true, _added.Count, replacement.Length);
            _added.AddRange(replacement);
            long cursor = 0, done = 0;
            while (done < matches.MatchCount)
            {
                foreach (var match in await matches.ReadPageAsync(done, 4096, token).ConfigureAwait(false))
                {
                    AppendSlice(pieces, content, cursor, match.Offset - cursor);
                    if (inserted.Length > 0) AppendPiece(pieces, inserted);
                    // The next slice starts after the matched bytes, so they are left out of the
                    // result.
                    cursor = match.Offset + needle.Length;
                    done++;
                }
                var progress = done;
                _dispatcher.Post(() => ReplacedMatchCount = progress);
            }
            AppendSlice(pieces, content, cursor, content.Length - cursor);
            // Checked after the list is built and before anything is committed, so a cancelled
            // replace leaves the document as it was.
            token.ThrowIfCancellationRequested();
            _dispatcher.Invoke(() =>
            {
                ReplacedMatchCount = done;
                Commit(new Content(pieces));
            });
            return done;
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the whole document to <paramref name="path"/> through a temporary file beside it,
    /// so a failed save leaves an existing file as it was.
    /// </summary>
    public Task SaveAsAsync(string path, CancellationToken cancellationToken = default)
    {
        var target = Path.GetFullPath(path);
        var content = _content;
        return WithIoAsync(async token =>
        {
            // The temporary file sits beside the target, so the move stays in the same directory.
            // CreateNew fails rather than overwrite a file that already has this name.
            var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                 ChunkSize, FileOptions.Asynchronous))
                {
                    for (long position = 0; position < content.Length; position += ChunkSize)
                    {
                        var count = (int)Math.Min(ChunkSize, content.Length - position);
                        await output.WriteAsync(Read(content, position, count), token).ConfigureAwait(false);
                    }
                }
                File.Move(temporary, target, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone, and File.Delete does not
                // throw for a missing file. After a failure, this removes the partial copy.
                File.Delete(temporary);
            }
            _dispatcher.Invoke(() => LastSavedPath = target);
            return true;
        }, cancellationToken);
    }

    /// <summary>Throws when the opened file has been changed on disk since it was opened.</summary>
    public void VerifySourceUnchanged()
    {
        var source = new FileInfo(SourcePath);
        if (!source.Exists || source.Length != _sourceLength || source.LastWriteTimeUtc != _sourceWriteTime)
            throw new IOException(Resource.BinaryDiff_FileChanged);
    }

    protected override void Close() => _ = DisposeAsync();

    public ValueTask DisposeAsync()
    {
        Task task;
        var start = false;
        lock (_disposeGate)
        {
            // Only the first call starts disposal; later calls, including Close, get the same
            // task. _disposed is set first so new operations fail at once instead of queueing.
            if (_disposeTask is null)
            {
                Interlocked.Exchange(ref _disposed, 1);
                _disposeTask = DisposeCoreAsync();
                start = true;
            }
            task = _disposeTask;
        }
        // Posted so the commands re-read CanNavigate, which is now false.
        if (start) _dispatcher.Post(NotifyCommands);
        return new ValueTask(task);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task PreviousPageAsync() => ObserveAsync(() => ReadPageAsync(Math.Max(0, PageOffset - PageSize)));

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task NextPageAsync()
        => ObserveAsync(() => PageOffset + PageSize < Length ? ReadPageAsync(PageOffset + PageSize) : Task.CompletedTask);

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task JumpAsync() => ObserveAsync(() =>
    {
        var offset = ParseOffset(JumpOffset);
        // Rounds down to a page boundary, and an offset past the end goes to the last byte. For
        // example, PageSize 1024 and offset 5000 on a 4,500-byte file give 4499 / 1024 * 1024 =
        // 4096.
        return ReadPageAsync(Length == 0 ? 0 : Math.Min(offset, Length - 1) / PageSize * PageSize);
    });

    /// <summary>Writes the byte in <see cref="EditByteText"/> at <see cref="EditOffsetText"/>.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void ApplyPatch() => Observe(() =>
    {
        var offset = ParseOffset(EditOffsetText);
        var value = BinaryClipboard.ParseHex(EditByteText);
        if (value.Length != 1) throw new ArgumentOutOfRangeException(nameof(EditByteText));
        EditBytes(offset, value, false);
    });

    /// <summary>Goes back to the bytes of the opened file; Undo brings the edits back.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void DiscardChanges() => Observe(() =>
    {
        // Going back is a commit, so it can be undone. The test compares references, so a state
        // equal in bytes but built by edits still commits.
        if (_content != _original) Commit(_original);
    });

    partial void OnSelectedRowChanged(BinaryPageRow? value)
    {
        if (value is not null) EditOffsetText = $"0x{value.Offset:X}";
    }

    partial void OnBytesPerLineChanged(int value)
    {
        BuildRows();
        OnPropertyChanged(nameof(Rows));
    }

    partial void OnIsBusyChanged(bool value) => NotifyCommands();

    private void Replace(long offset, long remove, byte[] insert)
    {
        if (IsReadOnly) throw new InvalidOperationException();
        // Edits are refused while an operation runs, because operations work on the Content
        // captured when they were called, and a replace-all commits a list built from that
        // Content.
        if (IsBusy) throw new InvalidOperationException();
        var pieces = new List<Piece>();
        AppendSlice(pieces, _content, 0, offset);
        if (insert.Length > 0)
        {
            AppendPiece(pieces, new Piece(true, _added.Count, insert.Length));
            _added.AddRange(insert);
        }
        AppendSlice(pieces, _content, offset + remove, _content.Length - offset - remove);
        Commit(new Content(pieces));
    }

    private void Restore(Stack<Content> from, Stack<Content> to)
    {
        // Does nothing when the document is read-only, busy or has no history in that direction.
        if (IsReadOnly || IsBusy || from.Count == 0) return;
        to.Push(_content);
        Apply(from.Pop());
    }

    private void Commit(Content content)
    {
        _undo.Push(_content);
        // A new edit ends the redo history.
        _redo.Clear();
        Apply(content);
    }

    /// <summary>
    /// Makes <paramref name="content"/> current. Earlier search results no longer fit the bytes,
    /// so they are dropped; the page is read again, moved back when the document got shorter.
    /// </summary>
    private void Apply(Content content)
    {
        _content = content;
        var search = _search;
        _search = null;
        SearchResultPageOffset = 0;
        SearchMatches = [];
        PageSearchMatches = [];
        // Not awaited, because Apply is synchronous.
        if (search is not null) _ = search.DisposeAsync().AsTask();
        // The page keeps its start while that start is inside the document; otherwise it moves to
        // the start of the last page. With PageSize 1024, PageOffset 2048 and a new Length of
        // 1500, this gives 1499 / 1024 * 1024 = 1024.
        var offset = Length == 0 ? 0 : Math.Min(PageOffset, (Length - 1) / PageSize * PageSize);
        SetPage(offset, PageSize, Read(content, offset, (int)Math.Min(PageSize, Length - offset)), []);
        Revision++;
        OnPropertyChanged(nameof(Length));
        OnPropertyChanged(nameof(DraftByteCount));
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        NotifySearch();
    }

    private async Task ShowPageAsync(long offset, int size, CancellationToken token)
    {
        var content = _content;
        // Offset 0 is allowed only for an empty document; otherwise the page must start on an
        // existing byte.
        if (offset < 0 || (content.Length == 0 ? offset != 0 : offset >= content.Length))
            throw new ArgumentOutOfRangeException(null, Resource.BinaryDiff_InvalidOffset);
        var bytes = await Task.Run(() => Read(content, offset, (int)Math.Min(size, content.Length - offset)), token)
            .ConfigureAwait(false);
        var onPage = _search is { } search
            ? await search.ReadIntersectingAsync(offset, bytes.Length, token).ConfigureAwait(false)
            : [];
        token.ThrowIfCancellationRequested();
        // Runs after the token check, so a cancelled read leaves the shown page unchanged.
        _dispatcher.Invoke(() => SetPage(offset, size, bytes, onPage));
    }

    private void SetPage(long offset, int size, byte[] bytes, IReadOnlyList<BinarySearchMatch> onPage)
    {
        PageOffset = offset;
        PageSize = size;
        _page = bytes;
        _pageEdited = new bool[bytes.Length];
        for (var i = 0; i < _content.Pieces.Length; i++)
        {
            var piece = _content.Pieces[i];
            var from = Math.Max(offset, _content.Starts[i]);
            var to = Math.Min(offset + bytes.Length, _content.Starts[i] + piece.Length);
            // A byte is flagged when it comes from an added piece; its value is not compared with
            // the file. For pieces that are not added, the loop body never runs.
            for (var position = from; piece.Added && position < to; position++) _pageEdited[position - offset] = true;
        }
        PageSearchMatches = onPage;
        JumpOffset = $"0x{offset:X}";
        BuildRows();
        OnPropertyChanged(nameof(PageOffset));
        OnPropertyChanged(nameof(PageSize));
        OnPropertyChanged(nameof(PageBytes));
        OnPropertyChanged(nameof(PageEditedFlags));
        OnPropertyChanged(nameof(PageSearchMatches));
        OnPropertyChanged(nameof(Rows));
    }

    private void BuildRows()
    {
        var rows = new List<BinaryPageRow>();
        // The last row is shorter when the page length is not a multiple of BytesPerLine: 1000
        // bytes at 16 per line give 63 rows, the last with 8 bytes.
        for (var start = 0; start < _page.Length; start += BytesPerLine)
        {
            var line = _page.AsSpan(start, Math.Min(BytesPerLine, _page.Length - start));
            var ascii = new StringBuilder(line.Length);
            // Bytes 0x20 to 0x7E are printable ASCII; all others show as '.'.
            foreach (var value in line) ascii.Append(value is >= 0x20 and < 0x7F ? (char)value : '.');
            rows.Add(new BinaryPageRow(PageOffset + start,
                string.Join(' ', line.ToArray().Select(value => value.ToString("X2", CultureInfo.InvariantCulture))),
                ascii.ToString()));
        }
        _rows = [.. rows];
    }

    private Task ShowSearchResultPageAsync(long first, CancellationToken cancellationToken)
        => WithIoAsync(async token =>
        {
            // Past the last match nothing changes, so asking for the next page on the final one
            // does nothing.
            if (_search is not { } search || first >= search.MatchCount) return true;
            var matches = await search.ReadPageAsync(first, SearchResultPageSize, token).ConfigureAwait(false);
            _dispatcher.Invoke(() =>
            {
                SearchResultPageOffset = first;
                SearchMatches = matches;
                OnPropertyChanged(nameof(SearchResultPageOffset));
                OnPropertyChanged(nameof(SearchMatches));
            });
            return true;
        }, cancellationToken);

    /// <summary>Runs one file operation at a time and shows it as busy.</summary>
    private async Task<T> WithIoAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _ioGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, since disposal may begin while this call is queued.
            // DisposeCoreAsync takes the same gate, so once it holds the gate no new operation
            // gets in.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _dispatcher.Invoke(() => IsBusy = true);
            return await action(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The gate is released even when resetting IsBusy through the dispatcher throws.
            try { _dispatcher.Invoke(() => IsBusy = false); }
            finally { _ioGate.Release(); }
        }
    }

    private async Task ObserveAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _dispatcher.Invoke(() => ErrorText = exception.Message);
        }
    }

    private void Observe(Action action)
    {
        try
        {
            action();
            // Success clears an earlier error.
            ErrorText = string.Empty;
        }
        catch (Exception exception)
        {
            ErrorText = exception.Message;
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Waits for a running operation, so no read touches the handle after it is closed.
        await _ioGate.WaitAsync().ConfigureAwait(false);
        // Errors are collected so the handle is closed and the temporary files are disposed even
        // when an earlier step fails.
        var errors = new List<Exception>();
        try
        {
            try { if (_search is not null) await _search.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { errors.Add(exception); }
            _search = null;
            _data.Dispose();
            try { _temporaryFiles.Dispose(); }
            catch (Exception exception) { errors.Add(exception); }
        }
        finally
        {
            _ioGate.Release();
        }
        if (errors.Count != 0) throw new AggregateException(Resource.Conn_BinaryCleanupFailed, errors);
    }

    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanNavigate));
        OnPropertyChanged(nameof(CanEdit));
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        JumpCommand.NotifyCanExecuteChanged();
        ApplyPatchCommand.NotifyCanExecuteChanged();
        DiscardChangesCommand.NotifyCanExecuteChanged();
    }

    private void NotifySearch()
    {
        OnPropertyChanged(nameof(HasSearchResults));
        OnPropertyChanged(nameof(SearchMatchCount));
        OnPropertyChanged(nameof(SearchPatternLength));
        OnPropertyChanged(nameof(SearchMarkerBuckets));
        OnPropertyChanged(nameof(SearchResultPageOffset));
        OnPropertyChanged(nameof(SearchMatches));
        OnPropertyChanged(nameof(PageSearchMatches));
    }

    private void CheckRange(long offset, long count)
    {
        // Testing count > Length - offset avoids the overflow that offset + count could hit.
        // Offset may equal Length, so a count of 0 there names the end of the document.
        if (offset < 0 || count < 0 || offset > Length || count > Length - offset)
            throw new ArgumentOutOfRangeException(null, Resource.BinaryDiff_InvalidOffset);
    }

    private static void ValidatePageSize(int pageSize)
    {
        if (pageSize is < 256 or > 4096)
            throw new ArgumentOutOfRangeException(nameof(pageSize), Resource.Conn_BinaryPageSizeRange);
    }

    /// <summary>Reads "0x1F" as hexadecimal and "31" as decimal.</summary>
    private static long ParseOffset(string text)
    {
        var value = text.Trim();
        var hexadecimal = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        // HexNumber accepts no sign or prefix, so "0x" is cut off first. A negative decimal is
        // rejected by the test below.
        if (!long.TryParse(hexadecimal ? value[2..] : value,
                hexadecimal ? NumberStyles.HexNumber : NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var offset) || offset < 0)
            throw new ArgumentException(Resource.BinaryDiff_InvalidOffset);
        return offset;
    }

    private byte[] Read(Content content, long offset, int count)
    {
        var result = new byte[count];
        var done = 0;
        var index = PieceAt(content, offset);
        while (done < count)
        {
            var piece = content.Pieces[index];
            var skip = offset + done - content.Starts[index];
            var take = (int)Math.Min(piece.Length - skip, count - done);
            var target = result.AsSpan(done, take);
            if (piece.Added)
            {
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_added).Slice((int)(piece.Start + skip), take).CopyTo(target);
            }
            else
            {
                for (var read = 0; read < take;)
                {
                    // RandomAccess.Read may return fewer bytes than asked, so the loop continues.
                    // A result of 0 means the file ended before this piece did, which can happen
                    // because other processes may write to it.
                    var step = RandomAccess.Read(_data, target[read..], piece.Start + skip + read);
                    if (step == 0) throw new IOException(Resource.BinaryDiff_FileChanged);
                    read += step;
                }
            }
            done += take;
            index++;
        }
        return result;
    }

    /// <summary>Appends the pieces that cover <paramref name="count"/> bytes from <paramref name="from"/>.</summary>
    private static void AppendSlice(List<Piece> target, Content content, long from, long count)
    {
        if (count <= 0) return;
        var index = PieceAt(content, from);
        while (count > 0)
        {
            var piece = content.Pieces[index];
            var skip = from - content.Starts[index];
            var take = Math.Min(piece.Length - skip, count);
            AppendPiece(target, new Piece(piece.Added, piece.Start + skip, take));
            from += take;
            count -= take;
            index++;
        }
    }

    /// <summary>Index of the piece holding <paramref name="offset"/>.</summary>
    private static int PieceAt(Content content, long offset)
    {
        // Starts is strictly increasing because no piece is ever empty. An exact hit is therefore
        // the piece that starts at that offset, and otherwise ~index - 1 is the piece that began
        // earlier. With Starts 0, 10 and 15, offset 12 gives ~2, so piece 1. An offset equal to
        // Length lands on the last piece. An empty document gives 0, which is never read because
        // the count there is 0.
        var index = Array.BinarySearch(content.Starts, offset);
        return index >= 0 ? index : Math.Max(0, ~index - 1);
    }

    /// <summary>Joins a piece to the last one when it continues it, so the list stays short.</summary>
    private static void AppendPiece(List<Piece> target, Piece piece)
    {
        // Bytes inserted one after another land at the end of _added, so each continues the last
        // added piece and the list does not grow. File pieces merge only when a slice resumes
        // exactly where the previous one stopped.
        if (target.Count > 0 && target[^1] is var last && last.Added == piece.Added && last.Start + last.Length == piece.Start)
            target[^1] = last with { Length = last.Length + piece.Length };
        else
            target.Add(piece);
    }
}
