/*
 * Builds an Avalonia view for a remote SSH workspace. The layout has a toolbar with a
 * connection-settings button and a user@host:port summary, a notice footer, and two tabs: one runs
 * commands and shows stdout and stderr previews, the other is an SFTP file grid with a context
 * menu and a download action. Below the tabs sit an error line and Cancel and Close buttons, all
 * bound by property name to the workspace view model set as DataContext. Connection settings open
 * through caller-supplied show and close delegates, and at most one settings view is tracked at a
 * time. DisposeAsync awaits PrepareCloseAsync, which closes any open settings view and runs the
 * optional prepareClose callback, before marking the view disposed and disposing the workspace.
 * Each async entry point caches a TaskCompletionSource task, so repeated calls while one is
 * pending share that single operation.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Contracts.Remote;
using AvaloniaBinding = Avalonia.Data.Binding;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The state fields below are plain fields with no locking. Only OpenConnectionSettingsAsync
/// explicitly verifies that it runs on the UI thread.
/// </summary>
public sealed class NativeSshWorkspaceView : UserControl, IWorkspaceDialog, IAsyncDisposable, IWorkspaceClosePreparation
{
    private readonly LocalSshWorkspaceVM _workspace;
    private readonly Func<Task>? _prepareClose;
    /// <summary>
    /// Awaited by CompleteConnectionSettingsAsync with the settings view and its owning Window.
    /// When this task completes or faults, that settings run ends.
    /// </summary>
    private readonly Func<NativeSshConnectionSettingsView, Window, Task>? _showConnectionSettings;
    /// <summary>
    /// Called only during close preparation, to close a still-open settings view before closing
    /// continues.
    /// </summary>
    private readonly Func<NativeSshConnectionSettingsView, Task>? _closeConnectionSettings;
    /// <summary>
    /// Settings view currently tracked. While it is non-null, OpenConnectionSettingsAsync refuses
    /// to start another view unless the current run is still pending.
    /// </summary>
    private NativeSshConnectionSettingsView? _connectionSettings;
    /// <summary>
    /// Task handed to callers of OpenConnectionSettingsAsync. While it is incomplete, further calls
    /// return this same task instead of opening a second view.
    /// </summary>
    private Task? _connectionSettingsTask;
    /// <summary>
    /// Cached close-preparation task. A pending or successful task is returned again, and a faulted
    /// one lets the next call start a new attempt.
    /// </summary>
    private Task? _prepareCloseTask;
    /// <summary>
    /// Set when close preparation starts and reset only if it fails. While it is set, new settings
    /// views cannot be opened.
    /// </summary>
    private bool _preparingClose;
    /// <summary>
    /// Cached disposal task. DisposeAsync decides from it and _disposed whether to reuse it or
    /// start over.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Set only after close preparation succeeds during disposal. The event handlers check it so
    /// they ignore input that arrives afterwards.
    /// </summary>
    private bool _disposed;

    public event EventHandler? CloseRequested;

    public NativeSshWorkspaceView(
        LocalSshWorkspaceVM workspace,
        Func<Task>? prepareClose = null,
        Func<NativeSshConnectionSettingsView, Window, Task>? showConnectionSettings = null,
        Func<NativeSshConnectionSettingsView, Task>? closeConnectionSettings = null)
    {
        MinWidth = 740;
        MinHeight = 680;
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _prepareClose = prepareClose;
        // The two host delegates must be supplied together or not at all. Passing only
        // showConnectionSettings throws, because a view that can be shown must also be closable
        // during close preparation.
        if ((showConnectionSettings is null) != (closeConnectionSettings is null))
        {
            throw new ArgumentException(Strings.Compile_SshSettingsHostPairRequired);
        }

        _showConnectionSettings = showConnectionSettings;
        _closeConnectionSettings = closeConnectionSettings;
        // Every relative AvaloniaBinding created below resolves against this DataContext, so the
        // property names must match the workspace view model.
        DataContext = workspace;
        // Row 0 holds the toolbar, row 2 the notice, row 3 the tabs, row 4 the error text and row
        // 5 the buttons.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse("30,Auto,Auto,*,Auto,Auto"), RowSpacing = 2 };
        var toolbar = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"), ColumnSpacing = 5, Margin = new(3, 0) };
        var settings = ViewFactory.ToolbarButton(Strings.Compile_SshConnectionSettings, "Settings");
        settings.Name = "SshConnectionSettingsButton";
        // Without host delegates the button stays disabled for good. Otherwise its enablement
        // follows CanOperate.
        if (_showConnectionSettings is null)
        {
            settings.IsEnabled = false;
        }
        else
        {
            settings.Bind(InputElement.IsEnabledProperty, new AvaloniaBinding("CanOperate"));
        }
        // The task is discarded, but ObserveConnectionSettingsAsync catches every exception and
        // reports it, so failures are not lost.
        settings.Click += (_, _) => _ = ObserveConnectionSettingsAsync();
        toolbar.Children.Add(settings);
        var endpoint = new TextBlock { Name = "SshEndpointSummary", TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        endpoint.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Bindings = { new AvaloniaBinding("UserName"), new AvaloniaBinding("Host"), new AvaloniaBinding("Port") },
            Converter = new FuncMultiValueConverter<object?, string>(values =>
            {
                // The converter expects exactly three values in binding order. For UserName "u",
                // Host "h" and Port 22 it yields "u@h:22", and any other count yields an empty
                // string.
                var items = values.ToArray();
                return items.Length == 3 ? $"{items[0]}@{items[1]}:{items[2]}" : string.Empty;
            })
        });
        // The tooltip is bound to the block's own Text, so the full endpoint stays readable when
        // the text is trimmed with an ellipsis.
        endpoint.Bind(ToolTip.TipProperty, new AvaloniaBinding("Text") { Source = endpoint });
        Grid.SetColumn(endpoint, 1);
        toolbar.Children.Add(endpoint);
        var toolbarBorder = new Border { Name = "SshToolbar", Child = toolbar };
        toolbarBorder.Classes.Add("toolbar");
        root.Children.Add(toolbarBorder);

        var capability = new TextBlock
        {
            Name = "SshCapabilityText",
            Text = Strings.Compile_SshCapabilityNotice,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The notice text is fixed, so its tooltip is set once rather than bound.
        ToolTip.SetTip(capability, capability.Text);
        var capabilityContent = new DockPanel();
        var capabilityIcon = WorkspaceDesign.Icon("Information");
        capabilityIcon.Name = "SshCapabilityIcon";
        capabilityIcon.Margin = new(0, 0, 5, 0);
        DockPanel.SetDock(capabilityIcon, Dock.Left);
        capabilityContent.Children.Add(capabilityIcon);
        capabilityContent.Children.Add(capability);
        var notice = new RibbonFooterControl
        {
            Name = "SshCapabilityNotice",
            Kind = RibbonFooterKind.CommandBar,
            Content = capabilityContent
        };
        WorkspaceDesign.UseResource(notice, BackgroundProperty, "PelrelorWarningFooterBrush");
        ToolTip.SetTip(notice, capability.Text);
        Grid.SetRow(notice, 2);
        root.Children.Add(notice);

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = Strings.Compile_SshCommandsTab, Content = CommandPanel(workspace) });
        tabs.Items.Add(new TabItem { Header = Strings.Compile_SftpFilesTab, Content = FilesPanel(workspace) });
        Grid.SetRow(tabs, 3);
        root.Children.Add(tabs);

        // The Text helper adds the "muted" class, which is swapped for "error" here. The
        // visibility binding hides the block whenever ErrorText is null or empty.
        var errorText = Text(nameof(LocalSshWorkspaceVM.ErrorText));
        errorText.Classes.Remove("muted");
        errorText.Classes.Add("error");
        errorText.MaxLines = 2;
        errorText.TextTrimming = TextTrimming.CharacterEllipsis;
        errorText.Bind(ToolTip.TipProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.ErrorText)));
        errorText.Bind(IsVisibleProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.ErrorText)) { Converter = StringConverters.IsNotNullOrEmpty });
        errorText.Margin = new(4, 1);
        Grid.SetRow(errorText, 4);
        root.Children.Add(errorText);

        var commands = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(4) };
        // Enablement and execution come from the bound CancelCommand.
        commands.Children.Add(CommandButton(Strings.Compile_SshCancelOperation, nameof(LocalSshWorkspaceVM.CancelCommand)));
        var close = new Button
        {
            Content = PELRELOR.ViewModel.Properties.Resource.Close,
            MinWidth = 80,
            MinHeight = 28,
            Padding = new(10, 4)
        };
        close.Classes.Add("secondary");
        // Close only raises CloseRequested. It does not prepare the close or dispose anything
        // itself.
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        commands.Children.Add(close);
        Grid.SetRow(commands, 5);
        root.Children.Add(commands);
        Content = root;
    }

    /// <summary>
    /// Arranges four rows: the command editor with its Run button, the output-limit notice, the
    /// stdout and stderr cards side by side, and the exit text.
    /// </summary>
    private Control CommandPanel(LocalSshWorkspaceVM workspace)
    {
        var panel = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto"), RowSpacing = 3, Margin = new(0, 2) };
        var commandRow = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 8 };
        // A NaN width leaves the editor unsized, so it fills the star column. Input is capped at
        // 8192 characters.
        var command = Editor(nameof(LocalSshWorkspaceVM.CommandText), Strings.Compile_SshCommandPlaceholder, double.NaN, 8192);
        command.AcceptsReturn = true;
        command.MinHeight = 72;
        command.MaxHeight = 140;
        command.Classes.Add("code-editor");
        ScrollViewer.SetVerticalScrollBarVisibility(command, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(command, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        commandRow.Children.Add(command);
        var run = CommandButton(Strings.Compile_SshRunCommand, nameof(LocalSshWorkspaceVM.ExecuteCommand));
        run.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(run, 1);
        commandRow.Children.Add(run);
        panel.Children.Add(commandRow);

        var outputs = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,*"), ColumnSpacing = 4, Margin = new(0, 2) };
        outputs.Children.Add(OutputCard(nameof(LocalSshWorkspaceVM.StandardOutputPreview), "stdout", Strings.Compile_SshStandardOutputTitle));
        var errorOutput = OutputCard(nameof(LocalSshWorkspaceVM.StandardErrorPreview), "stderr", Strings.Compile_SshStandardErrorTitle);
        Grid.SetColumn(errorOutput, 1);
        outputs.Children.Add(errorOutput);
        var limitNotice = new TextBlock { Text = Strings.Compile_SshOutputLimitNotice, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        limitNotice.Classes.Add("muted");
        ToolTip.SetTip(limitNotice, limitNotice.Text);
        Grid.SetRow(limitNotice, 1);
        panel.Children.Add(limitNotice);
        Grid.SetRow(outputs, 2);
        panel.Children.Add(outputs);

        // The full exit text is also bound to the tooltip, because the single line may be trimmed.
        var exit = Text(nameof(LocalSshWorkspaceVM.ExitText));
        exit.TextWrapping = TextWrapping.NoWrap;
        exit.TextTrimming = TextTrimming.CharacterEllipsis;
        exit.Bind(ToolTip.TipProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.ExitText)));
        Grid.SetRow(exit, 3);
        panel.Children.Add(exit);
        return panel;
    }

    /// <summary>
    /// Arranges three rows: the remote path editor, the file grid with its context menu and input
    /// handlers, and the status lines for truncation and the last download.
    /// </summary>
    private Control FilesPanel(LocalSshWorkspaceVM workspace)
    {
        var panel = new Grid { Name = "SftpFilesPanel", RowDefinitions = RowDefinitions.Parse("Auto,*,Auto") };
        var remotePath = Editor(nameof(LocalSshWorkspaceVM.RemoteDirectory), Strings.Compile_SftpRemoteDirectoryPlaceholder, double.NaN, 4096);
        remotePath.Name = "SftpRemotePath";
        remotePath.Margin = new(6, 0, 0, 3);
        // Enter in the path box invokes RefreshCommand through the command instance itself, so it
        // obeys that command's CanExecute.
        remotePath.KeyBindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.Enter),
            Command = workspace.RefreshCommand
        });
        panel.Children.Add(remotePath);

        // The menu gets the workspace as an explicit DataContext, and the download binding names
        // the workspace as its Source, so neither depends on inherited context.
        var operations = new ContextMenu { Name = "SftpContextMenu", DataContext = workspace };
        operations.Items.Add(new MenuItem { Name = "SftpRefreshMenu", Header = Strings.Compile_SftpRefreshList, Command = workspace.RefreshCommand });
        operations.Items.Add(new MenuItem { Name = "SftpParentMenu", Header = Strings.Compile_SftpParentDirectory, Command = workspace.ParentDirectoryCommand });
        operations.Items.Add(new MenuItem { Name = "SftpOpenDirectoryMenu", Header = Strings.Compile_SftpOpenSelectedDirectory, Command = workspace.OpenDirectoryCommand });
        // Download is handled by a Click handler rather than a command. Its enablement is bound to
        // CanDownload.
        var download = new MenuItem { Name = "SftpDownloadMenu", Header = Strings.Compile_SftpDownloadSelectedFile };
        download.Bind(InputElement.IsEnabledProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.CanDownload)) { Source = workspace });
        download.Click += async (_, _) =>
        {
            // The selection is captured before awaiting the picker, so a change made while the
            // dialog is open can be detected afterwards.
            var selected = workspace.SelectedEntry;
            if (_disposed || !workspace.CanDownload || selected is null)
            {
                return;
            }

            try
            {
                // A missing storage provider throws. The catch below turns that exception into a
                // reported error.
                var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider
                    ?? throw new InvalidOperationException(Strings.Compile_SftpSavePickerUnavailable);
                // The picked storage file is disposed when the handler exits.
                using var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = Strings.Compile_SftpSaveDialogTitle,
                    ShowOverwritePrompt = true,
                    SuggestedFileName = System.IO.Path.GetFileName(selected.Name.Replace('\\', '/'))
                });
                // A dismissed picker gives null. The view may also have been disposed while the
                // dialog was open.
                if (_disposed || result is null)
                {
                    return;
                }
                // Throwing here reports an error instead of downloading an entry the user did not
                // pick.
                if (selected != workspace.SelectedEntry)
                {
                    throw new InvalidOperationException(Strings.Compile_SftpSelectionChanged);
                }

                // Storage locations without a local file path throw here and are reported as
                // errors.
                await workspace.DownloadSelectedAsync(
                    result.TryGetLocalPath() ?? throw new InvalidOperationException(Strings.Compile_SftpLocalPathRequired));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // After disposal, errors are dropped instead of being reported to the workspace.
                if (!_disposed)
                {
                    workspace.ReportLocalSelectionError(exception.Message);
                }
            }
        };
        operations.Items.Add(download);

        // FrozenColumnCount 1 starts with the name column pinned. Although selection mode is
        // Extended, only SelectedItem is bound.
        var rows = new DataGrid
        {
            Name = "SftpFiles",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserSortColumns = true,
            CanUserResizeColumns = true,
            CanUserReorderColumns = false,
            FrozenColumnCount = 1,
            RowHeight = 24,
            FontSize = 12,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            BorderThickness = new(1)
        };
        // The name column uses a custom header that carries the pin toggle. It sorts by Name.
        rows.Columns.Add(new DataGridTemplateColumn
        {
            Header = Strings.Ui_SftpColumnName,
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinWidth = 160,
            SortMemberPath = nameof(SftpEntrySnapshot.Name),
            HeaderTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<object?>(
                (header, _) => FileNameHeader(rows, header)),
            CellTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<SftpEntrySnapshot?>(
                (entry, _) => FileRow(entry))
        });
        rows.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Ui_SftpColumnSize,
            Width = DataGridLength.Auto,
            Binding = new AvaloniaBinding(nameof(SftpEntrySnapshot.Length)) { StringFormat = "{0:N0}" }
        });
        rows.Columns.Add(new DataGridTextColumn
        {
            Header = Strings.Ui_SftpColumnModified,
            Width = DataGridLength.Auto,
            Binding = new AvaloniaBinding(nameof(SftpEntrySnapshot.LastWriteTimeUtc)) { StringFormat = "{0:yyyy-MM-dd HH:mm:ss} UTC" }
        });
        rows.Bind(DataGrid.ItemsSourceProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.Entries)));
        // The two-way binding lets the right-click and double-tap handlers push a row into
        // SelectedEntry by setting SelectedItem.
        rows.Bind(DataGrid.SelectedItemProperty, TwoWay(nameof(LocalSshWorkspaceVM.SelectedEntry)));
        rows.Bind(IsEnabledProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.CanOperate)));
        WorkspaceDesign.UseResource(rows, BorderBrushProperty, "PelrelorBorderBrush");
        rows.ContextMenu = operations;
        AutomationProperties.SetHelpText(rows, string.Format(
            CultureInfo.CurrentCulture,
            Strings.Compile_SftpFilesHelpText,
            CommandKeys.ContextMenuWays(Strings.Compile_SftpRightButton),
            CommandKeys.EnterWithRo));

        // Walks from an event source up to its DataGridRow. It returns the row's entry only if
        // that same instance is still in workspace.Entries, so rows left over from an older
        // listing yield null.
        SftpEntrySnapshot? EntryAt(object? source)
        {
            if (source is not Visual visual)
            {
                return null;
            }

            var row = visual as DataGridRow ?? visual.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
            if (row?.DataContext is not SftpEntrySnapshot entry
                || !workspace.Entries.Any(current => ReferenceEquals(current, entry)))
            {
                return null;
            }

            return entry;
        }

        // Runs in the tunnel phase, so a right press selects the row under the pointer before the
        // context menu opens for it.
        rows.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>((source, args) =>
        {
            if (_disposed || !workspace.CanOperate)
            {
                return;
            }

            if (args.GetCurrentPoint(rows).Properties.IsRightButtonPressed
                && EntryAt(args.Source) is { } entry)
            {
                rows.SetCurrentValue(DataGrid.SelectedItemProperty, entry);
            }
        }), RoutingStrategies.Tunnel, handledEventsToo: false);
        // Only an unmodified double tap on a directory opens it. If the event source does not
        // resolve to a row, the element hit-tested at the pointer position is tried instead.
        rows.DoubleTapped += (_, args) =>
        {
            if (_disposed || !workspace.CanOperate || args.KeyModifiers != KeyModifiers.None)
            {
                return;
            }

            var entry = EntryAt(args.Source) ?? EntryAt(rows.InputHitTest(args.GetPosition(rows)));
            if (entry is null || !entry.IsDirectory)
            {
                return;
            }

            // The selection is set before CanExecute and Execute are called with a null parameter,
            // so command state driven by the SelectedEntry binding is already updated.
            rows.SetCurrentValue(DataGrid.SelectedItemProperty, entry);
            if (!workspace.OpenDirectoryCommand.CanExecute(null))
            {
                return;
            }

            workspace.OpenDirectoryCommand.Execute(null);
            args.Handled = true;
        };
        // Enter is intercepted in the tunnel phase, before the grid's own key handling. It is
        // accepted only when the source is a live row or the grid itself.
        rows.AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>((source, args) =>
        {
            if (_disposed || args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None
                || (EntryAt(args.Source) is null && !ReferenceEquals(args.Source, rows))
                || !workspace.OpenDirectoryCommand.CanExecute(null))
            {
                return;
            }

            workspace.OpenDirectoryCommand.Execute(null);
            args.Handled = true;
        }), RoutingStrategies.Tunnel, handledEventsToo: false);
        // This is a Shift+F10 fallback. It does nothing when the platform's context-menu gestures
        // already match the key, which avoids opening the menu twice.
        rows.KeyUp += (_, args) =>
        {
            if (_disposed || args.Handled || args.Key != Key.F10 || args.KeyModifiers != KeyModifiers.Shift)
            {
                return;
            }

            if (rows.GetPlatformSettings()?.HotkeyConfiguration.OpenContextMenu.Any(gesture => gesture.Matches(args)) == true)
            {
                return;
            }

            // The context request is raised on the grid. The key is marked handled only if some
            // listener handled that request.
            var requested = new ContextRequestedEventArgs();
            rows.RaiseEvent(requested);
            if (requested.Handled)
            {
                args.Handled = true;
            }
        };
        // Opening is cancelled once the view or the workspace is disposed, or when the grid has
        // left the visual tree.
        operations.Opening += (_, args) =>
        {
            if (_disposed || workspace.IsDisposed || !rows.IsAttachedToVisualTree())
            {
                args.Cancel = true;
            }
        };
        // The menu is closed on detach, so a popup does not outlive its grid.
        rows.DetachedFromVisualTree += (_, _) => operations.Close();
        Grid.SetRow(rows, 1);
        panel.Children.Add(rows);

        var status = new StackPanel { Spacing = 4 };
        var truncated = new TextBlock { Text = Strings.Compile_SftpListingTruncated, TextWrapping = TextWrapping.Wrap };
        truncated.Classes.Add("muted");
        truncated.Bind(IsVisibleProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.ListingWasTruncated)));
        status.Children.Add(truncated);
        // Visible only while LastDownloadText is non-empty.
        var downloaded = Text(nameof(LocalSshWorkspaceVM.LastDownloadText));
        downloaded.Bind(IsVisibleProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.LastDownloadText)) { Converter = StringConverters.IsNotNullOrEmpty });
        status.Children.Add(downloaded);
        Grid.SetRow(status, 2);
        panel.Children.Add(status);
        return panel;
    }

    /// <summary>
    /// Builds the name column header: a pin button docked right of the header text that toggles
    /// freezing of the first column.
    /// </summary>
    private static Control FileNameHeader(DataGrid files, object? header)
    {
        var panel = new DockPanel();
        var pin = new Button
        {
            Name = "SftpFileNamePin",
            Content = string.Empty,
            Padding = new(1),
            MinHeight = 0,
            MinWidth = 0,
            Margin = new(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true
        };
        WorkspaceDesign.UseResource(pin, StyledElement.ThemeProperty,
            ControlThemeKind.ButtonText.ToResourceKey());
        // Derives the glyph, tooltip and automation name from FrozenColumnCount. Any count above 0
        // counts as pinned.
        void Refresh()
        {
            var pinned = files.FrozenColumnCount > 0;
            WorkspaceDesign.UseResource(pin, ContentControl.ContentTemplateProperty,
                (pinned ? GlyphTemplateKind.UnpinItem : GlyphTemplateKind.PinItem).ToResourceKey());
            var tooltip = pinned
                ? Strings.Compile_UnpinFirstColumn
                : Strings.Compile_PinFirstColumn;
            ToolTip.SetTip(pin, tooltip);
            AutomationProperties.SetName(pin, tooltip);
        }
        // A handler is created on each attach and removed on detach, so the grid holds no
        // reference to a header that has left the tree.
        EventHandler<AvaloniaPropertyChangedEventArgs>? changed = null;
        pin.AttachedToVisualTree += (_, _) =>
        {
            changed = (_, args) =>
            {
                if (args.Property == DataGrid.FrozenColumnCountProperty)
                {
                    Refresh();
                }
            };
            files.PropertyChanged += changed;
            Refresh();
        };
        pin.DetachedFromVisualTree += (_, _) =>
        {
            if (changed is not null)
            {
                files.PropertyChanged -= changed;
            }
        };
        pin.Click += (_, args) =>
        {
            // DataGrid freezing is column-index based, not a native pinned-column attribute.
            if (files.FrozenColumnCount == 0)
            {
                // Freezing covers leading display positions, so before pinning, the name column is
                // moved back to display index 0.
                files.Columns[0].DisplayIndex = 0;
            }
            // Toggles between 1 and 0. The resulting property change runs Refresh through the
            // attached handler.
            files.SetCurrentValue(DataGrid.FrozenColumnCountProperty,
                files.FrozenColumnCount > 0 ? 0 : 1);
            args.Handled = true;
        };
        // Runs once before the button is attached, so the tooltip and automation name exist
        // immediately.
        Refresh();
        DockPanel.SetDock(pin, Dock.Right);
        panel.Children.Add(pin);
        panel.Children.Add(new TextBlock
        {
            Text = header?.ToString(),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Builds a read-only, non-wrapping code box bound one-way to the given property. The label
    /// appears as placeholder text while the value is empty.
    /// </summary>
    private static Control Output(string property, string label)
    {
        var editor = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, PlaceholderText = label };
        editor.Classes.Add("code-editor");
        ScrollViewer.SetHorizontalScrollBarVisibility(editor, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(editor, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        editor.Bind(TextBox.TextProperty, new AvaloniaBinding(property));
        return editor;
    }

    /// <summary>
    /// Wraps an output box under a title label inside a themed border.
    /// </summary>
    private static Control OutputCard(string property, string label, string title)
    {
        var split = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 6 };
        split.Children.Add(WorkspaceDesign.Text(title, "label"));
        var editor = Output(property, label);
        Grid.SetRow(editor, 1);
        split.Children.Add(editor);
        var border = new Border { Child = split, Padding = new(3), BorderThickness = new(1) };
        WorkspaceDesign.UseResource(border, Border.BorderBrushProperty, "PelrelorBorderBrush");
        return border;
    }

    /// <summary>
    /// All editors bind text two-way and are disabled whenever CanOperate is false. Setting
    /// password masks the input with a bullet character.
    /// </summary>
    private static TextBox Editor(string property, string watermark, double width, int maximumLength, bool password = false)
    {
        var editor = new TextBox { PlaceholderText = watermark, Width = width, MaxLength = maximumLength, Margin = new(0, 2, 8, 2) };
        if (password)
        {
            editor.PasswordChar = '●';
        }
        editor.Bind(TextBox.TextProperty, TwoWay(property));
        editor.Bind(IsEnabledProperty, new AvaloniaBinding(nameof(LocalSshWorkspaceVM.CanOperate)));
        return editor;
    }

    /// <summary>
    /// Creates a wrapping muted text block bound to the given property. Callers adjust the wrapping
    /// and classes afterwards.
    /// </summary>
    private static TextBlock Text(string property)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new AvaloniaBinding(property));
        return text;
    }

    /// <summary>
    /// The button's command is bound by property name, so the view model's command controls both
    /// enablement and execution.
    /// </summary>
    private static Button CommandButton(string label, string property)
    {
        var button = new Button { Content = label, Margin = new(0, 2, 8, 2), MinHeight = 26, Padding = new(7, 2), FontSize = 12 };
        button.Classes.Add("secondary");
        button.Bind(Button.CommandProperty, new AvaloniaBinding(property));
        return button;
    }

    /// <summary>
    /// Clears the editor's margin so it lines up under its label in the stack.
    /// </summary>
    private static Control Field(string title, Control editor)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(WorkspaceDesign.Text(title, "label"));
        editor.Margin = default;
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// A null entry yields an empty block. Otherwise the tooltip shows the full path on one line,
    /// then the kind, link marker, byte size and UTC timestamp on the next.
    /// </summary>
    private static Control FileRow(SftpEntrySnapshot? entry)
    {
        if (entry is null)
        {
            return new TextBlock();
        }

        var text = WorkspaceDesign.Text(entry.Name, "label");
        text.Name = "SftpFileNameText";
        text.Margin = new(4, 1);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(text, $"{entry.FullPath}\n{(entry.IsDirectory ? Strings.Ui_SftpKindFolder : Strings.Ui_SftpKindFile)}{(entry.IsSymbolicLink ? " " + Strings.Ui_SftpKindLink : "")} · {entry.Length:N0} B · {entry.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss} UTC");
        return text;
    }

    private static AvaloniaBinding TwoWay(string path) => new(path) { Mode = BindingMode.TwoWay };

    /// <summary>
    /// Loads nothing. It only rejects calls after disposal or when cancellation has already been
    /// requested.
    /// </summary>
    public Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The checks run in order: UI thread, disposal, closing in progress, pending run reuse, a
    /// previous view still tracked, host delegates present, then a visible owner Window.
    /// </summary>
    public Task OpenConnectionSettingsAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed || _workspace.IsDisposed, this);
        if (_preparingClose)
        {
            throw new InvalidOperationException(Strings.Compile_SshSettingsWhileClosing);
        }

        // A pending run is shared, so double-clicking Settings returns the same task instead of
        // opening a second view.
        var active = _connectionSettingsTask;
        if (active is { IsCompleted: false })
        {
            return active;
        }

        // A completed run whose view is still tracked means its window was still live when the run
        // finished. A new view is refused until that reference is cleared.
        if (_connectionSettings is not null)
        {
            throw new InvalidOperationException(Strings.Compile_SshPreviousSettingsClosing);
        }

        if (_showConnectionSettings is null || _closeConnectionSettings is null)
        {
            throw new InvalidOperationException(Strings.Compile_SshSettingsHostMissing);
        }

        // The show delegate needs a visible Window owner, so a view hosted in any other top level,
        // or in a hidden window, throws.
        if (TopLevel.GetTopLevel(this) is not Window owner || !owner.IsVisible)
        {
            throw new InvalidOperationException(Strings.Compile_SshSettingsNeedVisibleWindow);
        }

        // Continuations run asynchronously, so callers awaiting this task do not resume inline
        // inside CompleteConnectionSettingsAsync.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var settings = new NativeSshConnectionSettingsView(_workspace);
        // Both fields are set before the run starts, so calls made while it runs see the pending
        // task and the tracked view.
        _connectionSettings = settings;
        _connectionSettingsTask = completion.Task;
        _ = CompleteConnectionSettingsAsync(settings, owner, completion);
        return completion.Task;
    }

    private async Task CompleteConnectionSettingsAsync(
        NativeSshConnectionSettingsView settings,
        Window owner,
        TaskCompletionSource completion)
    {
        // Errors from showing and from disposing are collected. Disposal runs even when showing
        // failed.
        var errors = new System.Collections.Generic.List<Exception>();
        try
        {
            await _showConnectionSettings!(settings, owner);
        }
        catch (Exception exception)
        {
            errors.Add(exception);
        }

        try
        {
            await settings.DisposeAsync();
        }
        catch (Exception exception)
        {
            // Deduplicated by reference, so an exception thrown by both steps is reported once.
            if (!errors.Any(existing => ReferenceEquals(existing, exception)))
            {
                errors.Add(exception);
            }
        }

        // The tracked view is cleared only when it no longer sits in a Window with a live platform
        // implementation and is still the tracked instance. Otherwise it stays tracked for close
        // preparation to clear.
        if (TopLevel.GetTopLevel(settings) is not Window { PlatformImpl: not null } && ReferenceEquals(_connectionSettings, settings))
        {
            _connectionSettings = null;
        }

        if (errors.Count == 0)
        {
            completion.TrySetResult();
        }
        else
        {
            // A single error is rethrown as is. Two errors are wrapped in an AggregateException.
            completion.TrySetException(errors.Count == 1
                ? errors[0]
                : new AggregateException(Strings.Compile_SshSettingsRunCleanupFailed, errors));
        }
    }

    /// <summary>
    /// Turns every settings failure into a workspace error message, unless the view or the
    /// workspace is already disposed.
    /// </summary>
    private async Task ObserveConnectionSettingsAsync()
    {
        try
        {
            await OpenConnectionSettingsAsync();
        }
        catch (Exception exception)
        {
            if (!_disposed && !_workspace.IsDisposed)
            {
                _workspace.ReportLocalSelectionError(exception.Message);
            }
        }
    }

    /// <summary>
    /// A pending or successful preparation is returned again. A faulted one falls through, so a
    /// retry starts fresh.
    /// </summary>
    public Task PrepareCloseAsync()
    {
        var active = _prepareCloseTask;
        if (active is { IsCompleted: false })
        {
            return active;
        }
        if (_prepareCloseTask is { IsCompletedSuccessfully: true } completed)
        {
            return completed;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _prepareCloseTask = completion.Task;
        // Set before the work starts, so OpenConnectionSettingsAsync rejects new views for the
        // whole preparation.
        _preparingClose = true;
        _ = CompleteClosePreparationAsync(completion);
        return completion.Task;
    }

    private async Task CompleteClosePreparationAsync(TaskCompletionSource completion)
    {
        try
        {
            // An open settings view is closed through the host delegate, then its run task is
            // awaited so its disposal has finished. A faulted run therefore fails close
            // preparation too.
            var settings = _connectionSettings;
            if (settings is not null)
            {
                await _closeConnectionSettings!(settings);
                var settingsTask = _connectionSettingsTask;
                if (settingsTask is not null)
                {
                    await settingsTask;
                }

                if (ReferenceEquals(_connectionSettings, settings))
                {
                    _connectionSettings = null;
                }
            }
            // The caller's callback runs last, after any settings view has been dealt with.
            if (_prepareClose is not null)
            {
                await _prepareClose();
            }
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            // The flag is reset so settings can be opened again and a later PrepareCloseAsync can
            // retry.
            _preparingClose = false;
            completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// The cached task is returned while it is pending or once _disposed is set. If an earlier
    /// attempt failed before _disposed was set, meaning close preparation failed, a new attempt
    /// starts.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposeTask is not null && (!_disposeTask.IsCompleted || _disposed))
        {
            return new ValueTask(_disposeTask);
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        _ = CompleteDisposalAsync(completion);
        return new ValueTask(completion.Task);
    }

    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            // If preparation throws, _disposed stays false and the view stays usable, so
            // DisposeAsync can be retried.
            await PrepareCloseAsync();
            _disposed = true;
            // Subscribers are dropped once disposal is committed, before the workspace itself is
            // disposed.
            CloseRequested = null;
            await _workspace.DisposeAsync();
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
    }
}
