using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using PELRELOR.Common;
using PELRELOR.Common.Collections;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.ViewModel.Message;

namespace PELRELOR.ViewModel.DialogViewModel;

/// <summary>
/// The auto-response macros: when a monitored text arrives, the documents send the macro's reply.
/// The list is stored in <see cref="AppConfiguration.MacroFilePath"/>; editors work on a copy
/// (<see cref="CreateDraft"/>) and apply it with <see cref="SaveDraftAsync"/>.
/// </summary>
public sealed partial class MacroDlgVM : ObservableObject, IInitializable
{
    /// <summary>
    /// References are kept so the stored selection is the same object as its list entry.
    /// </summary>
    private static readonly JsonSerializerSettings FileSettings = new()
    {
        Formatting = Formatting.Indented,
        PreserveReferencesHandling = PreserveReferencesHandling.Objects,
        MissingMemberHandling = MissingMemberHandling.Ignore
    };

    private readonly string _path;
    private readonly LegacyMacroHighlightMigration _migration;
    private readonly object _operationSync = new();
    private Task _pendingOperation = Task.CompletedTask;
    private Task? _loadTask;

    public MacroDlgVM(AppConfiguration configuration, ILoggerService? loggers = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _path = configuration.MacroFilePath;
        _migration = new LegacyMacroHighlightMigration(configuration, loggers);
    }

    /// <summary>
    /// The applied macros. Documents read it while matching received data.
    /// </summary>
    public DeferrableObservableCollection<MacroItem> MacroList { get; } = [];

    /// <summary>
    /// The macro last selected in the editor, one of <see cref="MacroList"/> or null.
    /// </summary>
    public MacroItem? SelectedMacro { get; private set; }

    /// <summary>
    /// Raised after a saved draft has replaced the list.
    /// </summary>
    public event EventHandler? Applied;

    /// <summary>
    /// A name for a macro created without one, e.g. "Macro 20250101-120000-123".
    /// </summary>
    public static string NewMacroName()
        => "Macro " + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Starts loading for callers that do not await <see cref="EnsureLoadedAsync"/>; a failure is
    /// shown as a dialog.
    /// </summary>
    public async void Initialize()
    {
        try
        {
            await EnsureLoadedAsync();
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex));
        }
    }

    /// <summary>
    /// Loads the stored macros once; every caller shares the same load. A missing file means no
    /// macros, a failed load is tried again on the next call.
    /// </summary>
    public Task EnsureLoadedAsync()
    {
        Task previous = Task.CompletedTask;
        TaskCompletionSource? completion = null;
        Task current;
        lock (_operationSync)
        {
            if (_loadTask is null || _loadTask.IsFaulted || _loadTask.IsCanceled)
            {
                // The load joins the queue, so a save queued later cannot be overwritten by it.
                previous = _pendingOperation;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingOperation = _loadTask = completion.Task;
            }

            current = _loadTask;
        }

        if (completion is not null)
        {
            _ = CustomizingVM.RunAfterAsync(previous, LoadAsync, completion);
        }

        return current;
    }

    /// <summary>
    /// Completes when the load and saves queued so far have finished.
    /// </summary>
    public Task WaitForPendingOperationsAsync()
    {
        lock (_operationSync)
        {
            return _pendingOperation;
        }
    }

    /// <summary>
    /// Copies the list and the selection, so edits to the draft stay apart from the applied macros.
    /// </summary>
    public MacroSettingsDraft CreateDraft()
    {
        var draft = new MacroSettingsDraft();
        foreach (var item in MacroList)
        {
            var copy = Copy(item);
            draft.MacroList.Add(copy);
            if (ReferenceEquals(item, SelectedMacro)) draft.SelectedMacro = copy;
        }

        return draft;
    }

    /// <summary>
    /// Stores the draft, then makes it the applied list. The draft is copied at call time, so later
    /// edits to it are not saved; a failed write leaves the applied list unchanged.
    /// </summary>
    public Task SaveDraftAsync(MacroSettingsDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var state = new MacroDlgState { MacroList = [] };
        foreach (var item in draft.MacroList)
        {
            var copy = Copy(item);
            state.MacroList.Add(copy);
            if (ReferenceEquals(item, draft.SelectedMacro)) state.SelectedMacro = copy;
        }

        var json = JsonConvert.SerializeObject(state, FileSettings);
        return Queue(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            await WriteAsync(json);
            Show(state);
            Applied?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Reads the file and, on the first start after the WPF version, keeps its macros highlighted
    /// in their own colour (<see cref="LegacyMacroHighlightMigration"/>).
    /// </summary>
    private async Task LoadAsync()
    {
        MacroDlgState? state = null;
        if (File.Exists(_path))
        {
            var json = await File.ReadAllTextAsync(_path);
            state = JsonConvert.DeserializeObject<MacroDlgState>(json, FileSettings);
        }

        state ??= new MacroDlgState();
        state.MacroList = state.MacroList?.Where(item => item is not null).ToList() ?? [];

        if (!_migration.IsComplete)
        {
            var changed = LegacyMacroHighlightMigration.Apply(state.MacroList);
            try
            {
                if (changed > 0)
                {
                    await WriteAsync(JsonConvert.SerializeObject(state, FileSettings));
                    _migration.ReportMigrated(changed);
                }

                _migration.TryMarkComplete();
            }
            catch (Exception error)
            {
                // The marker stays unwritten, so the move runs again on the next start.
                _migration.ReportFailure(error.Message, error);
            }
        }

        Show(state);
    }

    private void Show(MacroDlgState state)
    {
        MacroList.Clear();
        MacroList.AddRange(state.MacroList);
        SelectedMacro = state.SelectedMacro is { } selected && state.MacroList.Contains(selected) ? selected : null;
    }

    private Task WriteAsync(string json) => Task.Run(() => AtomicFile.WriteAllText(_path, json));

    /// <summary>
    /// Runs the operation after every one queued before it, whatever their outcome; its own
    /// outcome goes only to the returned task.
    /// </summary>
    private Task Queue(Func<Task> operation)
    {
        Task previous;
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_operationSync)
        {
            previous = _pendingOperation;
            _pendingOperation = completion.Task;
        }

        _ = CustomizingVM.RunAfterAsync(previous, operation, completion);
        return completion.Task;
    }

    private static MacroItem Copy(MacroItem item) => new()
    {
        Name = item.Name,
        MonitoringText = item.MonitoringText,
        FoundTextForeground = item.FoundTextForeground,
        ToSendTextOnFound = item.ToSendTextOnFound,
        AddNewLine = item.AddNewLine,
        UseDefaultMonitoringFG = item.UseDefaultMonitoringFG
    };
}
