/*
 * Holds the user's customization settings as observable properties, loads them from the JSON file
 * at AppConfig.CustomFilePath, saves them back, and broadcasts config-change messages. Loads,
 * saves and applies all run one after another through a single task chain kept in
 * _pendingOperation under _operationSync, so each starts only after the previous one ends, whether
 * or not it failed. Settings cross the file boundary as a CustomizingSettings DTO, built by ToDto
 * and applied by FromDto. Drafts are validated and serialized before any field changes, and the
 * field updates and message broadcasts happen only after the file write succeeds.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.ViewModel.Properties;
using PELRELOR.Model;
using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;
using PELRELOR.Common.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PELRELOR.Contracts;
using PELRELOR.Shared.Services;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Message;
using System.Drawing;


namespace PELRELOR.ViewModel.DialogViewModel
{
    /// <summary>
    /// calss handles the customization 
    /// </summary>
    public partial class CustomizingVM : ObservableObject, IInitializable
    {
        /// <summary>
        /// Guards reads and swaps of _loadTask and _pendingOperation, so two concurrent callers
        /// cannot both chain onto the same predecessor.
        /// </summary>
        private readonly object _operationSync = new();
        /// <summary>
        /// Task of the most recent load; EnsureLoadedAsync hands it back unchanged unless it
        /// faulted or was cancelled.
        /// </summary>
        private Task _loadTask;
        /// <summary>
        /// Tail of the operation chain; it starts completed, so the first queued operation runs
        /// without waiting.
        /// </summary>
        private Task _pendingOperation = Task.CompletedTask;
        /// <summary>
        /// Set only while FromDto raises its batch of PropertyChanged events; the Notify* methods
        /// return early while it is true.
        /// </summary>
        private bool _applyingSnapshot;

        [ObservableProperty] private bool echoSentData = true;
        [ObservableProperty] private bool defaultAppendNewLine = true;
        [ObservableProperty] private bool defaultFollowOutput = true;
        /// <summary>
        /// Plain backing field rather than [ObservableProperty] because the setter must also track
        /// whether a size was chosen explicitly.
        /// </summary>
        private double transcriptFontSize = 12;
        /// <summary>
        /// False means no size was ever assigned, so GetTranscriptFontSize falls back to a
        /// per-shell default.
        /// </summary>
        private bool _transcriptFontSizeIsExplicit = false;
        public bool TranscriptFontSizeIsExplicit => _transcriptFontSizeIsExplicit;
        public double TranscriptFontSize
        {
            get => transcriptFontSize;
            set
            {
                // Any assignment marks the size explicit, even one that repeats the current value,
                // and each change notification is raised on its own. Example: assigning 12 while
                // the field is 12 and the flag is false raises only TranscriptFontSizeIsExplicit.
                var valueChanged = !EqualityComparer<double>.Default.Equals(transcriptFontSize, value);
                var markedChanged = !_transcriptFontSizeIsExplicit;
                transcriptFontSize = value;
                _transcriptFontSizeIsExplicit = true;
                if (valueChanged)
                {
                    OnPropertyChanged(nameof(TranscriptFontSize));
                }

                if (markedChanged)
                {
                    OnPropertyChanged(nameof(TranscriptFontSizeIsExplicit));
                }
            }
        }

        /// <summary>
        /// Until a size has been set explicitly, this returns 14 for PowerShell and 12 otherwise;
        /// after that it returns the stored size for both. FromDto can clear the flag again when
        /// the loaded file has no value for it.
        /// </summary>
        public double GetTranscriptFontSize(bool isPowerShell)
        {
            if (!TranscriptFontSizeIsExplicit)
            {
                return isPowerShell ? 14 : 12;
            }

            return TranscriptFontSize;
        }

        [ObservableProperty] private bool _displayTimeInfo = true;
        [ObservableProperty] private bool markingInputData = true;
        [ObservableProperty] private bool _comHistoryWordHighlight = true;
        [ObservableProperty] private bool _autoSelectFocusedDocument = true;
        [ObservableProperty] private string _timeFormat = "HH:mm:ss";
        [ObservableProperty] private bool _smokeEffect = true;
        [ObservableProperty] private bool _dataSenderWordHighlight = true;
        [ObservableProperty] private bool _isForegroundUseDefault = true;
        /// <summary>
        /// Fallback color that Foreground returns while IsForegroundUseDefault is true; it is not
        /// persisted.
        /// </summary>
        [JsonIgnore]  public Color OriForground { get; set; } = Color.Empty;
        private Color _foreground = Color.Empty;

        public Color Foreground
        {
            // The value seen depends on IsForegroundUseDefault, which is why
            // OnIsForegroundUseDefaultChanged raises a Foreground change.
            get => IsForegroundUseDefault ? OriForground : _foreground;
            set
            {
                // Stores into _foreground even while default mode is on, so a custom color
                // survives toggling the mode off and on.
                if (SetProperty(ref _foreground, value))
                {
                    OnPropertyChanged(nameof(Foreground));
                }
            }
        }

        [ObservableProperty] private bool _isBackgroundUseDefault = true;
        [ObservableProperty] private Color _selectedTextBackground = Color.Empty;
        [ObservableProperty] private bool _useDefaultMonitoringFG = true;
        [ObservableProperty] private bool _useDefaultMonitoringBG = true;
        [ObservableProperty] private bool _showComPortCaption = true;


        [JsonIgnore] public AppConfiguration AppConfig { get; }
        [JsonIgnore] public IDialogService DialogService { get; }

        /// <summary>
        /// Raised after ApplyAndSaveAsync commits a draft and after the OK command saves.
        /// </summary>
        public event EventHandler Applied;

        public CustomizingVM(AppConfiguration appConfig, IDialogService dialogService)
        {
            AppConfig = appConfig;
            DialogService = dialogService;
        }

        /// <summary>
        /// Serializes the current state and writes it atomically without reloading.
        /// Used during shutdown/disposal where callers cannot await an ApplyAndSave
        /// (e.g. ViewModelTools.Dispose); awaiting it there would deadlock on
        /// WaitForPendingOperationsAsync, so shutdown must stay fire-and-forget.
        /// </summary>
        public Task Save()
        {
            // Snapshot and validation run synchronously on the calling thread, so a validation
            // error is thrown from Save itself rather than faulting the returned task. The file
            // receives the state as of this call, not as of when the queued write runs.
            var settings = CreateSettingsSnapshot();
            var json = SerializeAndValidate(settings);
            return QueueOperation(async () =>
            {
                await WriteAtomicallyAsync(AppConfig.CustomFilePath, json);
                // Messages go out only after the write has succeeded.
                NotifyAllSettingsChanged();
            });
        }

        /// <summary>
        /// Schedules initial loading. The MainView's authoritative pipeline awaits
        /// EnsureLoadedAsync; this remains a safety net for embedded uses that
        /// constructed the VM outside that pipeline.
        /// </summary>
        public async void Initialize()
        {
            // Because this is async void, no caller can observe a failure; exceptions are caught
            // here and shown through a ShowDialogMessage.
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
        /// Completes after the customizing snapshot has been fully loaded and its
        /// notification cascade has run to completion. A load failure is cached by
        /// the underlying Task so repeat callers (e.g. Close) observe the same
        /// faulted state instead of re-running the load.
        /// </summary>
        public Task EnsureLoadedAsync()
        {
            // A new load starts only when none exists or the last one faulted or was cancelled; a
            // running or successful load is returned as is. The new load becomes both _loadTask
            // and the chain tail, so it waits behind whatever was pending and later saves wait
            // behind it.
            Task startedLoad = null;
            TaskCompletionSource completion = null;
            Task current;
            lock (_operationSync)
            {
                if (_loadTask is null || _loadTask.IsFaulted || _loadTask.IsCanceled)
                {
                    startedLoad = _pendingOperation;
                    completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _pendingOperation = _loadTask = completion.Task;
                }

                current = _loadTask;
            }

            if (completion is not null)
            {
                // Started outside the lock and discarded; its outcome reaches callers through
                // completion.
                _ = RunAfterAsync(startedLoad, LoadAsync, completion);
            }

            return current;
        }

        /// <summary>
        /// The DTO takes Foreground from _foreground rather than the default-aware getter, so a
        /// custom color is kept while default mode is on; empty colors are written as "".
        /// </summary>
        public CustomizingSettings CreateSettingsSnapshot()
        {
            return ToDto();
        }

        /// <summary>
        /// Commits a dialog draft. The draft is serialized before any VM fields
        /// are changed, so validation cannot leave the VM and file out of sync.
        /// </summary>
        public Task ApplyAndSaveAsync(CustomizingSettings draft)
        {
            ArgumentNullException.ThrowIfNull(draft);

            // Validation and serialization happen before anything is queued, so an invalid draft
            // throws here and neither the file nor the VM changes.
            var json = SerializeAndValidate(draft);
            // Re-reading the serialized JSON gives a private copy, so later edits to the caller's
            // draft object cannot change what gets applied, and the VM receives exactly what was
            // written.
            var snapshot = JsonConvert.DeserializeObject<CustomizingSettings>(json);
            return QueueOperation(async () =>
            {
                await WriteAtomicallyAsync(AppConfig.CustomFilePath, json);
                // Runs only after the write succeeds; if the write fails, the VM keeps its
                // previous values.
                FromDto(snapshot);
                NotifyAllSettingsChanged();
                Applied?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Returns the chain tail at the moment of the call: awaiting it covers everything queued
        /// so far, not operations queued later, and surfaces the last operation's fault.
        /// </summary>
        public Task WaitForPendingOperationsAsync()
        {
            lock (_operationSync)
            {
                return _pendingOperation;
            }
        }

        /// <summary>
        /// A missing file or directory leaves the current values in place and counts as success.
        /// JSON that deserializes to null throws InvalidDataException, and unknown keys are
        /// ignored. TimeFormat is normalized before it is validated.
        /// </summary>
        private async Task LoadAsync()
        {
            string json;
            try
            {
                json = await File.ReadAllTextAsync(AppConfig.CustomFilePath);
            }
            catch (FileNotFoundException)
            {
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }

            var snapshot = JsonConvert.DeserializeObject<CustomizingSettings>(json,
                new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore });
            if (snapshot == null) throw new InvalidDataException(Properties.Resource.CustomizingFileEmpty);
            snapshot.TimeFormat = MonitorTimestampFormat.Normalize(snapshot.TimeFormat);
            Validate(snapshot);
            FromDto(snapshot);
            NotifyAllSettingsChanged();
        }

        /// <summary>
        /// Swaps in a new tail under the lock, then runs the operation after the previous tail. The
        /// returned task reflects only this operation's own outcome.
        /// </summary>
        private Task QueueOperation(Func<Task> operation)
        {
            Task previous;
            TaskCompletionSource completion;
            lock (_operationSync)
            {
                previous = _pendingOperation;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingOperation = completion.Task;
            }

            _ = RunAfterAsync(previous, operation, completion);
            return completion.Task;
        }

        /// <summary>
        /// A fault in previous is swallowed; the operation's own cancellation marks completion as
        /// cancelled, and any other exception faults it.
        /// </summary>
        internal static async Task RunAfterAsync(Task previous, Func<Task> operation, TaskCompletionSource completion)
        {
            try
            {
                try
                {
                    await previous;
                }
                catch (Exception)
                {
                    // Each caller owns the result of its own operation. A failed earlier
                    // load or save must not poison a later independent operation.
                }

                await operation();
                completion.TrySetResult();
            }
            catch (OperationCanceledException ex)
            {
                completion.TrySetCanceled(ex.CancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        /// <summary>
        /// Validation runs first so nothing invalid is ever serialized; null members are left out
        /// of the indented JSON.
        /// </summary>
        private static string SerializeAndValidate(CustomizingSettings settings)
        {
            Validate(settings);
            return JsonConvert.SerializeObject(settings, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        private static void Validate(CustomizingSettings settings)
        {
            MonitorTimestampFormat.Validate(settings.TimeFormat);
            // The allowed range is 8 to 32 inclusive. The IsFinite check is needed because NaN
            // fails both comparisons and would otherwise pass. Example: 7.5 throws, 32 passes.
            if (!double.IsFinite(settings.TranscriptFontSize) ||
                settings.TranscriptFontSize is < 8 or > 32)
            {
                throw new ArgumentOutOfRangeException(paramName: null,
                    message: PELRELOR.ViewModel.Properties.Resource.TranscriptFontSizeOutOfRange);
            }

            // The parsed colors are discarded; these calls matter only for any exception the
            // parsing raises.
            ParseColorString(settings.Foreground);
            ParseColorString(settings.SelectedTextBackground);
        }

        /// <summary>
        /// Writes to a uniquely named temporary file in the same directory, then moves it over the
        /// target with overwrite, so the target holds either the old or the new full contents. The
        /// text is encoded as UTF-8 without a BOM.
        /// </summary>
        private static async Task WriteAtomicallyAsync(string path, string contents)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Exception failure = null;
            try
            {
                await File.WriteAllTextAsync(temporary, contents, new System.Text.UTF8Encoding(false));
                File.Move(temporary, path, overwrite: true);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                try
                {
                    // Runs in every case. After a successful move the temporary file is already
                    // gone, and File.Delete does not throw for a missing file. A cleanup error is
                    // reported alone or combined with the write error in an AggregateException.
                    File.Delete(temporary);
                }
                catch (Exception cleanupException)
                {
                    failure = failure is null
                        ? cleanupException
                        : new AggregateException(PELRELOR.ViewModel.Properties.Resource.CustomizingSaveCleanupFailed,
                            failure,
                            cleanupException);
                }
            }

            if (failure is not null)
            {
                // Rethrows while keeping the original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        /// <summary>
        /// Sends all four message groups, whichever settings actually changed.
        /// </summary>
        private void NotifyAllSettingsChanged()
        {
            NotifyViewerConfigChanged();
            NotifyDataSenderConfigChanged();
            NotifyFocusActivationConfigChanged();
            NotifyComPortExplorerConfigChanged();
        }

        private CustomizingSettings ToDto()
        {
            return new CustomizingSettings
            {
                Foreground = ToRgbString(_foreground),
                DisplayTimeInfo = DisplayTimeInfo,
                MarkingInputData = MarkingInputData,
                ComHistoryWordHighlight = ComHistoryWordHighlight,
                SmokeEffect = SmokeEffect,
                DataSenderWordHighlight = DataSenderWordHighlight,
                IsForegroundUseDefault = IsForegroundUseDefault,
                IsBackgroundUseDefault = IsBackgroundUseDefault,
                SelectedTextBackground = ToRgbString(SelectedTextBackground),
                UseDefaultMonitoringFG = UseDefaultMonitoringFG,
                UseDefaultMonitoringBG = UseDefaultMonitoringBG,
                AutoSelectFocusedDocument = AutoSelectFocusedDocument,
                TimeFormat = TimeFormat,
                ShowComPortCaption = ShowComPortCaption,
                EchoSentData = EchoSentData,
                DefaultAppendNewLine = DefaultAppendNewLine,
                DefaultFollowOutput = DefaultFollowOutput,
                TranscriptFontSize = TranscriptFontSize,
                TranscriptFontSizeIsExplicit = TranscriptFontSizeIsExplicit
            };
        }

        /// <summary>
        /// Colors are parsed before any field is touched. Apply writes the fields directly,
        /// bypassing the generated setters and their On*Changed hooks, and records the names of
        /// changed properties. PropertyChanged is then raised once per name.
        /// </summary>
        private void FromDto(CustomizingSettings dto)
        {
            Color foreground = ParseColorString(dto.Foreground);
            Color selectedTextBackground = ParseColorString(dto.SelectedTextBackground);
            var changed = new System.Collections.Generic.List<string>();

            Apply(ref _displayTimeInfo, dto.DisplayTimeInfo, nameof(DisplayTimeInfo));
            Apply(ref markingInputData, dto.MarkingInputData, nameof(MarkingInputData));
            Apply(ref _comHistoryWordHighlight, dto.ComHistoryWordHighlight, nameof(ComHistoryWordHighlight));
            Apply(ref _smokeEffect, dto.SmokeEffect, nameof(SmokeEffect));
            Apply(ref _dataSenderWordHighlight, dto.DataSenderWordHighlight, nameof(DataSenderWordHighlight));
            // The mode flags are compared before Apply overwrites them, so a change to the mode
            // alone still refreshes the color properties whose getters depend on it.
            bool foregroundModeChanged = _isForegroundUseDefault != dto.IsForegroundUseDefault;
            Apply(ref _isForegroundUseDefault, dto.IsForegroundUseDefault, nameof(IsForegroundUseDefault));
            bool backgroundModeChanged = _isBackgroundUseDefault != dto.IsBackgroundUseDefault;
            Apply(ref _isBackgroundUseDefault, dto.IsBackgroundUseDefault, nameof(IsBackgroundUseDefault));
            Apply(ref _useDefaultMonitoringFG, dto.UseDefaultMonitoringFG, nameof(UseDefaultMonitoringFG));
            Apply(ref _useDefaultMonitoringBG, dto.UseDefaultMonitoringBG, nameof(UseDefaultMonitoringBG));
            Apply(ref _autoSelectFocusedDocument, dto.AutoSelectFocusedDocument, nameof(AutoSelectFocusedDocument));
            // A missing TimeFormat falls back to the same default as the field initializer.
            Apply(ref _timeFormat, dto.TimeFormat ?? "HH:mm:ss", nameof(TimeFormat));
            Apply(ref _showComPortCaption, dto.ShowComPortCaption, nameof(ShowComPortCaption));
            Apply(ref echoSentData, dto.EchoSentData, nameof(EchoSentData));
            Apply(ref defaultAppendNewLine, dto.DefaultAppendNewLine, nameof(DefaultAppendNewLine));
            Apply(ref defaultFollowOutput, dto.DefaultFollowOutput, nameof(DefaultFollowOutput));
            Apply(ref transcriptFontSize, dto.TranscriptFontSize, nameof(TranscriptFontSize));
            // Null in the file means no explicit size, so GetTranscriptFontSize goes back to the
            // per-shell default.
            Apply(ref _transcriptFontSizeIsExplicit, dto.TranscriptFontSizeIsExplicit ?? false,
                nameof(TranscriptFontSizeIsExplicit));
            Apply(ref _foreground, foreground, nameof(Foreground));
            Apply(ref _selectedTextBackground, selectedTextBackground, nameof(SelectedTextBackground));

            // The Contains checks keep a property from being notified twice when both its color
            // and its mode changed.
            if (foregroundModeChanged && !changed.Contains(nameof(Foreground))) changed.Add(nameof(Foreground));
            if (backgroundModeChanged && !changed.Contains(nameof(SelectedTextBackground))) changed.Add(nameof(SelectedTextBackground));

            _applyingSnapshot = true;
            try
            {
                foreach (var property in changed)
                {
                    OnPropertyChanged(property);
                }
            }
            finally
            {
                _applyingSnapshot = false;
            }

            // Equal values are skipped, so only real changes produce notifications.
            void Apply<T>(ref T field, T value, string property)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return;
                field = value;
                if (!changed.Contains(property))
                {
                    changed.Add(property);
                }
            }
        }

        /// <summary>
        /// Asks for confirmation; on yes it awaits Save, raises Applied and then closes the view.
        /// Any error is shown through a message, and the close message is then skipped.
        /// </summary>
        [RelayCommand]
        async Task OK()
        {
            try
            {
                var result = DialogService.ShowWarningQuestion(Resource.QuestionSave);
                if (result)
                {
                    await Save();
                    Applied?.Invoke(this, EventArgs.Empty);
                    WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ShowDialogMessage(ex));
            }
        }

        [RelayCommand]
        void Cancel()
        {
            WeakReferenceMessenger.Default.Send(new CloseViewMessage(this));
        }
        /// <summary>
        /// Besides the message, this also raises ViewerConfigChanged for direct subscribers.
        /// </summary>
        private void NotifyViewerConfigChanged()
        {
            if (_applyingSnapshot) return;
            WeakReferenceMessenger.Default.Send(
                new ComHistoryConfigChangedMessage(DisplayTimeInfo, ComHistoryWordHighlight, TimeFormat)
            );
            ViewerConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        private void NotifyDataSenderConfigChanged()
        {
            if (_applyingSnapshot) return;
            WeakReferenceMessenger.Default.Send(
                new DataSenderConfigChangedMessage(SmokeEffect, DataSenderWordHighlight)
            );
        }

        private void NotifyFocusActivationConfigChanged()
        {
            if (_applyingSnapshot) return;
            WeakReferenceMessenger.Default.Send(
                new FocusActivationConfigChangedMessage(AutoSelectFocusedDocument)
            );
        }

        private void NotifyComPortExplorerConfigChanged()
        {
            if (_applyingSnapshot) return;
            WeakReferenceMessenger.Default.Send(
                new COMPortExplorerConfigChangedMessage(ShowComPortCaption)
            );
        }

        /// <summary>
        /// These hooks run only when values change through the generated setters, not through
        /// FromDto, which relies on NotifyAllSettingsChanged instead.
        /// </summary>
        partial void OnDisplayTimeInfoChanged(bool value) => NotifyViewerConfigChanged();
        partial void OnComHistoryWordHighlightChanged(bool value) => NotifyViewerConfigChanged();
        partial void OnAutoSelectFocusedDocumentChanged(bool value) => NotifyFocusActivationConfigChanged();
        partial void OnSmokeEffectChanged(bool value) => NotifyDataSenderConfigChanged();
        partial void OnDataSenderWordHighlightChanged(bool value) => NotifyDataSenderConfigChanged();
        partial void OnIsForegroundUseDefaultChanged(bool value) => OnPropertyChanged(nameof(Foreground));
        partial void OnIsBackgroundUseDefaultChanged(bool value) => OnPropertyChanged(nameof(SelectedTextBackground));
        partial void OnShowComPortCaptionChanged(bool value) => NotifyComPortExplorerConfigChanged();

        public event EventHandler ViewerConfigChanged;

        /// <summary>
        /// When ParseArgb yields no value, the result is Color.Empty.
        /// </summary>
        static Color ParseColorString(string s)
        {
            var argb = EditorPreferenceColor.ParseArgb(s);
            return argb.HasValue ? Color.FromArgb((int)argb.Value) : Color.Empty;
        }
        static string ToRgbString(Color c) => c.IsEmpty ? "" : EditorPreferenceColor.Format((uint)c.ToArgb());
        /// <summary>
        /// Null tells the editor to use its own default, either because default mode is on or
        /// because no custom color is set.
        /// </summary>
        public uint? GetEditorForegroundArgb() => IsForegroundUseDefault || _foreground.IsEmpty ? null : (uint)_foreground.ToArgb();
        /// <summary>
        /// Same rule for the selection color: a value is returned only in custom mode with a
        /// non-empty color.
        /// </summary>
        public uint? GetEditorSelectionArgb()
            => !IsBackgroundUseDefault &&
               !SelectedTextBackground.IsEmpty
                ? (uint)SelectedTextBackground.ToArgb() : null;
    }
}
