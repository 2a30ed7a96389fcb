/*
 * Keeps an editable copy of the macro settings for a dialog. It loads a draft from the shared view
 * model, tracks edits with revision counters, writes the list back on save and tears everything
 * down on cancel. InitializeAsync, SaveAsync and DisposeAsync each start a background core method
 * under one lock and return its task, so callers that overlap with pending work share it.
 * Collection and item change events feed Changed, which flags unsaved work, and state-property
 * callbacks re-evaluate command availability. Disposal waits for initialization, save and the
 * shared load before it unhooks events and clears the list.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Common.Collections;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class MacroEditorState : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Source of the initial draft and target of every save.
    /// </summary>
    private readonly MacroDlgVM _shared;
    /// <summary>
    /// Cancelled once by DisposeAsync; linked into initialization and passed to the shared save.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards creation of the initialization, save and dispose tasks so concurrent callers see a
    /// single task.
    /// </summary>
    private readonly object _operations = new();
    /// <summary>
    /// Items whose PropertyChanged is hooked, kept in step with MacroList by ItemsChanged so
    /// disposal can unhook each one.
    /// </summary>
    private readonly HashSet<MacroItem> _subscribedItems = [];
    private Task? _initialization;
    private Task? _sharedLoad;
    private Task<bool>? _save;
    private Task? _dispose;
    private bool _suppressChanges;
    /// <summary>
    /// Counts every change, including selection moves, and is compared against a snapshot after a
    /// save.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Counts only real edits; HasUnsavedEdits compares it with _savedEditRevision, e.g. 5 edits
    /// with 3 saved gives true.
    /// </summary>
    private int _editRevision;
    private int _savedEditRevision;
    /// <summary>
    /// Kept as an int so Volatile and Interlocked can read and set it: 0 while alive, 1 once
    /// disposal starts.
    /// </summary>
    private int _disposed;

    public MacroEditorState(MacroDlgVM shared)
    {
        _shared = shared ?? throw new ArgumentNullException(nameof(shared));
        AddCommand = new RelayCommand(AddMacro, () => CanEdit);
        RemoveCommand = new RelayCommand(RemoveSelected, () => CanEdit && HasSelection);
        RemoveItemCommand = new RelayCommand<MacroItem?>(RemoveItem, item => CanEdit && item is not null && MacroList.Contains(item));
        SaveCommand = new AsyncRelayCommand(async () => await SaveAsync(), () => CanEdit);
        // Closes only when the save reported success, so a failed save leaves the dialog open with
        // its error.
        SaveAndCloseCommand = new AsyncRelayCommand(async () => { if (await SaveAsync()) await CancelAsync(); }, () => CanEdit);
        // Cancel stays available while loading or saving, unlike the editing commands.
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => Volatile.Read(in _disposed) == 0);
        MacroList.CollectionChanged += ItemsChanged;
    }

    public DeferrableObservableCollection<MacroItem> MacroList { get; } = [];
    public Exception? LastError { get; private set; }
    internal string ColorInputError { get; set; } = string.Empty;

    [ObservableProperty]
    private MacroItem? selectedMacro;

    [ObservableProperty]
    private bool isLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMessages))]
    private bool isSaving;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMessages))]
    private bool hasUnsavedChanges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMessages))]
    private string errorMessage = string.Empty;

    [ObservableProperty] private string statusMessage = Strings.Macro_StatusLoading;

    public bool CanEdit => IsLoaded && !IsSaving && Volatile.Read(in _disposed) == 0;
    public bool HasSelection => SelectedMacro is not null;
    public bool ShowMessages => IsSaving || HasUnsavedChanges || !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Ignores selection-only changes, which HasUnsavedChanges does count.
    /// </summary>
    public bool HasUnsavedEdits => _editRevision != _savedEditRevision;
    public RelayCommand AddCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand<MacroItem?> RemoveItemCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand SaveAndCloseCommand { get; }
    public AsyncRelayCommand CancelCommand { get; }

    public event EventHandler? CloseRequested;

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        lock (_operations)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            if (_initialization is null)
            {
                // Continuations run asynchronously so awaiting code does not run inline inside
                // TrySetResult.
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _initialization = completion.Task;
                // Not awaited; the outcome reaches callers only through the completion source.
                _ = InitializeCoreAsync(cancellationToken, completion);
            }

            return _initialization;
        }
    }

    private async Task InitializeCoreAsync(CancellationToken cancellationToken, TaskCompletionSource completion)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        try
        {
            // Stored so DisposeCoreAsync can wait for the shared load too.
            _sharedLoad = _shared.EnsureLoadedAsync();
            // WaitAsync only stops this wait on cancellation; the shared load itself keeps
            // running.
            await _sharedLoad.WaitAsync(linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            // Suppresses change tracking so filling the list and choosing the selection do not
            // count as user edits.
            _suppressChanges = true;
            var draft = _shared.CreateDraft();
            // No item starts out in rename mode.
            foreach (var item in draft.MacroList)
                item.IsEditing = false;
            MacroList.AddRange(draft.MacroList);
            SelectedMacro = draft.SelectedMacro ?? MacroList.FirstOrDefault();
            _suppressChanges = false;
            IsLoaded = true;
            StatusMessage = Strings.Macro_StatusAppliesAfterSave;
            completion.TrySetResult();
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            completion.TrySetCanceled(linked.Token);
        }
        catch (Exception exception)
        {
            SetError(exception);
            StatusMessage = Strings.Macro_StatusLoadFailed;
            completion.TrySetException(exception);
        }
        finally
        {
            // Also restores tracking when loading threw part-way through.
            _suppressChanges = false;
        }
    }

    public void AddMacro()
    {
        if (!CanEdit) return;
        var number = 1;
        // Finds the lowest unused default name: if names for 1 and 2 already exist, the loop stops
        // at 3.
        while (MacroList.Any(item => item.Name == string.Format(CultureInfo.CurrentCulture, Strings.Ui_MacroDefaultName, number)))
            number++;
        var item = new MacroItem { Name = string.Format(CultureInfo.CurrentCulture, Strings.Ui_MacroDefaultName, number) };
        MacroList.Add(item);
        SelectedMacro = item;
    }

    public void BeginNameEdit(MacroItem? item)
    {
        if (!CanEdit || item is null || !MacroList.Contains(item)) return;
        // Only one item may be in rename mode at a time.
        foreach (var macro in MacroList) macro.IsEditing = false;
        SelectedMacro = item;
        // Setting SelectedMacro raises notifications whose handlers may change state, so the
        // conditions are checked again before editing starts.
        if (CanEdit && MacroList.Contains(item) && ReferenceEquals(SelectedMacro, item))
            item.IsEditing = true;
    }

    public void EndNameEdit(MacroItem? item)
    {
        if (item is not null) item.IsEditing = false;
    }

    public void RemoveSelected() => RemoveItem(SelectedMacro);

    public void RemoveItem(MacroItem? item)
    {
        if (!CanEdit || item is null) return;
        var index = MacroList.IndexOf(item);
        if (index < 0) return;
        // The selection is captured before removal because RemoveAt raises collection events.
        var selection = SelectedMacro;
        MacroList.RemoveAt(index);
        // Collection-change handlers have run, so editability is rechecked before touching the
        // selection.
        if (!CanEdit) return;
        // Removing the selected item at index 2 of 3 leaves 2 items, and the index clamps to 1,
        // selecting the new last item; otherwise a still-present selection is kept.
        SelectedMacro = ReferenceEquals(selection, item)
            ? MacroList.Count == 0 ? null : MacroList[Math.Clamp(index, 0, MacroList.Count - 1)]
            : selection is not null && MacroList.Contains(selection)
                ? selection
                : null;
    }

    public Task<bool> SaveAsync()
    {
        lock (_operations)
        {
            // Returns false without saving after disposal or before loading finishes.
            if (Volatile.Read(in _disposed) != 0 || !IsLoaded) return Task.FromResult(false);
            // A running save is shared; once it has completed, a new call starts a fresh save.
            if (_save is { IsCompleted: false }) return _save;
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _save = completion.Task;
            _ = SaveCoreAsync(completion);
            return _save;
        }
    }

    private async Task SaveCoreAsync(TaskCompletionSource<bool> completion)
    {
        // Snapshots taken before the await: edits made during the save change _revision, so
        // HasUnsavedChanges stays true afterwards.
        var revision = _revision;
        var edits = _editRevision;
        var saved = false;
        try
        {
            // A pending color input error fails the save through the catch below, with a false
            // result.
            if (!string.IsNullOrEmpty(ColorInputError))
                throw new ArgumentException(ColorInputError);
            IsSaving = true;
            ErrorMessage = string.Empty;
            LastError = null;
            StatusMessage = Strings.Macro_StatusSaving;
            foreach (var item in MacroList) item.IsEditing = false;
            // The draft is built from the current list and selection at the moment of saving.
            var draft = new MacroSettingsDraft { SelectedMacro = SelectedMacro };
            draft.MacroList.AddRange(MacroList);
            await _shared.SaveDraftAsync(draft, _lifetime.Token);
            // Records the snapshot rather than the current count, so edits made mid-save still
            // show as unsaved.
            _savedEditRevision = edits;
            HasUnsavedChanges = _revision != revision;
            StatusMessage = HasUnsavedChanges
                ? Strings.Macro_StatusEditedSinceSave
                : Strings.Macro_StatusSaved;
            saved = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            SetError(exception);
        }
        finally
        {
            IsSaving = false;
            // Always completes the caller's task, with true only after SaveDraftAsync returned.
            completion.TrySetResult(saved);
        }
    }

    public async Task CancelAsync()
    {
        // Already disposed: CloseRequested is not raised a second time.
        if (Volatile.Read(in _disposed) != 0) return;
        await DisposeAsync();
        // Raised only after disposal has finished.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public ValueTask DisposeAsync()
    {
        lock (_operations)
        {
            if (_dispose is null)
            {
                // The flag is set before cancelling so CanEdit and the guards see disposal at
                // once.
                Interlocked.Exchange(ref _disposed, 1);
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _dispose = completion.Task;
                // Stops pending initialization waits and the shared save that use this token.
                _lifetime.Cancel();
                _ = DisposeCoreAsync(completion);
            }

            return new ValueTask(_dispose);
        }
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            // Each pending task is awaited in turn; its failures are recorded by ObserveAsync
            // instead of stopping disposal.
            await ObserveAsync(_initialization);
            await ObserveAsync(_save);
            await ObserveAsync(_sharedLoad);
            MacroList.CollectionChanged -= ItemsChanged;
            foreach (var item in _subscribedItems)
                item.PropertyChanged -= ItemChanged;
            _subscribedItems.Clear();
            MacroList.Clear();
            SelectedMacro = null;
            IsLoaded = false;
            // The token source is disposed only after every task that used its token has been
            // observed.
            _lifetime.Dispose();
            // Re-evaluates commands now that IsLoaded is false and the flag is set, which disables
            // every command.
            RefreshCommands();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }

    private async Task ObserveAsync(Task? task)
    {
        if (task is null) return;
        // Cancellation is ignored; any other failure is surfaced through SetError.
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception exception) { SetError(exception); }
    }

    private void ItemsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Diffs the whole list instead of reading the event args, so resets and bulk adds are
        // handled the same way.
        var current = MacroList.ToHashSet();
        foreach (var item in _subscribedItems.Where(item => !current.Contains(item)).ToArray())
        {
            item.PropertyChanged -= ItemChanged;
            _subscribedItems.Remove(item);
        }

        foreach (var item in current.Where(item => !_subscribedItems.Contains(item)))
        {
            item.PropertyChanged += ItemChanged;
            _subscribedItems.Add(item);
        }

        Changed();
        RemoveItemCommand.NotifyCanExecuteChanged();
    }

    private void ItemChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Rename mode is view state and does not mark the settings as changed.
        if (args.PropertyName != nameof(MacroItem.IsEditing)) Changed();
    }

    private void Changed(bool edit = true)
    {
        // Ignored while the draft is loading, before loading completes and after disposal.
        if (_suppressChanges || !IsLoaded || Volatile.Read(in _disposed) != 0) return;
        // A selection-only change passes edit as false and advances only _revision.
        _revision++;
        if (edit) _editRevision++;
        HasUnsavedChanges = true;
        StatusMessage = Strings.Macro_StatusUnsaved;
    }

    private void SetError(Exception exception, string? status = null)
    {
        LastError = exception;
        ErrorMessage = exception.Message;
        // Without an explicit status, the message reports a save failure.
        StatusMessage = status ?? Strings.Macro_StatusSaveFailed;
    }

    internal void ReportCloseQuestionFailure(Exception exception)
    {
        SetError(exception, Strings.Macro_StatusCloseQuestionFailed);
    }

    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanEdit));
        AddCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        RemoveItemCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        SaveAndCloseCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedMacroChanged(MacroItem? value)
    {
        // Moving the selection ends rename mode on every other item.
        foreach (var item in MacroList)
            if (!ReferenceEquals(item, value)) item.IsEditing = false;
        OnPropertyChanged(nameof(HasSelection));
        // SelectedMacro is navigation, not an editable change.
        Changed(edit: false);
        RefreshCommands();
    }
    /// <summary>
    /// Loading and saving both change CanEdit, so commands are re-evaluated.
    /// </summary>
    partial void OnIsLoadedChanged(bool value) => RefreshCommands();
    partial void OnIsSavingChanged(bool value) => RefreshCommands();
}
