/*
 * Runs the main window's startup, shutdown, dock layout persistence, tool window and theme
 * commands, and the file and dialog menu commands. On first load, input is disabled while default
 * tool windows are opened and that layout is captured as a reset baseline. Once senders load, the
 * saved layout is restored, sender visibility is reapplied and input is enabled again, then shell
 * initialization and MCP restore follow. Closing is cancelled until an async shutdown attempt,
 * stored in _shutdownAttempt, succeeds, and CompleteShutdownForTermination can pump a dispatcher
 * frame until that attempt ends. Layout save, restore and reset all share one serializer setup,
 * and most handlers return early once _shuttingDown is set.
 */
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using ActiproSoftware.UI.Avalonia.Controls.Docking.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.Views;
using PELRELOR.Common;
using PELRELOR.Mcp;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using System.Globalization;

namespace PELRELOR.Avalonia;

/// <summary>
/// Hosts the complete native workspace and its explicit layout serialization.
/// </summary>
public partial class MainWindow : Window, ITerminableWorkspace
{
    /// <summary>
    /// Opens the session layout after the first native frame and initializes the shared
    /// application state without blocking application-window activation.
    /// </summary>
    private async void OnWorkspaceLoaded(object? sender, RoutedEventArgs e)
    {
        // The native shell initializes once after Avalonia has created its first visual.
        if (_workspaceInitialized || _shuttingDown)
        {
            // A repeated Loaded event, or one arriving while the window is shutting down, does
            // nothing.
            return;
        }

        // The flag is set before the first await, so a Loaded event raised while this one is
        // suspended returns early instead of building the layout twice.
        _workspaceInitialized = true;

        // The dock site and menu stay disabled while the layout is rebuilt; they are enabled again
        // after the sender sync and also in finally, unless shutdown has begun.
        DockSite.IsEnabled = false;
        this.FindControl<Menu>("WorkspaceMenu")!.IsEnabled = false;
        try
        {
            // The flag stays true through the open and restore sequence and is cleared both below
            // and in finally, so an exception cannot leave it set.
            _restoringToolLayout = true;
            // Single throws if an id is missing or appears twice; that exception reaches the catch
            // and shows the startup error dialog.
            DockSite.ToolWindows.Single(tool => tool.SerializationId == "connections").Open();
            DockSite.ToolWindows.Single(tool => tool.SerializationId == "sessions").Open();
            DockSite.ToolWindows.Single(tool => tool.SerializationId == "data-sender").Open();
            DockSite.ToolWindows.Single(tool => tool.SerializationId == "hex-data-sender").Open();
            // Create one-click tabs before the saved layout is applied.
            DockSite.ToolWindows.Single(tool => tool.SerializationId == "encoder").AutoHide();
            // Forces a layout pass so the opened and auto-hidden windows are arranged before they
            // are activated and before the baseline is captured.
            DockSite.UpdateLayout();
            // Activation order matters: the data sender is activated first and connections last,
            // so connections ends up as the active tool.
            DockSite.ToolWindows.Single(
                tool => tool.SerializationId == "data-sender").Activate(true);
            DockSite.ToolWindows.Single(
                tool => tool.SerializationId == "connections").Activate(true);
            // Keep the factory layout as the baseline for a later reset.
            CaptureDefaultLayout();

            // The window may start closing during this await, so shutdown is checked again; the
            // early return still runs finally, which leaves input disabled and completes
            // _workspaceReady.
            await _shell.EnsureSendersLoadedAsync();
            if (_shuttingDown)
            {
                return;
            }
            // The saved layout is applied only after the baseline capture, so a reset returns to
            // the factory layout rather than the user's. RestoreLayout logs its own failures, so
            // _layoutRestored is also set when the file is missing or unreadable.
            RestoreLayout();
            _layoutRestored = true;
            // Align each sender workspace with its saved visibility.
            foreach (var (dataSender, window) in _senderTools)
            {
                // The restored dock layout may disagree with each sender's saved IsOpen flag; the
                // view model's flag wins.
                if (dataSender.Common.IsOpen)
                {
                    window.Open();
                }
                else
                {
                    window.Close();
                }
            }

            // Cleared before input is enabled, so any open or close the user makes afterwards
            // happens with the flag already false.
            _restoringToolLayout = false;
            DockSite.IsEnabled = true;
            this.FindControl<Menu>("WorkspaceMenu")!.IsEnabled = true;
            // Activates the document window showing the shell's selected document; when none
            // matches, nothing is activated.
            DockSite.DocumentWindows
                .FirstOrDefault(document => ReferenceEquals(
                    document.Content,
                    _shell.SelectedDocument))
                ?.Activate(true);
            // Shell initialization runs after the workspace is interactive. The MCP restore is not
            // awaited, and RestoreMcpAsync catches its own exceptions.
            await _shell.InitializeAsync();
            _ = RestoreMcpAsync();
        }
        catch (Exception exception)
        {
            // No error dialog is shown once shutdown has begun.
            if (!_shuttingDown)
            {
                await _dialogs.ErrorAsync(
                    Strings.Main_StartupErrorTitle,
                    DiagnosticMessage(exception));
            }
        }
        finally
        {
            // Runs on success, failure and the early return; TrySetResult completes
            // _workspaceReady without throwing if it is already complete.
            _restoringToolLayout = false;
            if (!_shuttingDown)
            {
                DockSite.IsEnabled = true;
                this.FindControl<Menu>("WorkspaceMenu")!.IsEnabled = true;
            }
            _workspaceReady.TrySetResult();
        }
    }

    /// <summary>
    /// Restores the configured native MCP endpoint after shared application startup.
    /// </summary>
    private async Task RestoreMcpAsync()
    {
        // Skipped during shutdown or when no MCP service exists.
        if (_shuttingDown || _mcp is null)
        {
            return;
        }
        try
        {
            await _mcp.RestoreAsync();
        }
        catch (Exception exception)
        {
            WriteDiagnostic(exception);
        }
    }

    /// <summary>
    /// Persists explicit session layout and releases resources before closure.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Any pending manual settings request is dropped on every close request.
        CancelManualSettingsRequest();
        // Once shutdown has completed, the close goes ahead after the floating windows held by
        // _mac are detached.
        if (_shutdownCompleted)
        {
            _mac?.FloatingWindows.DetachAll();
            return;
        }
        // Otherwise this close is cancelled. A successful attempt calls Close again, which
        // re-enters this handler and passes the branch above if _shutdownCompleted is set by then.
        e.Cancel = true;
        // A close request made while an attempt is running stays cancelled and starts nothing new.
        if (_shutdownAttemptInProgress)
        {
            return;
        }

        // While CompleteShutdownForTermination drives the shutdown, _endingProcess is true and
        // Close is left to that caller.
        if (await BeginShutdownAttempt() && !_endingProcess)
        {
            Close();
        }
    }

    /// <summary>
    /// Reports whether shutdown has completed.
    /// </summary>
    public bool IsShutdownCompleted => _shutdownCompleted;

    /// <summary>
    /// Synchronously waits for shutdown to finish before the process terminates.
    /// </summary>
    public bool CompleteShutdownForTermination()
    {
        // Throws when called off the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        if (_shutdownCompleted)
        {
            return true;
        }

        // ownsAttempt is true when an attempt is already running; that task is waited on instead
        // of starting a second one.
        bool ownsAttempt = _shutdownAttemptInProgress && _shutdownAttempt is not null;
        // Set before the attempt starts, so OnClosing and CloseAfterShutdownAsync do not call
        // Close while termination is waiting.
        _endingProcess = true;
        Task<bool> attempt = ownsAttempt ? _shutdownAttempt! : BeginShutdownAttempt();
        // The continuation runs synchronously on the completing thread and clears frame.Continue,
        // so it does not need the blocked UI thread to end the nested frame.
        if (!attempt.IsCompleted)
        {
            var frame = new DispatcherFrame();
            _ = attempt.ContinueWith(
                _ => frame.Continue = false,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            try
            {
                // PushFrame returns only when the frame stops, but it keeps processing dispatcher
                // work meanwhile, so the attempt's UI-thread continuations can still run.
                Dispatcher.UIThread.PushFrame(frame);
            }
            catch (Exception exception) when (exception is InvalidOperationException or
                NotSupportedException)
            {
                // When no nested frame can be pushed, the synchronous wait is abandoned and
                // _endingProcess is cleared so the normal Close path applies again.
                WriteDiagnostic(exception);
                _endingProcess = false;
                // An attempt that was already running is awaited by whoever started it, such as
                // OnClosing, which now sees _endingProcess false and closes the window itself.
                if (!ownsAttempt)
                {
                    // An attempt started here closes this window once it completes.
                    _ = CloseAfterShutdownAsync(attempt);
                }
                return false;
            }
        }

        // Success is read from _shutdownCompleted rather than from the task result.
        if (_shutdownCompleted)
        {
            return true;
        }
        // After a failed attempt the flag is cleared, so a later close request is handled
        // normally.
        _endingProcess = false;
        return false;
    }

    /// <summary>
    /// Each call starts a new TryShutdownAsync and stores its task, so a later termination request
    /// can wait on the running attempt.
    /// </summary>
    private Task<bool> BeginShutdownAttempt() => _shutdownAttempt = TryShutdownAsync();

    /// <summary>
    /// Closes the window only if the attempt succeeds and no termination call is waiting.
    /// </summary>
    private async Task CloseAfterShutdownAsync(Task<bool> attempt)
    {
        if (await attempt && !_endingProcess)
        {
            Close();
        }
    }

    private void ReportShutdownFailure(Exception exception)
    {
        WriteDiagnostic(exception);
        // Failures while updating the status or log are caught, so reporting a shutdown failure
        // does not throw.
        try
        {
            _shell.StatusText = Strings.Main_ShutdownIncompleteStatus;
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_ShutdownIncompleteLog,
                    DiagnosticMessage(exception)));
        }
        catch (Exception logException)
        {
            WriteDiagnostic(logException);
        }
    }

    /// <summary>
    /// Every message shown or logged in this file passes through SanitizeDiagnostic first.
    /// </summary>
    private static string DiagnosticMessage(Exception exception) =>
        ActiproLicenseConfiguration.SanitizeDiagnostic(exception.Message);

    private static void WriteDiagnostic(Exception exception)
    {
    }

    /// <summary>
    /// Creates the serializer used for every dock layout save and restore.
    /// </summary>
    private DockSiteLayoutSerializer CreateSerializer() =>
        new DockSiteLayoutSerializer((XmlDockSiteLayout?)null)
        {
            SerializationBehavior = DockSiteSerializationBehavior.All,
            DocumentWindowDeserializationBehavior = DockingWindowDeserializationBehavior.Discard,
            ToolWindowDeserializationBehavior = DockingWindowDeserializationBehavior.Discard,
            CanKeepExistingDocumentWindowsOpen = true,
        };

    /// <summary>
    /// Restores the saved dock layout when one exists.
    /// </summary>
    private void RestoreLayout()
    {
        // Without a saved file, the factory layout opened at startup stays in place.
        if (!File.Exists(_configuration.LayoutFilePath))
        {
            return;
        }
        try
        {
            // Load errors are logged rather than thrown, so startup continues with the current
            // layout.
            CreateSerializer().LoadFromFile(_configuration.LayoutFilePath, DockSite);
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_LayoutRestoreFailed,
                    DiagnosticMessage(exception)));
        }
    }

    /// <summary>
    /// Captures the factory dock layout once for a later reset.
    /// </summary>
    private void CaptureDefaultLayout()
    {
        // Only the first capture is kept; later calls never replace the baseline.
        if (_defaultToolLayout is not null)
        {
            return;
        }
        try
        {
            // If serialization fails, _defaultToolLayout stays null and a later reset reports that
            // no default layout is available.
            _defaultToolLayout = CreateSerializer().SaveToString(DockSite);
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_DefaultLayoutPrepareFailed,
                    DiagnosticMessage(exception)));
        }
    }

    /// <summary>
    /// Writes the dock layout to a temporary file and then replaces the saved layout.
    /// </summary>
    private void SaveLayout()
    {
        // The temporary name sits beside the target and gets a 32-digit hex suffix from the "N"
        // format, so concurrent saves do not share a file.
        string temporaryPath =
            _configuration.LayoutFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            CreateSerializer().SaveToFile(temporaryPath, DockSite);
            // The overwriting move replaces the old layout only after serialization has succeeded;
            // a failed save leaves the previous file untouched.
            File.Move(temporaryPath, _configuration.LayoutFilePath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure it is deleted
            // here while the exception still reaches the caller.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Restores the captured factory dock layout.
    /// </summary>
    private void ResetLayoutClick(object? sender, RoutedEventArgs e)
    {
        if (_shuttingDown)
        {
            return;
        }
        try
        {
            // A missing baseline is thrown so it is logged through the same failure path as a load
            // error.
            if (_defaultToolLayout is null)
            {
                throw new InvalidOperationException(Strings.Main_DefaultLayoutUnavailable);
            }
            CreateSerializer().LoadFromString(_defaultToolLayout, DockSite);
            // After the load, any closed tool window still marked floating has that flag cleared.
            ForgetDiscardedFloatingPlaces();
            _shell.Log(Strings.Main_DefaultLayoutRestored);
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_LayoutRestoreFailed,
                    DiagnosticMessage(exception)));
        }
    }

    /// <summary>
    /// Clears the floating state of closed tool windows.
    /// </summary>
    private void ForgetDiscardedFloatingPlaces()
    {
        // ToArray takes a snapshot, so changing IsFloating cannot disturb the enumeration.
        foreach (ToolWindow tool in DockSite.ToolWindows
            .Where(window => !window.IsOpen && window.IsFloating)
            .ToArray())
        {
            // SetCurrentValue changes the value without replacing bindings or styles on the
            // property.
            tool.SetCurrentValue(DockingWindow.IsFloatingProperty, false);
        }
    }

    /// <summary>
    /// Serializes the exact Actipro dock layout and reports handled save failures.
    /// </summary>
    private void SaveLayoutClick(object? sender, RoutedEventArgs e)
    {
        if (_shuttingDown)
        {
            return;
        }
        try
        {
            // Errors from writing the temporary file or moving it are logged instead of shown in a
            // dialog.
            SaveLayout();
            _shell.Log(Strings.Main_LayoutSaved);
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_LayoutSaveFailed,
                    DiagnosticMessage(exception)));
        }
    }

    /// <summary>
    /// Each Show command maps to the serialization id of one tool window and goes through
    /// ShowToolWindow.
    /// </summary>
    private void ShowConnectionsClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("connections");

    /// <summary>
    /// Opens the connections tool window and shows its manual serial settings.
    /// </summary>
    private void ShowManualSerialSettingsClick(object? sender, RoutedEventArgs e)
    {
        if (_shuttingDown)
        {
            return;
        }
        this.FindControl<Menu>("WorkspaceMenu")!.Close();
        ToolWindow? tool = DockSite.ToolWindows
            .FirstOrDefault(window => window.SerializationId == "connections");
        // Nothing happens when the connections tool is missing or its content is not a
        // ConnectionsView.
        if (tool?.Content is not ConnectionsView view)
        {
            return;
        }

        // An earlier request is cancelled first. A fresh object identifies this request and is
        // compared by reference.
        CancelManualSettingsRequest();
        var request = new object();
        // True while this request is still current and the window, data context, tool and view are
        // unchanged. It is checked after each step that can run other code.
        bool IsCurrentRequest() =>
            _manualSettingsRequest == request &&
            !_shuttingDown &&
            IsVisible &&
            IsActive &&
            IsEnabled &&
            ReferenceEquals(DataContext, _shell) &&
            tool.IsOpen &&
            DockSite.ToolWindows.Contains(tool) &&
            ReferenceEquals(tool.Content, view);

        _manualSettingsRequest = request;
        _manualSettingsPendingTool = tool;
        // While the request is pending, closing the tool cancels it through this handler.
        tool.PropertyChanged += ManualSettingsPendingToolChanged;
        try
        {
            // Opening can raise change events that cancel or replace this request, so the request
            // is checked again before going on.
            tool.Open();
            if (_manualSettingsRequest != request)
            {
                return;
            }
            tool.SetCurrentValue(DockingWindow.IsSelectedProperty, true);
            if (!IsCurrentRequest())
            {
                return;
            }
            // A layout pass arranges the newly selected view before its manual settings are shown.
            UpdateLayout();
            if (!IsCurrentRequest())
            {
                return;
            }
            view.ShowManualSettings();
        }
        finally
        {
            // Cleanup happens only if this request is still current, so a newer request's state is
            // left alone.
            if (_manualSettingsRequest == request)
            {
                CancelManualSettingsRequest();
            }
        }
    }

    private void ManualSettingsPendingToolChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs args)
    {
        // Reacts only to IsOpen changes on the pending tool; closing it cancels the request.
        if (args.Property == DockingWindow.IsOpenProperty &&
            sender == _manualSettingsPendingTool)
        {
            ToolWindow? tool = _manualSettingsPendingTool;
            if (tool is not null && !tool.IsOpen)
            {
                CancelManualSettingsRequest();
            }
        }
    }

    /// <summary>
    /// Unsubscribes from the pending tool and clears both fields; with no pending request it only
    /// clears them.
    /// </summary>
    private void CancelManualSettingsRequest()
    {
        ToolWindow? tool = _manualSettingsPendingTool;
        if (tool is not null)
        {
            tool.PropertyChanged -= ManualSettingsPendingToolChanged;
        }
        _manualSettingsPendingTool = null;
        _manualSettingsRequest = null;
    }

    private void ShowSessionsClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("sessions");

    private void ShowEncoderClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("encoder");

    private void ShowSenderClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("data-sender");

    private void ShowHexSenderClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("hex-data-sender");

    private void ShowOutputClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("output");

    private void ShowLogsClick(object? sender, RoutedEventArgs e) =>
        ShowToolWindow("log-files");

    /// <summary>
    /// Opens and activates the tool window with the given serialization id.
    /// </summary>
    private void ShowToolWindow(string serializationId)
    {
        if (_shuttingDown)
        {
            return;
        }
        ToolWindow? tool = DockSite.ToolWindows
            .FirstOrDefault(window => window.SerializationId == serializationId);
        // An unknown id is ignored.
        if (tool is null)
        {
            return;
        }
        // The tool is opened first, then activated so it gets focus.
        tool.Open();
        tool.Activate(true);
    }

    /// <summary>
    /// Restores the persisted single application theme.
    /// </summary>
    private void RestoreTheme()
    {
        try
        {
            if (File.Exists(_configuration.ThemeFilePath))
            {
                // "Light", after trimming, selects the light theme; any other file text selects
                // dark.
                Application.Current!.RequestedThemeVariant =
                    File.ReadAllText(_configuration.ThemeFilePath).Trim() == "Light"
                        ? ThemeVariant.Light
                        : ThemeVariant.Dark;
            }
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_ThemeRestoreFailed,
                    DiagnosticMessage(exception)));
        }
        // The menu checks are synchronized even when the file is missing or cannot be read.
        SynchronizeThemeMenu();
    }

    private void SynchronizeThemeMenu()
    {
        // Dark is checked for every actual variant other than Light, matching the fallback used
        // when restoring.
        this.FindControl<MenuItem>("DarkThemeMenuItem")!.SetCurrentValue(
            MenuItem.IsCheckedProperty,
            ActualThemeVariant != ThemeVariant.Light);
        this.FindControl<MenuItem>("LightThemeMenuItem")!.SetCurrentValue(
            MenuItem.IsCheckedProperty,
            ActualThemeVariant == ThemeVariant.Light);
    }

    private void ToggleThemeClick(object? sender, RoutedEventArgs e)
    {
        // Dark switches to Light; any other actual variant switches to Dark.
        ThemeVariant theme = Application.Current!.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Light
            : ThemeVariant.Dark;
        SetTheme(theme);
    }

    private void SetDarkThemeClick(object? sender, RoutedEventArgs e) =>
        SetTheme(ThemeVariant.Dark);

    private void SetLightThemeClick(object? sender, RoutedEventArgs e) =>
        SetTheme(ThemeVariant.Light);

    /// <summary>
    /// Applies and persists the application theme.
    /// </summary>
    private void SetTheme(ThemeVariant theme)
    {
        if (_shuttingDown)
        {
            return;
        }
        // The theme and menu change before the write, so a failed write is only logged and the
        // theme still applies for this session.
        Application.Current!.RequestedThemeVariant = theme;
        SynchronizeThemeMenu();
        try
        {
            // Writes the same "Light" and "Dark" strings that RestoreTheme reads back.
            AtomicFile.WriteAllText(
                _configuration.ThemeFilePath,
                theme == ThemeVariant.Light ? "Light" : "Dark",
                null);
        }
        catch (Exception exception)
        {
            _shell.Log(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Main_ThemeSaveFailed,
                    DiagnosticMessage(exception)));
        }
    }

    /// <summary>
    /// Lets the user pick a text log file and opens a preview of it.
    /// </summary>
    private async void OpenFileClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            IStorageProvider storage = StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = Strings.Main_OpenTextLogFileTitle,
                AllowMultiple = false,
            };
            IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(options);
            // A cancelled picker returns no files.
            if (files.Count == 0)
            {
                return;
            }

            using IStorageFile file = files[0];
            // If shutdown began while the picker was open, the method stops here and the using
            // declaration disposes the file.
            if (_shuttingDown)
            {
                return;
            }
            // The read uses the shared file cancellation token and stays in _fileReads from start
            // to finish, whether it succeeds or fails.
            Task<string> read = NativeFileAccess.ReadTextPreviewAsync(file, _fileCancellation.Token);
            _fileReads.Add(read);
            try
            {
                string text = await read;
                if (!_shuttingDown)
                {
                    // The document is named by the local path when one exists, otherwise by the
                    // file name.
                    _shell.OpenTextFile(file.TryGetLocalPath() ?? file.Name, text);
                }
            }
            finally
            {
                _fileReads.Remove(read);
            }
        }
        catch (Exception exception)
        {
            // Errors, including cancelled reads, are shown only when shutdown has not begun.
            if (!_shuttingDown)
            {
                await _dialogs.ErrorAsync(
                    Strings.Main_FileOpenErrorTitle,
                    DiagnosticMessage(exception));
            }
        }
    }

    private async void OpenMacrosClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_shuttingDown)
            {
                return;
            }
            // The macro editor uses the shell's macro model and is shown as a workspace dialog
            // with manual sizing.
            await _dialogs.ShowWorkspaceDialogAsync(
                new MacroEditorView(_shell.Macros),
                "PELRELOR",
                900,
                650,
                false,
                SizeToContent.Manual);
        }
        catch (Exception exception)
        {
            await ReportDialogFailureAsync(Strings.Main_MacroErrorTitle, exception);
        }
    }

    private async void OpenSettingsClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_shuttingDown)
            {
                return;
            }
            await _dialogs.ShowWorkspaceDialogAsync(
                new LocalSettingsView(
                    _shell.Customizing,
                    error => ReportDialogFailureAsync(Strings.Main_SettingsSaveErrorTitle, error)),
                "PELRELOR",
                760,
                580,
                false,
                SizeToContent.WidthAndHeight);
        }
        catch (Exception exception)
        {
            await ReportDialogFailureAsync(Strings.Main_SettingsErrorTitle, exception);
        }
    }

    private async void OpenMcpClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The MCP dialog opens only when an MCP service exists.
            if (_shuttingDown || _mcp is null)
            {
                return;
            }
            await _dialogs.ShowWorkspaceDialogAsync(
                new NativeMcpView(_mcp),
                Strings.Main_McpSettingsTitle,
                480,
                580,
                false,
                SizeToContent.Height);
        }
        catch (Exception exception)
        {
            await ReportDialogFailureAsync(Strings.Main_McpErrorTitle, exception);
        }
    }

    private async void OpenScriptClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_shuttingDown)
            {
                return;
            }
            // A cancellation caused by shutdown is swallowed; other failures are reported.
            await _scriptDocuments.OpenAsync(_fileCancellation.Token);
        }
        catch (OperationCanceledException) when (_shuttingDown)
        {
        }
        catch (Exception exception)
        {
            await ReportDialogFailureAsync(Strings.Main_CSharpTestErrorTitle, exception);
        }
    }

    /// <summary>
    /// Shows a dialog failure, falling back to the log when the error dialog fails.
    /// </summary>
    private async Task ReportDialogFailureAsync(string title, Exception exception)
    {
        // No dialog appears during shutdown. If the error dialog itself fails, that failure is
        // logged.
        if (_shuttingDown)
        {
            return;
        }
        try
        {
            await _dialogs.ErrorAsync(title, DiagnosticMessage(exception));
        }
        catch (Exception dialogException)
        {
            _shell.Log(DiagnosticMessage(dialogException));
        }
    }

    private async void OpenSshClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_shuttingDown)
            {
                return;
            }
            // The SSH view is created with the shared cancellation token before it is shown.
            NativeSshWorkspaceView view = await _sshWorkspaces.CreateAsync(_fileCancellation.Token);
            await NativeWorkspaceDialog.ShowAsync(
                _dialogs,
                view,
                Strings.Main_SshSftpWindowTitle,
                1000,
                760);
        }
        catch (OperationCanceledException) when (_shuttingDown)
        {
        }
        catch (Exception exception)
        {
            await ReportDialogFailureAsync(Strings.Main_SshSftpErrorTitle, exception);
        }
    }

    /// <summary>
    /// The binary and map commands differ only in the flag passed to OpenAnalysisFileAsync.
    /// </summary>
    private async void OpenBinaryFileClick(object? sender, RoutedEventArgs e) =>
        await OpenAnalysisFileAsync(true);

    private async void OpenMapFileClick(object? sender, RoutedEventArgs e) =>
        await OpenAnalysisFileAsync(false);
}
