/*
 * Builds the visual content for whichever workspace document is the DataContext: a welcome page, a
 * dedicated binary, map or diff view, or a transcript layout with toolbar, notice strip, readout
 * area and error strip. For connection documents it creates a text and a hex monitor editor, plus
 * an optional lower split pane with its own pair, and implements IWorkspaceMonitorPresentation so
 * the document can ask it to select or annotate ranges. Every DataContext change runs Rebuild,
 * which first tears down the previous editors, decorations, font bindings and event subscriptions.
 * Attaching to the visual tree registers the view with the document and subscribes to its changes,
 * and detaching undoes both. Focus, the last seen hex mode, the metadata reset generation and the
 * font override are shared by the handlers that keep both panes in step.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System.ComponentModel;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel.Control;
using PELRELOR.Contracts.Control;
using PELRELOR.Common.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Hosts one workspace document and, for connections, acts as that document's monitor presentation,
/// choosing between the primary and lower pane editors by the focus last seen.
/// </summary>
public sealed class WorkspaceDocumentView : UserControl, IWorkspaceMonitorPresentation
{
    /// <summary>
    /// Set only when Rebuild creates monitor editors for a connection document and null otherwise;
    /// registration, subscriptions and every monitor request check against it.
    /// </summary>
    private WorkspaceDocumentVM? _monitorDocument;
    /// <summary>
    /// Primary pane editors; both must stay attached for the presentation to count as available,
    /// even while only one of them is visible.
    /// </summary>
    private PelrelorTextEditor? _monitorTextReadout;
    private PelrelorTextEditor? _monitorHexReadout;
    /// <summary>
    /// Wrappers for the read-only readouts of non-connection documents; they are disposed and
    /// cleared at the start of each Rebuild.
    /// </summary>
    private readonly List<WpfTranscriptReadout> _transcriptReadouts = [];
    /// <summary>
    /// Every editor made by MonitorEditor, primary and lower pane alike; font changes are applied
    /// to all of them and Rebuild disposes them.
    /// </summary>
    private readonly List<PelrelorTextEditor> _nativeEditors = [];
    /// <summary>
    /// Appearance, colorizer, raw-detail and margin helpers attached to monitor editors; each is
    /// disposed in DisposeAdvancedMonitor.
    /// </summary>
    private readonly List<IDisposable> _monitorDecorations = [];
    /// <summary>
    /// Raw-detail helper per editor, looked up by the raw-detail button and invalidated as a group
    /// by MetadataChanged.
    /// </summary>
    private readonly Dictionary<PelrelorTextEditor, MonitorRawDetails> _rawDetails = [];
    /// <summary>
    /// Dynamic resource font bindings per editor, kept so they can be disposed once the user picks
    /// an explicit font.
    /// </summary>
    private readonly Dictionary<PelrelorTextEditor, IDisposable> _monitorFontBindings = [];
    /// <summary>
    /// Lower pane editors, created lazily by EnsureSecondaryEditors the first time the split is
    /// turned on.
    /// </summary>
    private PelrelorTextEditor? _secondaryText;
    private PelrelorTextEditor? _secondaryHex;
    /// <summary>
    /// True while the focus last went to a lower pane editor; MonitorEditorFor honours it only
    /// while the split is shown.
    /// </summary>
    private bool _secondaryActive;
    /// <summary>
    /// Guards ConnectAdvancedMonitor and DisconnectAdvancedMonitor so document events are
    /// subscribed at most once.
    /// </summary>
    private bool _advancedSubscribed;
    /// <summary>
    /// ShowHex as last seen by this view, compared with the current value to tell a real toggle
    /// from a repeated notification.
    /// </summary>
    private bool _lastHex;
    /// <summary>
    /// Reset generation of the monitor metadata at the last MetadataChanged call, used to tell a
    /// full reset from an ordinary update.
    /// </summary>
    private long _metadataResetGeneration;
    /// <summary>
    /// Set only for the duration of SetMonitorModeForRequest so AdvancedMonitorChanged can skip
    /// remapping the caret for that mode switch.
    /// </summary>
    private WorkspaceDocumentVM? _explicitNavigationDocument;
    private Grid? _monitorSplit;
    private Grid? _secondaryContainer;
    private GridSplitter? _monitorSplitter;
    /// <summary>
    /// Font chosen in the appearance flyout; while set, new monitor editors take it directly
    /// instead of binding to the code font resource.
    /// </summary>
    private FontFamily? _monitorFontOverride;

    public WorkspaceDocumentView()
    {
        // Any DataContext change, including to null, discards the old layout and builds a new one.
        DataContextChanged += (_, _) => Rebuild();
        AttachedToVisualTree += (_, _) =>
        {
            // Both calls check that the view is attached, so what Rebuild did before attachment is
            // completed here.
            RegisterMonitorPresentation();
            ConnectAdvancedMonitor();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unregisters from the document so it stops routing select and annotate requests here
            // while the view is off screen.
            _monitorDocument?.DetachMonitorPresentation(this);
            DisconnectAdvancedMonitor();
        };
    }

    /// <summary>
    /// Registers only when the monitor document is live, is a connection, is still the DataContext
    /// and the view is attached; otherwise nothing happens.
    /// </summary>
    private void RegisterMonitorPresentation()
    {
        if (_monitorDocument is { IsDisposed: false, IsConnection: true } document
            && DataContext == document
            && this.IsAttachedToVisualTree())
            document.AttachMonitorPresentation(this);
    }

    /// <summary>
    /// Available only when this view still shows the same live document, is effectively visible and
    /// both primary monitor editors are attached.
    /// </summary>
    bool IWorkspaceMonitorPresentation.IsAvailable(WorkspaceDocumentVM document)
    {
        return _monitorDocument == document && DataContext == document && !document.IsDisposed
            && this.IsAttachedToVisualTree() && IsEffectivelyVisible && _monitorTextReadout is { } textReadout
            && textReadout.IsAttachedToVisualTree() && _monitorHexReadout is { } hexReadout
            && hexReadout.IsAttachedToVisualTree();
    }

    /// <summary>
    /// Switches to the requested mode, selects the range and scrolls it into view, returning true
    /// only if the final selection is exactly offset to offset plus length, for example 10 and 4
    /// give 10 to 14.
    /// </summary>
    bool IWorkspaceMonitorPresentation.TrySelect(WorkspaceDocumentVM document, bool hex, int offset, int length, string expectedSnapshot)
    {
        // The editor is chosen before the mode switch; MonitorEditorFor depends on pane focus and
        // split state, not on ShowHex, so the choice holds across it.
        var editor = MonitorEditorFor(hex);
        if (editor is null || !Matches()) return false;
        // Goes through SetMonitorModeForRequest so the requested offsets are used as given rather
        // than a caret position remapped from the other mode.
        SetMonitorModeForRequest(document, hex);
        if (!Matches() || !editor.IsEffectivelyVisible) return false;
        // Matches is handed to TrySelectRange as well, so the same consistency check is available
        // to the selection step.
        if (!editor.TrySelectRange(offset, length, Matches)) return false;
        editor.RevealSelection();
        return Matches() && editor.SelectionStart == offset && editor.SelectionEnd == offset + length;

        // Fails if availability or the chosen editor changed, or if either the editor text or the
        // document transcript for that mode differs ordinally from the caller's snapshot, so
        // output that arrived after the request rejects the selection.
        bool Matches() => editor is not null && ((IWorkspaceMonitorPresentation)this).IsAvailable(document)
            && editor.DataContext == document && editor == MonitorEditorFor(hex)
            && string.Equals(editor.Text, expectedSnapshot, StringComparison.Ordinal)
            && string.Equals(hex ? document.HexTranscript : document.Transcript, expectedSnapshot, StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies a bookmark or input-marker action to the editor for the requested mode and converts
    /// the resulting offset to line and column; any change to the view or its data during the call
    /// throws instead of returning a stale result.
    /// </summary>
    SerialMonitorSelection? IWorkspaceMonitorPresentation.Annotate(WorkspaceDocumentVM document, string kind, string action, bool hex, int? offset, int? length)
    {
        var editor = MonitorEditorFor(hex);
        if (editor is null || !((IWorkspaceMonitorPresentation)this).IsAvailable(document)) throw new InvalidOperationException(Strings.Work_MonitorUnavailable);
        var buffer = hex ? document.HexBuffer : document.TextBuffer;
        // The editor must already show the current buffer contents before the request starts.
        if (!editor.IsBufferCurrent(buffer)) throw new InvalidOperationException(Strings.Work_MonitorDataNotApplied);
        // Both versions are captured before the mode switch, so output that arrives during the
        // switch or during annotation makes Matches fail.
        var version = buffer.Version;
        var nativeVersion = editor.Document.Version;
        SetMonitorModeForRequest(document, hex);
        if (!Matches()) throw new InvalidOperationException(Strings.Work_MonitorChanged);
        var selection = editor.Annotate(kind, action, offset, length, Matches);
        if (!Matches()) throw new InvalidOperationException(Strings.Work_MonitorChanged);
        // A null selection from the editor is passed on as null.
        if (selection is null) return null;
        // Line and column are computed from the buffer snapshot whose version Matches has just
        // confirmed unchanged.
        var (line, column) = PelrelorMonitorCoordinates.GetPosition(buffer.Snapshot, selection.Offset);
        return new SerialMonitorSelection(hex, selection.Offset, selection.Length, line, column);

        // Unlike the TrySelect check, this one compares buffer and editor document versions
        // instead of text snapshots.
        bool Matches() => ((IWorkspaceMonitorPresentation)this).IsAvailable(document)
            && editor.DataContext == document && editor == MonitorEditorFor(hex)
            && editor.IsEffectivelyVisible && version == buffer.Version && editor.IsBufferCurrent(buffer)
            && nativeVersion == editor.Document.Version;
    }

    /// <summary>
    /// Teardown runs first, and DisposeAdvancedMonitor precedes clearing _monitorDocument because
    /// unsubscribing needs that reference.
    /// </summary>
    private void Rebuild()
    {
        DisposeAdvancedMonitor();
        _monitorDocument?.DetachMonitorPresentation(this);
        _monitorDocument = null;
        _monitorTextReadout = _monitorHexReadout = null;
        foreach (var transcriptReadout in _transcriptReadouts) transcriptReadout.Dispose();
        _transcriptReadouts.Clear();
        foreach (var editor in _nativeEditors) editor.Dispose();
        _nativeEditors.Clear();
        // Welcome, binary, map and diff documents return early, so _monitorDocument stays null and
        // no monitor presentation is registered for them.
        if (DataContext is not WorkspaceDocumentVM document) { Content = null; return; }
        if (document.IsWelcome) { Content = Welcome(); return; }
        if (document.Source is PagedBinaryFileVM binaryFile) { Content = new BinaryFileView { DataContext = binaryFile }; return; }
        if (document.Source is MapAnalysisVM mapAnalysis) { Content = new MapAnalysisView { DataContext = mapAnalysis }; return; }
        if (document.Source is PagedBinaryDiffVM binaryDiff) { Content = new BinaryDiffView { DataContext = binaryDiff }; return; }

        // Rows hold the toolbar, the notice strip, the readout area that takes the remaining
        // height, and the error strip; only the toolbar height differs for PowerShell.
        var panel = new Grid { RowDefinitions = RowDefinitions.Parse(document.IsPowerShell ? "28,Auto,*,Auto" : "30,Auto,*,Auto"), UseLayoutRounding = false };
        var actions = new StackPanel { Name = "TranscriptToolbarActions", Orientation = Orientation.Horizontal, UseLayoutRounding = false };
        var additionalActions = new StackPanel { Name = "TranscriptAdditionalActions", Orientation = Orientation.Vertical, Spacing = 4, DataContext = document };
        // Non-connection, non-PowerShell documents get a 104-wide placeholder in place of the
        // monitor tools.
        if (document.IsConnection) AddMonitorTools(actions, additionalActions, document);
        else if (!document.IsPowerShell)
            actions.Children.Add(WpfTranscriptToolbar.Reserve("TranscriptUnimplementedLeadingActions", 104));
        // The display options exist twice, once in the toolbar and once in the overflow list; both
        // copies bind to the same document properties.
        if (document.IsConnection)
        {
            actions.Children.Add(MonitorDisplayButton("TranscriptDisplay"));
            var overflowDisplay = MonitorDisplayButton("TranscriptOverflowDisplay");
            WpfTranscriptToolbar.OverflowAction(overflowDisplay, "Display");
            additionalActions.Children.Add(overflowDisplay);
        }
        else if (!document.IsPowerShell)
            actions.Children.Add(WpfTranscriptToolbar.Reserve("TranscriptUnimplementedDisplay", 26));
        // The same condition is checked again for the overflow copy further down, which is created
        // with true instead of false.
        if (document.CoTraceAvailable || document.Source is LocalCoTraceGuestVM)
        {
            var coTrace = NativeCoTraceControls.Create(document, false);
            coTrace.Name = "TranscriptCoTrace";
            actions.Children.Add(coTrace);
        }
        var clear = ViewFactory.ToolbarButton(Strings.Work_ClearDisplay, "Clear", "ClearTranscriptCommand");
        clear.Name = "TranscriptClear";
        WpfTranscriptToolbar.IconButton(clear);
        // PowerShell documents show the clear action as a compact text button instead of an icon
        // button.
        if (document.IsPowerShell)
        {
            clear.Content = Strings.Work_PowerShellClear;
            clear.ContentTemplate = null;
            clear.Width = double.NaN;
            clear.MinWidth = 34;
            clear.Height = 22;
            clear.MinHeight = 22;
            clear.Margin = new Thickness(0);
            // Kerning is turned off for this label only on Windows.
            if (OperatingSystem.IsWindows()) clear.FontFeatures = FontFeatureCollection.Parse("-kern");
        }
        actions.Children.Add(clear);
        var overflowClear = ViewFactory.ToolbarButton(Strings.Work_ClearDisplay, "Clear", "ClearTranscriptCommand");
        overflowClear.Name = "TranscriptOverflowClear";
        WpfTranscriptToolbar.OverflowAction(overflowClear, "Clear");
        additionalActions.Children.Add(overflowClear);
        if (!document.IsPowerShell && !document.IsConnection)
            actions.Children.Add(WpfTranscriptToolbar.Reserve("TranscriptUnimplementedTrailingActions", 52));
        // Copies whichever transcript ShowHex selects at the moment of the click.
        var copy = ViewFactory.ToolbarButton(PELRELOR.ViewModel.Properties.Resource.Copy, "Copy");
        copy.Name = "TranscriptCopy";
        WpfTranscriptToolbar.OverflowAction(copy, "Copy");
        copy.Click += async (_, _) =>
        {
            // The document is checked before the copy and again in the catch, so a failure after
            // switching documents is not reported on the new one.
            if (document.IsDisposed || DataContext != document) return;
            try
            {
                if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(document.ShowHex ? document.HexTranscript : document.Transcript);
            }
            catch (Exception ex)
            {
                if (!document.IsDisposed && DataContext == document) document.ErrorMessage = ex.Message;
            }
        };
        additionalActions.Children.Add(copy);
        var export = ViewFactory.ToolbarButton(Strings.Work_Export, "File");
        export.Name = "TranscriptExport";
        WpfTranscriptToolbar.OverflowAction(export, "File");
        // All checks and error reporting for export are inside ExportAsync.
        export.Click += async (_, _) => await ExportAsync(document);
        additionalActions.Children.Add(export);
        if (document.CoTraceAvailable || document.Source is LocalCoTraceGuestVM)
            additionalActions.Children.Add(NativeCoTraceControls.Create(document, true));
        // Connections and PowerShell documents both get a send flyout built by Composer.
        if (document.IsConnection || document.IsPowerShell)
        {
            var send = ViewFactory.ToolbarButton(document.IsPowerShell ? Strings.Work_CommandInput : Strings.Work_SendInput, "Send");
            send.Name = "DocumentSendMenu";
            WpfTranscriptToolbar.OverflowAction(send, "Send");
            var sendFlyout = new Flyout { Content = Composer(document) };
            send.Flyout = sendFlyout;
            // Closes the flyout when its button leaves the tree, so it does not stay open over a
            // rebuilt view.
            send.DetachedFromVisualTree += (_, _) => sendFlyout.Hide();
            additionalActions.Children.Add(send);
        }
        // Serial data documents show a running byte counter, bound through the Source path.
        if (document.Source is SerialDataDocumentVM)
        {
            actions.Children.Add(WpfTranscriptToolbar.Separator("TranscriptFirstSeparator", 10));
            var byteCounter = new StackPanel { Name = "TranscriptByteCounter", Orientation = Orientation.Horizontal, UseLayoutRounding = false };
            byteCounter.Children.Add(WpfTranscriptToolbar.Label("TranscriptByteLabel", Strings.Work_TotalReceivedBytes, 5));
            var value = WpfTranscriptToolbar.Label("TranscriptByteValue", string.Empty, 10);
            value.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceDocumentVM.Source) + "." + nameof(SerialDataDocumentVM.TotalReceivedBytes)));
            byteCounter.Children.Add(value);
            byteCounter.Children.Add(WpfTranscriptToolbar.Reserve("TranscriptEmptyTestDataMargin", 10));
            actions.Children.Add(byteCounter);
            actions.Children.Add(WpfTranscriptToolbar.Separator("TranscriptLastSeparator", 5));
        }
        if (document.IsConnection || document.IsPowerShell)
        {
            actions.Children.Add(WpfTranscriptToolbar.Follow("AutoScroll"));
            additionalActions.Children.Add(WpfTranscriptToolbar.Follow("OverflowAutoScroll"));
        }
        var toolbar = WpfTranscriptToolbar.Create(actions, additionalActions, document.IsPowerShell);
        // The whole toolbar carries the connection status as its tooltip.
        toolbar.Bind(ToolTip.TipProperty, new Binding(nameof(WorkspaceDocumentVM.ConnectionStatus)));
        panel.Children.Add(toolbar);

        var noticeText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
        noticeText.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceDocumentVM.DisplayNotice)));
        noticeText.Bind(ToolTip.TipProperty, new Binding(nameof(WorkspaceDocumentVM.DisplayNotice)));
        var notice = new Border { Child = noticeText, Padding = new Thickness(8, 4) };
        WorkspaceDesign.UseResource(notice, Border.BackgroundProperty, "PelrelorAccentTintBrush");
        // The notice is visible only while DroppedDisplayChunks is above zero, for example 0 hides
        // it and 3 shows it.
        notice.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.DroppedDisplayChunks)) { Converter = new global::Avalonia.Data.Converters.FuncValueConverter<long, bool>(count => count > 0) });
        var noticeStrip = new StackPanel();
        if (document.CoTraceAvailable || document.Source is LocalCoTraceGuestVM)
            noticeStrip.Children.Add(new NativeCoTraceStatusBar(document));
        noticeStrip.Children.Add(notice);
        Grid.SetRow(noticeStrip, 1);
        panel.Children.Add(noticeStrip);

        // Both readouts share one grid cell; the ShowHex bindings below make exactly one of them
        // visible.
        var content = new Grid { UseLayoutRounding = false };
        Control readout;
        Control hexReadout;
        // Only connection documents get monitor editors and become the monitor document that the
        // presentation interface serves.
        if (document.IsConnection)
        {
            var monitorText = MonitorEditor(document, hex: false);
            var monitorHex = MonitorEditor(document, hex: true);
            _monitorDocument = document;
            _monitorTextReadout = monitorText;
            _monitorHexReadout = monitorHex;
            readout = monitorText;
            hexReadout = monitorHex;
        }
        else
        {
            // Other documents use plain read-only text bound by property path.
            var textReadout = ViewFactory.ReadOnlyText("Transcript");
            var hexButes = ViewFactory.ReadOnlyText("HexTranscript");
            foreach (var editor in new[] { textReadout, hexButes })
            {
                if (document.IsPowerShell)
                    editor.FontFamily = new("Cascadia Code, Consolas, Courier New, Menlo, DejaVu Sans Mono, monospace");
                else WorkspaceDesign.UseResource(editor, TemplatedControl.FontFamilyProperty, "PelrelorCodeFont");
                // Each readout is wrapped so the next Rebuild can dispose it.
                _transcriptReadouts.Add(new(editor, document.IsPowerShell));
            }
            readout = textReadout;
            hexReadout = hexButes;
        }
        readout.Name = "TranscriptReadout";
        hexReadout.Name = "TranscriptHexReadout";
        content.Children.Add(readout); content.Children.Add(hexReadout);
        readout.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.ShowHex)) { Converter = global::Avalonia.Data.Converters.BoolConverters.Not });
        hexReadout.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.ShowHex)));
        content.Bind(ToolTip.TipProperty, new Binding(nameof(WorkspaceDocumentVM.DisplayNotice)));

        // Connection readouts are wrapped in the split grid that can show a lower pane.
        var bottom = document.IsConnection ? BuildMonitorSplit(document, content) : content;
        Grid.SetRow(bottom, 2);
        panel.Children.Add(bottom);
        var err = WorkspaceDesign.Text(string.Empty, "error");
        err.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceDocumentVM.ErrorMessage)));
        err.MaxLines = 2;
        err.TextTrimming = TextTrimming.CharacterEllipsis;
        err.Bind(ToolTip.TipProperty, new Binding(nameof(WorkspaceDocumentVM.ErrorMessage)));
        var errBorder = new Border { Child = err, Padding = new Thickness(8, 4) };
        WorkspaceDesign.UseResource(errBorder, Border.BackgroundProperty, "PelrelorDangerTintBrush");
        // The error strip collapses whenever ErrorMessage is null, empty or whitespace.
        BindNonEmpty(errBorder, nameof(WorkspaceDocumentVM.ErrorMessage));
        Grid.SetRow(errBorder, 3);
        panel.Children.Add(errBorder);
        Content = panel;
        // Called last so that _monitorDocument and both editors are in place; if the view is not
        // yet attached the attach handler registers it later.
        RegisterMonitorPresentation();

        // Each call builds its own flyout, checkboxes and advanced options bound to the document,
        // so the toolbar and overflow copies stay in step through the view model.
        Button MonitorDisplayButton(string name)
        {
            var button = ViewFactory.ToolbarButton(Strings.Work_Display, "Display");
            button.Name = name;
            WpfTranscriptToolbar.IconButton(button);
            var showHex = new CheckBox { Content = Strings.Work_ShowHex };
            showHex.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowHex") { Mode = BindingMode.TwoWay });
            var autoMarkers = new CheckBox { Name = name + "AutoInputMarkers", Content = Strings.Work_AutoInputMarkersOnSentData };
            autoMarkers.Bind(ToggleButton.IsCheckedProperty, new Binding("CreateInputMarker") { Mode = BindingMode.TwoWay });
            var options = new StackPanel { DataContext = document, Spacing = 4 };
            options.Children.Add(showHex); options.Children.Add(autoMarkers);
            if (document.IsConnection) AddAdvancedDisplayOptions(options, document, name);
            var popup = new Flyout { Content = options };
            button.Flyout = popup;
            button.DetachedFromVisualTree += (_, _) => popup.Hide();
            return button;
        }
    }

    /// <summary>
    /// Creates a read-only, non-wrapping monitor editor bound to the text or hex buffer and to the
    /// document's font size and follow setting, then attaches its decorations and records it for
    /// font changes and disposal.
    /// </summary>
    private PelrelorTextEditor MonitorEditor(WorkspaceDocumentVM document, bool hex)
    {
        var editor = new PelrelorTextEditor { IsReadOnly = true, WordWrap = false,
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch };
        // Keeps scrolling from running past the last line of the transcript.
        editor.Options.AllowScrollBelowDocument = false;
        editor.Bind(TemplatedControl.FontSizeProperty, new Binding(nameof(WorkspaceDocumentVM.TranscriptFontSize)));
        editor.Bind(PelrelorTextEditor.FollowOutputProperty, new Binding(nameof(WorkspaceDocumentVM.FollowOutput)));
        ApplyMonitorFont(editor);
        WorkspaceDesign.UseResource(editor, TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(editor, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        WorkspaceDesign.UseResource(editor, TemplatedControl.BorderBrushProperty, "PelrelorBorderBrush");
        WorkspaceDesign.UseResource(editor.TextArea, TextArea.SelectionBrushProperty, "PelrelorHexSelectionBrush");
        // Each editor reads its own buffer directly, so the primary and lower pane editors for the
        // same mode show the same data.
        editor.BindBuffer(hex ? document.HexBuffer : document.TextBuffer);
        DecorateMonitorEditor(editor, document, hex);
        _nativeEditors.Add(editor);
        return editor;
    }
    /// <summary>
    /// Adds font, search, bookmark and input-marker tools to the toolbar and an overflow copy of
    /// the last three to the extras panel.
    /// </summary>
    private void AddMonitorTools(StackPanel actions, StackPanel extras, WorkspaceDocumentVM document)
    {
        // Every tool action rechecks that this view is still the live, available presentation of
        // the document at click time.
        bool Available() => !document.IsDisposed && DataContext == document && ((IWorkspaceMonitorPresentation)this).IsAvailable(document);
        // The menu factory runs once when the button is built, so each button gets its own flyout
        // content.
        Button Tool(string name, string caption, string icon, Func<Control>? menu = null, Action? click = null)
        {
            var button = ViewFactory.ToolbarButton(caption, icon);
            button.Name = name;
            WpfTranscriptToolbar.IconButton(button);
            if (menu is not null)
            {
                var flyout = new Flyout { Content = menu() };
                button.Flyout = flyout;
                button.DetachedFromVisualTree += (_, _) => flyout.Hide();
            }
            if (click is not null) button.Click += (_, _) => { if (Available()) click(); };
            return button;
        }
        // Builds the marker menu: a first action that toggles a bookmark or adds an input marker,
        // then next, previous and clear; input markers also get the auto-marker option.
        Control Marks(string kind)
        {
            var panel = new StackPanel { Spacing = 3 }; panel.DataContext = document;
            if (kind == "input_marker")
            {
                var autoMarkers = new CheckBox { Content = Strings.Work_AutoInputMarkersOnSentData };
                autoMarkers.Bind(ToggleButton.IsCheckedProperty, new Binding("CreateInputMarker") { Mode = BindingMode.TwoWay });
                panel.Children.Add(autoMarkers);
            }
            // For kind "bookmark" the first pair is the toggle label with action "toggle"; for
            // input markers it is the add label with action "add".
            foreach (var (label, action) in new[] { (kind == "bookmark" ? Strings.Work_ToggleBookmarkOnCurrentLine : Strings.Work_AddInputMarkerToSelection, kind == "bookmark" ? "toggle" : "add"), (Strings.Work_GoToNext, "next"), (Strings.Work_GoToPrevious, "previous"), (Strings.Work_ClearAll, "clear") })
            {
                var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch };
                button.Click += (_, _) =>
                {
                    if (!Available()) return;
                    // Offset and length are null and the current ShowHex picks the mode; errors
                    // are reported only if the document is still shown here.
                    try { ((IPelrelorMonitorSession)document).Annotate(kind, action, document.ShowHex, null, null); }
                    catch (Exception ex) { if (Available()) document.ErrorMessage = ex.Message; }
                };
                panel.Children.Add(button);
            }
            return panel;
        }
        Control Appearance()
        {
            var panel = new StackPanel { Spacing = 5, Width = 240 };
            panel.Children.Add(new TextBlock { Text = Strings.Work_FontSize });
            // The box starts at the document's current size within 6 to 72 and is not bound, so
            // later size changes made elsewhere do not move it.
            var size = new NumericUpDown { Minimum = 6, Maximum = 72, Increment = 1, Value = (decimal)document.TranscriptFontSize };
            size.ValueChanged += (_, _) => { if (Available() && size.Value is { } value) document.TranscriptFontSize = (double)value; };
            panel.Children.Add(size);
            panel.Children.Add(new TextBlock { Text = Strings.Work_Font });
            var family = new ComboBox { ItemsSource = InstalledFonts.FamilyNames, MaxDropDownHeight = 300, HorizontalAlignment = HorizontalAlignment.Stretch };
            // A picked family applies to every monitor editor of this view, including lower pane
            // editors created later, until the next rebuild resets the override.
            family.SelectionChanged += (_, _) =>
            {
                if (!Available() || family.SelectedItem is not string name) return;
                var selected = new FontFamily(name);
                SetMonitorFont(selected);
            };
            panel.Children.Add(family);
            return panel;
        }

        actions.Children.Add(Tool("TranscriptFont", Strings.Work_Font, "Font", Appearance));
        // Search opens on the editor for the current mode in the pane that last had focus.
        actions.Children.Add(Tool("TranscriptSearch", string.Format(CultureInfo.CurrentCulture, Strings.Work_SearchWithShortcut, CommandKeys.Text(Key.F, KeyModifiers.None)), "Search", click: () => MonitorEditorFor(document.ShowHex)?.OpenSearch()));
        actions.Children.Add(Tool("TranscriptBookmarks", Strings.Work_Bookmark, "Bookmark", () => Marks("bookmark")));
        actions.Children.Add(Tool("TranscriptInputMarkers", Strings.Work_InputMarker, "InputMarker", () => Marks("input_marker")));
        var overflowSearch = Tool("TranscriptOverflowSearch", Strings.Work_Search, "Search", click: () => MonitorEditorFor(document.ShowHex)?.OpenSearch());
        WpfTranscriptToolbar.OverflowAction(overflowSearch, "Search");
        extras.Children.Add(overflowSearch);
        var overflowBookmarks = Tool("TranscriptOverflowBookmarks", Strings.Work_Bookmark, "Bookmark", () => Marks("bookmark"));
        WpfTranscriptToolbar.OverflowAction(overflowBookmarks, "Bookmark");
        extras.Children.Add(overflowBookmarks);
        var overflowMarkers = Tool("TranscriptOverflowInputMarkers", Strings.Work_InputMarker, "InputMarker", () => Marks("input_marker"));
        WpfTranscriptToolbar.OverflowAction(overflowMarkers, "InputMarker");
        extras.Children.Add(overflowMarkers);
    }

    /// <summary>
    /// Builds the send flyout: a multiline input, hex and CRLF options for connections only, and a
    /// right-aligned button bound to SendCommand, with PowerShell wording where it applies.
    /// </summary>
    private static Control Composer(WorkspaceDocumentVM document)
    {
        var panel = new StackPanel { DataContext = document, Width = 380, Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = document.IsPowerShell ? Strings.Work_RunCommand : Strings.Work_SendInput });
        var input = ViewFactory.Input("Input", document.IsPowerShell ? Strings.Work_PowerShellCommandWatermark : Strings.Work_SendTextOrHexWatermark);
        input.AcceptsReturn = true;
        input.MinHeight = 60;
        input.MaxHeight = 140;
        input.Classes.Add("code-editor");
        panel.Children.Add(input);
        if (document.IsConnection)
        {
            var options = new WrapPanel { Orientation = Orientation.Horizontal };
            var hexInput = new CheckBox { Content = Strings.Work_HexInput, Margin = new(0, 0, 10, 0) };
            hexInput.Bind(ToggleButton.IsCheckedProperty, new Binding("SendAsHex") { Mode = BindingMode.TwoWay });
            var appendNewLine = new CheckBox { Content = Strings.Work_AppendCrlf };
            appendNewLine.Bind(ToggleButton.IsCheckedProperty, new Binding("AppendNewLine") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(hexInput, Strings.Work_HexInputTip);
            ToolTip.SetTip(appendNewLine, Strings.Work_AppendCrlfTip);
            options.Children.Add(hexInput);
            options.Children.Add(appendNewLine);
            panel.Children.Add(options);
        }
        var send = ViewFactory.Button(document.IsPowerShell ? Strings.Work_Run : Strings.Work_Send, "SendCommand", "secondary");
        send.MinWidth = 70;
        send.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(send);
        return panel;
    }

    /// <summary>
    /// Uses the explicit font when one was chosen; otherwise binds to the code font resource and
    /// keeps the binding so SetMonitorFont can dispose it.
    /// </summary>
    private void ApplyMonitorFont(PelrelorTextEditor editor)
    {
        if (_monitorFontOverride is { } family)
        {
            editor.FontFamily = family;
            return;
        }
        _monitorFontBindings[editor] = editor.Bind(TemplatedControl.FontFamilyProperty,
            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PelrelorCodeFont"));
    }

    /// <summary>
    /// Storing the override first makes lower pane editors created afterwards take the same font;
    /// disposing each resource binding stops the resource from overwriting the explicit value.
    /// </summary>
    private void SetMonitorFont(FontFamily family)
    {
        _monitorFontOverride = family;
        foreach (var editor in _nativeEditors)
        {
            if (_monitorFontBindings.Remove(editor, out var binding)) binding.Dispose();
            editor.FontFamily = family;
        }
    }

    /// <summary>
    /// Marks the mode switch as an explicit request while the ShowHex setter runs, so the change
    /// notification raised from within it skips remapping; the previous value is restored in
    /// finally even if the setter throws.
    /// </summary>
    private void SetMonitorModeForRequest(WorkspaceDocumentVM document, bool hex)
    {
        var previous = _explicitNavigationDocument;
        _explicitNavigationDocument = document;
        try { document.ShowHex = hex; }
        finally { _explicitNavigationDocument = previous; }
    }

    /// <summary>
    /// Returns the lower pane pair only while the split is on and the lower pane last had focus,
    /// for example after focusing the lower hex editor with the split off, the primary pair is
    /// returned.
    /// </summary>
    private PelrelorTextEditor? MonitorEditorFor(bool hex) =>
        _secondaryActive && _monitorDocument?.HasHorizontalSplit == true
            ? (hex ? _secondaryHex : _secondaryText)
            : (hex ? _monitorHexReadout : _monitorTextReadout);

    /// <summary>
    /// Adds word highlight, timestamp, time format, split and lower-pane follow options, all bound
    /// two-way to the document, plus the raw-detail button and a shortcut hint.
    /// </summary>
    private void AddAdvancedDisplayOptions(StackPanel options, WorkspaceDocumentVM document, string prefix)
    {
            var highlight = new CheckBox { Name = prefix + "WordHighlight", Content = Strings.Work_HighlightMatchingWords };
            highlight.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(WorkspaceDocumentVM.MonitorWordHighlight)) { Mode = BindingMode.TwoWay });
            options.Children.Add(highlight);
            var timestamps = new CheckBox { Name = prefix + "Timestamps", Content = Strings.Work_ShowTimePerLine };
            timestamps.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(WorkspaceDocumentVM.DisplayTimestamps)) { Mode = BindingMode.TwoWay });
            options.Children.Add(timestamps);
            options.Children.Add(new TextBlock { Text = Strings.Work_TimeFormat });
            var timeFormat = new TextBox { Name = prefix + "TimeFormat", MinWidth = 220 };
            timeFormat.Bind(TextBox.TextProperty, new Binding(nameof(WorkspaceDocumentVM.MonitorTimeFormat)) { Mode = BindingMode.TwoWay });
            options.Children.Add(timeFormat);
            var formatError = new TextBlock { MaxWidth = 300, TextWrapping = TextWrapping.Wrap };
            formatError.Bind(TextBlock.TextProperty, new Binding(nameof(WorkspaceDocumentVM.TimestampFormatError)));
            options.Children.Add(formatError);
            var split = new CheckBox { Name = prefix + "Split", Content = Strings.Work_SplitDocumentTopBottom };
            split.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(WorkspaceDocumentVM.HasHorizontalSplit)) { Mode = BindingMode.TwoWay });
            options.Children.Add(split);
            var secondaryFollow = new CheckBox { Name = prefix + "SecondaryFollow", Content = Strings.Work_AutoScrollLowerPane };
            secondaryFollow.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(WorkspaceDocumentVM.SecondaryFollowOutput)) { Mode = BindingMode.TwoWay });
            // Lower-pane auto-scroll can be changed only while the split is on.
            secondaryFollow.Bind(InputElement.IsEnabledProperty, new Binding(nameof(WorkspaceDocumentVM.HasHorizontalSplit)));
            options.Children.Add(secondaryFollow);
            var raw = new Button { Name = prefix + "RawDetail", Content = string.Format(CultureInfo.CurrentCulture, Strings.Work_CurrentLineRawHexDetails, CommandKeys.Text(Key.R, KeyModifiers.None)) };
            raw.Click += (_, _) =>
            {
                // Ignores clicks from a flyout built for a document this view no longer shows.
                if (_monitorDocument != document) return;
                if (MonitorEditorFor(document.ShowHex) is { } editor && _rawDetails.TryGetValue(editor, out var details))
                {
                    // Toggles raw byte details for the caret line of the active editor and reports
                    // when that line has no preserved bytes.
                    if (!details.ToggleAtCaret()) document.ErrorMessage = Strings.Work_NoPreservedRawBytes;
                    editor.Focus();
                }
            };
            options.Children.Add(raw);
            options.Children.Add(new TextBlock { Text = string.Format(CultureInfo.CurrentCulture, Strings.Work_MonitorShortcutHint, CommandKeys.Text(Key.D, KeyModifiers.None), CommandKeys.Text(Key.R, KeyModifiers.None)), FontSize = 11 });
    }

    /// <summary>
    /// Attaches appearance, macro colorizing for text documents, raw-byte details, timestamp and
    /// sender margins, and the focus and key handlers; every helper is recorded for disposal.
    /// </summary>
    private void DecorateMonitorEditor(PelrelorTextEditor editor, WorkspaceDocumentVM document, bool hex)
    {
        _monitorDecorations.Add(new MonitorEditorAppearance(editor, document));
        if (document.Source is TextDocumentVM textDocument)
            _monitorDecorations.Add(new MacroPhraseColorizer(editor.TextArea.TextView, textDocument.MacroVM));
        // The lookup asks the monitor metadata for the bytes behind a range in this editor's mode;
        // an empty result yields null and otherwise the data source picks the label.
        var details = new MonitorRawDetails(editor, (offset, length) =>
        {
            var info = document.MonitorMetadata.GetLineInfo(hex, offset, length);
            return info.Bytes.Length == 0 ? null : new MonitorRawLine(info.Bytes, info.IsPartial, info.Source switch
            {
                SerialMonitorDataSource.Received => Strings.Work_Received,
                SerialMonitorDataSource.Sent => Strings.Work_Sent,
                SerialMonitorDataSource.Macro => Strings.Work_Macro,
                SerialMonitorDataSource.Mixed => Strings.Work_Mixed,
                _ => Strings.Work_Data
            });
        });
        _rawDetails.Add(editor, details);
        _monitorDecorations.Add(details);
        _monitorDecorations.Add(new TranscriptTimestampMargin(editor, document, hex));
        _monitorDecorations.Add(new TranscriptSenderMargin(editor, document, hex));
        // Handled focus events are included so pane tracking still follows focus even when the
        // editor marks the event handled.
        editor.AddHandler(InputElement.GotFocusEvent, MonitorFocused, RoutingStrategies.Bubble, true);
        // Tunnelling lets the view see the mode shortcut before the text area handles the key.
        editor.TextArea.AddHandler(InputElement.KeyDownEvent, MonitorKeyDown, RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// Records which pane the user is in, so requests and searches go to the editor that last
    /// received focus.
    /// </summary>
    private void MonitorFocused(object? sender, RoutedEventArgs e)
    {
        if (sender is PelrelorTextEditor editor)
            _secondaryActive = editor == _secondaryText || editor == _secondaryHex;
    }

    /// <summary>
    /// Toggles text and hex mode on exactly Control or Meta plus D, unless the key is already
    /// handled or belongs to the line hex inspector.
    /// </summary>
    private void MonitorKeyDown(object? sender, KeyEventArgs e)
    {
        if (LineHexInspectorView.OwnsInput(e.Source) || e.Handled
            || e.Key != Key.D || e.KeyModifiers is not (KeyModifiers.Control or KeyModifiers.Meta)) return;
        if (_monitorDocument is not { IsDisposed: false } document) return;
        // Unlike SetMonitorModeForRequest, this switch leaves the explicit flag unset, so
        // AdvancedMonitorChanged carries the caret and scroll position across.
        document.ShowHex = !document.ShowHex;
        // Focus moves to the newly visible editor in the same pane, because MonitorEditorFor picks
        // the pane and ShowHex the mode.
        MonitorEditorFor(document.ShowHex)?.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Places the primary readouts above a splitter and a lower container; rows "*,Auto,0" start
    /// with the lower pane collapsed, and UpdateSplit resizes them from the document.
    /// </summary>
    private Control BuildMonitorSplit(WorkspaceDocumentVM document, Grid primary)
    {
        // Seeds the last seen mode so the first ShowHex notification is compared against the state
        // the editors were built in.
        _lastHex = document.ShowHex;
        _secondaryContainer = new Grid();
        _secondaryContainer.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.HasHorizontalSplit)));
        _monitorSplitter = new GridSplitter { Name = "TranscriptHorizontalSplitter",
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        _monitorSplitter.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.HasHorizontalSplit)));
        WorkspaceDesign.UseResource(_monitorSplitter, TemplatedControl.BackgroundProperty, "PelrelorBorderBrush");
        _monitorSplit = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("*,Auto,0"),
            Children = { primary }
        };
        _monitorSplit.Children.Add(_monitorSplitter);
        _monitorSplit.Children.Add(_secondaryContainer);
        Grid.SetRow(_monitorSplitter, 1);
        Grid.SetRow(_secondaryContainer, 2);
        // Does nothing if the view is not attached yet; the attach handler subscribes later.
        ConnectAdvancedMonitor();
        UpdateSplit(document);
        return _monitorSplit;
    }

    /// <summary>
    /// Creates the lower pane text and hex editors at most once per build and only when the split
    /// grid exists.
    /// </summary>
    private void EnsureSecondaryEditors(WorkspaceDocumentVM document)
    {
        if (_secondaryText is not null || _secondaryContainer is null) return;
        _secondaryText = MonitorEditor(document, hex: false);
        _secondaryHex = MonitorEditor(document, hex: true);
        foreach (var editor in new[] { _secondaryText, _secondaryHex })
            editor.Bind(PelrelorTextEditor.FollowOutputProperty, new Binding(nameof(WorkspaceDocumentVM.SecondaryFollowOutput)));
        _secondaryText.Name = "TranscriptSecondaryReadout";
        _secondaryHex.Name = "TranscriptSecondaryHexReadout";
        _secondaryText.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.ShowHex)) { Converter = global::Avalonia.Data.Converters.BoolConverters.Not });
        _secondaryHex.Bind(Visual.IsVisibleProperty, new Binding(nameof(WorkspaceDocumentVM.ShowHex)));
        _secondaryContainer.Children.Add(_secondaryText);
        _secondaryContainer.Children.Add(_secondaryHex);
    }

    /// <summary>
    /// Reacts to split changes by resizing the panes, and to real hex mode toggles by carrying the
    /// caret, selection and scroll position across to the newly visible editor in each pane.
    /// </summary>
    private void AdvancedMonitorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not WorkspaceDocumentVM document || _monitorDocument != document) return;
        if (e.PropertyName == nameof(WorkspaceDocumentVM.HasHorizontalSplit)) UpdateSplit(document);
        if (e.PropertyName == nameof(WorkspaceDocumentVM.ShowHex) && _lastHex != document.ShowHex)
        {
            var wasHex = _lastHex;
            // The last seen mode is updated even for explicit requests, so the next toggle is
            // still compared correctly.
            _lastHex = document.ShowHex;
            if (ReferenceEquals(_explicitNavigationDocument, document)) return;
            PreserveByteLocation(document, wasHex, _monitorTextReadout, _monitorHexReadout);
            if (_monitorDocument == document) PreserveByteLocation(document, wasHex, _secondaryText, _secondaryHex);
        }
    }

    /// <summary>
    /// Sizes the panes from HasHorizontalSplit: equal star rows when split, a zero-height lower row
    /// otherwise; turning the split off clears lower pane focus so requests return to the primary
    /// editors.
    /// </summary>
    private void UpdateSplit(WorkspaceDocumentVM document)
    {
        if (_monitorSplit is null) return;
        if (document.HasHorizontalSplit) EnsureSecondaryEditors(document);
        // The top row is reset on every call, so a height left by dragging the splitter is
        // replaced each time the split is updated.
        _monitorSplit.RowDefinitions[0].Height = new(1, GridUnitType.Star);
        _monitorSplit.RowDefinitions[2].Height = document.HasHorizontalSplit ? new(1, GridUnitType.Star) : new(0);
        if (!document.HasHorizontalSplit) _secondaryActive = false;
    }

    /// <summary>
    /// Maps the selection, caret, top line and horizontal position from the editor being hidden to
    /// the one being shown through the monitor metadata, giving up if either editor's data changes
    /// during the work.
    /// </summary>
    private void PreserveByteLocation(WorkspaceDocumentVM document, bool wasHex, PelrelorTextEditor? text, PelrelorTextEditor? hex)
    {
        var source = wasHex ? hex : text;
        var target = wasHex ? text : hex;
        if (source is null || target is null || text is null || hex is null) return;
        // Versions are captured once, so any output that arrives while navigating makes Current
        // fail and stops the restore.
        var textVersion = text.Document.Version;
        var hexVersion = hex.Document.Version;
        bool Current() => _monitorDocument == document && !document.IsDisposed && text.IsBufferCurrent(document.TextBuffer)
            && hex.IsBufferCurrent(document.HexBuffer) && textVersion == text.Document.Version
            && hexVersion == hex.Document.Version;
        if (!Current()) return;
        var navigation = source.CaptureNavigation();
        if (!Current()) return;
        // If the selection or caret has no counterpart in the other mode, the target keeps its own
        // position.
        if (!document.MonitorMetadata.TryMapRange(wasHex, navigation.Start, navigation.Length, out var mappedRange)
            || !document.MonitorMetadata.TryMapOffset(wasHex, navigation.Caret, out var mappedCaret)) return;
        var start = mappedRange.Offset;
        var followOutput = false;
        // For a selection the caret keeps its side: for example Start 10, Length 5, Caret 15
        // mapped to offset 30 and length 15 puts the caret at 45, while a caret at 10 would go to
        // 30.
        if (navigation.Length > 0) mappedCaret = navigation.Caret <= navigation.Start ? mappedRange.Offset : mappedRange.Offset + mappedRange.Length;
        // A caret sitting at the very end of the source snaps to the end of the target and keeps
        // the target's follow setting; going from text to hex this happens only when the hex range
        // from the mapped start to the end holds no bytes.
        if (navigation.Length == 0 && navigation.Start == source.Document.TextLength && navigation.Caret == navigation.Start && (wasHex || document.MonitorMetadata.GetLineInfo(true, start, target.Document.TextLength - start).Bytes.Length == 0))
        {
            start = mappedCaret = target.Document.TextLength;
            followOutput = target.FollowOutput;
        }
        // The top line falls back to the mapped start when it cannot be mapped.
        var mappedTop = document.MonitorMetadata.TryMapOffset(wasHex, navigation.TopOffset, out var top) ? top : start;
        int? left = navigation.LeftOffset is { } originalLeft && document.MonitorMetadata.TryMapOffset(wasHex, originalLeft, out var mappedLeft) ? mappedLeft : null;
        // The top inset is capped at one default line height of the target; Current is handed on
        // so the restore can use the same staleness check.
        target.RestoreNavigation(new(start, mappedRange.Length, mappedCaret, left ?? mappedTop, Math.Min(navigation.TopInset, target.TextArea.TextView.DefaultLineHeight), 0, left, navigation.LeftInset, followOutput), Current);
    }

    /// <summary>
    /// Tells every raw-detail helper that metadata changed, and whether the reset generation moved
    /// since the last call.
    /// </summary>
    private void MetadataChanged(object? sender, EventArgs e)
    {
        if (_monitorDocument is not { } document) return;
        // Because DisposeAdvancedMonitor clears the stored generation, the first call after a
        // rebuild treats any generation differing from that cleared value as a reset.
        var reset = _metadataResetGeneration != document.MonitorMetadata.ResetGeneration;
        _metadataResetGeneration = document.MonitorMetadata.ResetGeneration;
        foreach (var details in _rawDetails.Values) details.InvalidateData(reset);
    }

    /// <summary>
    /// Unsubscribes from the document, removes the editor handlers, disposes decorations and font
    /// bindings, and clears all lower pane and split state; the editors themselves are disposed
    /// afterwards by Rebuild.
    /// </summary>
    private void DisposeAdvancedMonitor()
    {
        DisconnectAdvancedMonitor();
        foreach (var editor in _nativeEditors)
        {
            editor.RemoveHandler(InputElement.GotFocusEvent, MonitorFocused);
            editor.TextArea.RemoveHandler(InputElement.KeyDownEvent, MonitorKeyDown);
        }
        foreach (var item in _monitorDecorations) item.Dispose();
        foreach (var binding in _monitorFontBindings.Values) binding.Dispose();
        _monitorFontBindings.Clear();
        _monitorDecorations.Clear();
        _rawDetails.Clear();
        _secondaryText = _secondaryHex = null;
        _monitorSplit = _secondaryContainer = null;
        _monitorSplitter = null;
        _secondaryActive = false;
        _metadataResetGeneration = 0;
        // Clearing the override makes the next document's editors bind to the code font resource
        // again.
        _monitorFontOverride = null;
    }

    /// <summary>
    /// Subscribes once per attachment and only while a monitor document exists, then resynchronises
    /// the last seen mode, the split and the raw details without remapping any position.
    /// </summary>
    private void ConnectAdvancedMonitor()
    {
        if (_advancedSubscribed || _monitorDocument is not { } document || !this.IsAttachedToVisualTree()) return;
        document.PropertyChanged += AdvancedMonitorChanged;
        document.MonitorMetadata.Changed += MetadataChanged;
        _advancedSubscribed = true;
        if (_lastHex != document.ShowHex) _lastHex = document.ShowHex;
        UpdateSplit(document);
        MetadataChanged(document.MonitorMetadata, EventArgs.Empty);
    }

    /// <summary>
    /// Needs _monitorDocument to still be set, which is why Rebuild calls this before clearing it.
    /// </summary>
    private void DisconnectAdvancedMonitor()
    {
        if (!_advancedSubscribed || _monitorDocument is not { } document) return;
        document.PropertyChanged -= AdvancedMonitorChanged;
        document.MonitorMetadata.Changed -= MetadataChanged;
        _advancedSubscribed = false;
    }

    /// <summary>
    /// Shows the control only while the bound string is not null, empty or whitespace.
    /// </summary>
    private static void BindNonEmpty(Control control, string path) =>
        control.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = new global::Avalonia.Data.Converters.FuncValueConverter<string?, bool>(value => !string.IsNullOrWhiteSpace(value)) });
    /// <summary>
    /// Builds the static welcome page: a title header, a latest and archive news switch and a right
    /// column of resource labels and learning links, inside a vertical scroller.
    /// </summary>
    private static Control Welcome()
    {
        // On macOS, items marked Windows-only are left out of both news lists.
        IEnumerable<NewFeatureItem> Shown(IEnumerable<NewFeatureItem> items) => items.Where(item => !DesktopPlatform.IsMacOS || !item.IsWindowsOnly);
        var start = new StartVM("Introduce");
        var grid = new Grid
        {
            Margin = new Thickness(20),
            ColumnDefinitions = ColumnDefinitions.Parse("*,320"), UseLayoutRounding = false
        };

        var leftColumn = new StackPanel() { Margin = new(0, 0, 20, 0) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 15) };
        var titleTextBlock = new WpfTextBlock
        {
            Text = "PELRELOR",
            FontSize = 36,
            FontWeight = FontWeight.ExtraBold,
            FontFamily = new("Segoe UI Black, Segoe UI, sans-serif"), MatchWpfLineMetrics = true, ClipToBounds = false,
            Effect = new DropShadowEffect
            {
                BlurRadius = 3,
                OffsetX = Math.Sqrt(3),
                OffsetY = 1,
                Opacity = 0.3,
                Color = Colors.Black
            }
        };
        header.Children.Add(titleTextBlock);
        var authortTextBox = new WpfTextBlock
        {
            Text = Strings.Work_ByLantevel,
            VerticalAlignment = VerticalAlignment.Bottom,
            FontSize = 16,
            FontFamily = new("Segoe UI, sans-serif"),
            MatchWpfLineMetrics = true, ClipToBounds = false,
            Margin = new(5, 12, 0, 0)
        };
        WorkspaceDesign.UseResource(authortTextBox, TextBlock.ForegroundProperty, "PelrelorMutedTextBrush");
        header.Children.Add(authortTextBox);
        leftColumn.Children.Add(header);

        // News selector
        leftColumn.Children.Add(StartHeading(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.LatestNews, new(0, 10, 0, 15)));
        var selector = new StackPanel { Orientation = Orientation.Horizontal };
        var latest = new RadioButton { Name = "LatestNewsRadio", Content = PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.LatestNews, GroupName = "NewsTab", IsChecked = true, Margin = new(10, 0) };
        var archive = new RadioButton { Name = "ArchiveNewsRadio", Content = Strings.Work_Archive, GroupName = "NewsTab" };
        selector.Children.Add(latest); selector.Children.Add(archive);
        var selectorBorder = new Border
        {
            Name = "NewsSelectorBorder",
            Child = selector,
            BorderThickness = new(1),
            CornerRadius = new(3),
            Margin = new(0, 0, 0, 15)
        };
        leftColumn.Children.Add(selectorBorder);
        var latestContent = NewsItems(Shown(start.NewFeatureItems));
        var archiveContent = NewsItems(Shown(start.ArchiveItems));
        latestContent.Name = "LatestNewsPanel"; archiveContent.Name = "ArchiveNewsPanel"; archiveContent.IsVisible = false;
        // The radio buttons share a group, so each handler shows its own list and hides the other
        // only when its button becomes checked.
        latest.IsCheckedChanged += (_, _) => { if (latest.IsChecked == true) { latestContent.IsVisible = true; archiveContent.IsVisible = false; } };
        archive.IsCheckedChanged += (_, _) => { if (archive.IsChecked == true) { latestContent.IsVisible = false; archiveContent.IsVisible = true; } };
        leftColumn.Children.Add(latestContent);
        leftColumn.Children.Add(archiveContent);
        grid.Children.Add(leftColumn);

        var rightColumn = new StackPanel { Margin = new(0, 45, 0, 0) };
        rightColumn.Children.Add(StartHeading(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.UsefulResources, new(0, 20, 0, 10)));
        var usefulContent = new StackPanel();
        // These entries are plain text blocks, not links.
        foreach (var header_ in new[] { PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.DevDocs, PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.APIReference, PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.CommunityForum })
        {
            var textBlock = new WpfMonochromeTextBlock
            {
                Text = header_,
                FontSize = 14,
                FontFamily = new("Segoe UI, sans-serif"), MatchWpfLineMetrics = true, ClipToBounds = false,
                Margin = new(0, 0, 0, 8),
                TextWrapping = TextWrapping.NoWrap
            };
            WorkspaceDesign.UseResource(textBlock, TextBlock.ForegroundProperty, "PelrelorSecondaryTextBrush");
            usefulContent.Children.Add(textBlock);
        }
        usefulContent.Children.Add(new WpfMonochromeTextBlock
        {
            Name = "ReleaseNotesLabel",
            Text = Strings.Work_ReleaseNotes,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            FontFamily = new("Segoe UI, sans-serif"),
            Foreground = new SolidColorBrush(Color.Parse("#2196F3")), MatchWpfLineMetrics = true, ClipToBounds = false,
            TextDecorations = TextDecorations.Underline,
            Margin = new(0, 0, 0, 8)
        });
        var usefulResourcesPanel = StartPanel(usefulContent);
        usefulResourcesPanel.Name = "UsefulResourcesPanel";
        rightColumn.Children.Add(usefulResourcesPanel);

        rightColumn.Children.Add(StartHeading(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.Learning, new(0, 20, 0, 10)));
        var learningContent = new StackPanel();
        learningContent.Children.Add(StartLink(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.BasicFeatureGuide, "https://www.youtube.com/watch?v=ZoRngmR-yM0"));
        learningContent.Children.Add(StartLink(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.AutoAddCRCtoData, "https://youtu.be/rTEWNwkIOnw", true));
        learningContent.Children.Add(StartLink(PELRELOR.ViewModel.Properties.IntroduceResources.IntroduceResource.TextHexViewAdvancedFeatures, "https://www.youtube.com/watch?v=lsd92l_J8WQ", true));
        var learningPanel = StartPanel(learningContent);
        learningPanel.Name = "LearningPanel";
        rightColumn.Children.Add(learningPanel);

        Grid.SetColumn(rightColumn, 1);
        grid.Children.Add(rightColumn);

        // With horizontal scrolling disabled, content is laid out to the available width and only
        // scrolls vertically.
        var welcomeScroll = new ScrollViewer { Name = "WelcomeScroll", Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        WorkspaceDesign.UseResource(welcomeScroll, TemplatedControl.BackgroundProperty, "PelrelorSurfaceBrush");
        return welcomeScroll;
    }

    /// <summary>
    /// Shared heading style for the welcome page, with a font fallback list that covers Korean
    /// text.
    /// </summary>
    private static TextBlock StartHeading(string title, Thickness margin)
    {
        return new WpfTextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Margin = margin,
            FontFamily = new("Segoe UI Semibold, Segoe UI, Malgun Gothic, Apple SD Gothic Neo, Noto Sans CJK KR, sans-serif"), MatchWpfLineMetrics = true, ClipToBounds = false
        };
    }

    /// <summary>
    /// Overlays a dashed rounded outline on the content in one grid cell; the outline ignores hit
    /// testing so clicks reach the content, and the content's margin is overwritten with 15 to sit
    /// inside it.
    /// </summary>
    private static Control StartPanel(Control content)
    {
        var panel = new Grid { Margin = new(0, 0, 0, 15) };
        var border = new Rectangle
        {
            StrokeThickness = 1,
            StrokeDashArray = [4, 2],
            RadiusX = 4,
            RadiusY = 4,
            IsHitTestVisible = false
        };
        WorkspaceDesign.UseResource(border, Shape.StrokeProperty, "PelrelorGroupBorderBrush");
        panel.Children.Add(border);
        content.Margin = new Thickness(15);
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>
    /// Lists each item as a title, shown as a link when IsNavigate is set, a platform-adjusted
    /// description and a date, all inside one dashed panel.
    /// </summary>
    private static Control NewsItems(IEnumerable<NewFeatureItem> items)
    {
        var container = new StackPanel();
        foreach (var item in items)
        {
            var itemContent = new StackPanel { Margin = new Thickness(0, 0, 0, 15) };
            Control title = item.IsNavigate
                ? StartLink(item.Title, item.NavigateUri)
                : new WpfMonochromeTextBlock
                {
                    Text = item.Title,
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = new("Segoe UI, Malgun Gothic, Apple SD Gothic Neo, Noto Sans CJK KR, sans-serif"), MatchWpfLineMetrics = true, ClipToBounds = false,
                    TextWrapping = TextWrapping.NoWrap,
                    Margin = new(0, 0, 0, 8)
                };
            itemContent.Children.Add(title);
            var description = new WpfMonochromeTextBlock
            {
                Text = DesktopPlatform.ForThisComputer(item.Description),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MatchWpfLineMetrics = true, ClipToBounds = false
            };
            WorkspaceDesign.UseResource(description, TextBlock.ForegroundProperty, "PelrelorSecondaryTextBrush");
            itemContent.Children.Add(description);
            var date = new WpfTextBlock
            {
                Text = item.Date,
                FontSize = 11,
                FontFamily = new("Segoe UI, sans-serif"), MatchWpfLineMetrics = true, ClipToBounds = false,
                Margin = new(0, 2, 0, 0)
            };
            WorkspaceDesign.UseResource(date, TextBlock.ForegroundProperty, "PelrelorMutedTextBrush");
            itemContent.Children.Add(date);
            container.Children.Add(itemContent);
        }
        return StartPanel(container);
    }

    /// <summary>
    /// Builds an underlined link button with no padding or border; the URI must be absolute,
    /// because Uri with UriKind.Absolute throws on a relative string.
    /// </summary>
    private static HyperlinkButton StartLink(string title, string uri, bool wrap = false)
    {
        var button = new HyperlinkButton
        {
            Content = new WpfMonochromeTextBlock
            {
                Text = title,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontSize = 14,
                FontFamily = new("Segoe UI, Malgun Gothic, Apple SD Gothic Neo, Noto Sans CJK KR, sans-serif"),
                FontWeight = FontWeight.SemiBold,
                TextDecorations = TextDecorations.Underline,
                MatchWpfLineMetrics = true, ClipToBounds = false
            },
            NavigateUri = new(uri, UriKind.Absolute),
            Margin = new(0, 0, 0, 8),
            Padding = new(0), BorderThickness = new(0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("start-link");
        return button;
    }

    /// <summary>
    /// Asks for a save location and writes the transcript there, rechecking after the picker
    /// returns because the document may have been closed or switched while the dialog was open.
    /// </summary>
    private async Task ExportAsync(WorkspaceDocumentVM document)
    {
        if (document.IsDisposed || DataContext != document) return;
        try
        {
            if (TopLevel.GetTopLevel(this) is not { } top) return;
            using var file = await top.StorageProvider.SaveFilePickerAsync(new() { Title = Strings.Work_ExportDisplayedDataTitle, SuggestedFileName = "capture.txt", DefaultExtension = "txt" });
            if (file is null || document.IsDisposed || DataContext != document) return;
            // Only pickers that yield a local file path are supported; other storage items fail
            // with a message shown as the document error.
            var path = file.TryGetLocalPath() ?? throw new NotSupportedException(Strings.Work_ExportNeedsLocalFile);
            // What is written is decided by the document's ExportTranscriptAsync; this method
            // supplies only the path.
            await document.ExportTranscriptAsync(path);
        }
        catch (OperationCanceledException) when (document.IsDisposed) { }
        catch (Exception ex) { if (!document.IsDisposed && DataContext == document) document.ErrorMessage = ex.Message; }
    }
}
