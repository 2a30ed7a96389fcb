/*
 * Builds, entirely in code, a settings dialog whose cards edit a CustomizingSettings draft through
 * two-way bindings, with a footer that holds error text and OK/Cancel buttons. The draft starts as
 * a snapshot from the CustomizingVM and is replaced once InitializeAsync has loaded the persisted
 * settings. ApplyAsync hands the draft back to the view model, but only after the font-size editor
 * and both color editors have validated their pending input. Initialization, apply and dispose
 * each run as one shared task kept in a field, and a _disposed flag is rechecked after every await
 * and callback so that late continuations do nothing. SetBusy disables the fields and both
 * commands while the view loads or saves, and a nested NumericUpDown subclass parses its text only
 * when the user really edited it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.DialogViewModel;
using CustomizingSettings = PELRELOR.ViewModel.DialogViewModel.CustomizingSettings;
using CustomizingVM = PELRELOR.ViewModel.DialogViewModel.CustomizingVM;
using Resource = PELRELOR.ViewModel.Properties.Resource;
using Path = Avalonia.Controls.Shapes.Path;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Dialog content for local preferences and external component configuration.
/// </summary>
public sealed class LocalSettingsView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
    /// <summary>
    /// Path markup parsed with Geometry.Parse in CreateCard. It is the default header icon for
    /// switches, and both color cards use it.
    /// </summary>
    private const string CaptionHeaderIconData =
        "M1783 988v18q0 9 1 18v18q0 9-1 18l259 161l-159 383l-297-68q-24 26-50 50l68 297l-383 159" +
        "l-161-259h-18q-9 0-18 1h-18q-9 0-18-1l-161 259l-383-159l68-297q-26 24-50-50l-297 68L6 1221" +
        "l259-161v-18q0-9-1-18v-18q0-9 1-18L6 827l159-383l297 68q24-26 50-50l-68-297L827 6l161 259" +
        "h18q9 0 18-1h18q9 0 18 1L1221 6l383 159l-68 297q26 24 50 50l297-68l159 383z" +
        "m-117 130q2-24 4-47t2-48q0-23-2-47t-4-47l236-147l-86-208l-271 63q-31-38-63-70t-71-64" +
        "l63-271l-208-86l-148 236q-23-2-47-4t-47-2q-24 0-47 2t-48 4L782 146l-208 86l63 271" +
        "q-38 31-70 63t-64 71l-271-63l-86 208l236 148q-2 24-4 47t-2 48q0 23 2 47t4 47" +
        "l-236 147l86 208l271-63q31 38 63 70t71 64l-63 271l208 86l148-236q23 2 47 4t47 2" +
        "q24 0 47-2t48-4l147 236l208-86l-63-271q38-31 70-63t64-71l271 63l86-208z" +
        "m-642-470q78 0 146 29t120 81t80 119t30 147q0 78-29 146t-81 120t-119 80t-147 30" +
        "q-78 0-146-29t-120-81t-80-119t-30-147q0-78 29-146t81-120t119-80t147-30" +
        "m0 640q55 0 103-20t84-57t56-84t21-103q0-55-20-103t-57-84t-84-56t-103-21" +
        "q-55 0-103 20t-84 57t-56 84t-21 103q0 55 20 103t57 84t84 56t103 21";
    /// <summary>
    /// Path markup for the icon on the history-view cards, passed explicitly by each caller in that
    /// group.
    /// </summary>
    private const string HistoryHeaderIconData =
        "M1792 384v1408h-128V646q-66 59-149 90t-171 32V640q54 0 103-15t92-44t75-69t55-89" +
        "l17-39zm-896 0h128v1408H896v-640H256v640H128V384h128v640h640z";

    /// <summary>
    /// View model that supplies snapshots, loads persisted settings, and applies and saves a draft.
    /// It is assigned only in the constructor.
    /// </summary>
    private readonly CustomizingVM _settings;
    /// <summary>
    /// Optional presenter for a save failure. ApplyCoreAsync awaits it after leaving the busy
    /// state, and if presenting fails, that failure is folded into the inline error.
    /// </summary>
    private readonly Func<Exception, Task>? _showErrorAsync;
    /// <summary>
    /// Root panel of all cards. Its DataContext is the current Draft, so every binding path
    /// resolves against CustomizingSettings, and toggling IsEnabled here locks all editors at once.
    /// </summary>
    private readonly StackPanel _fields;
    private readonly TextBlock _error;
    private readonly FontSizeEditor _fontEditor;
    /// <summary>
    /// Shared initialization task, created on the first InitializeAsync and never reset, so a
    /// failed load stays failed for every later call.
    /// </summary>
    private Task? _initializeTask;
    /// <summary>
    /// Current or last apply. While it is still running, ApplyAsync returns it instead of starting
    /// another save.
    /// </summary>
    private Task<bool>? _applyTask;
    /// <summary>
    /// Completes when the save phase of an apply ends, before any error prompt, so WhenIdleAsync
    /// and disposal never wait on a modal dialog.
    /// </summary>
    private Task? _applyIoTask;
    private Task? _disposeTask;
    /// <summary>
    /// Exception already shown in the inline error. WhenIdleAsync ignores it when the view model
    /// reports that same instance again.
    /// </summary>
    private Exception? _reportedIoFailure;
    /// <summary>
    /// Set first in DisposeAsync. Continuations and event handlers check it because they can still
    /// run after disposal has started.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// These three are assigned in InitializeColorSettings, which the constructor calls, hence the
    /// null-forgiving initializers.
    /// </summary>
    private SettingsColorEditor _foregroundColorEditor = null!;
    private SettingsColorEditor _selectionColorEditor = null!;
    private SelectableTextBlock _colorPreview = null!;

    /// <summary>
    /// Adds the color group and preview panel to _fields and subscribes to theme changes. Each
    /// color editor receives UpdateColorPreview as its callback, and both are gated by CanEdit.
    /// </summary>
    private void InitializeColorSettings()
    {
        var colors = CreateGroup(Strings.Script_TextColorSettings);
        colors.Name = "EditorColorSettings";
        _foregroundColorEditor = new(nameof(CustomizingSettings.Foreground),
            Strings.Script_ForegroundColor, false, CanEdit, UpdateColorPreview);
        _selectionColorEditor = new(
            nameof(CustomizingSettings.SelectedTextBackground), Strings.Script_SelectionBackgroundColor,
            true, CanEdit, UpdateColorPreview);
        colors.Items.Add(CreateCard(nameof(CustomizingSettings.Foreground),
            Strings.Script_ForegroundColor, _foregroundColorEditor, CaptionHeaderIconData,
            Strings.Script_ForegroundColorDescription));
        colors.Items.Add(CreateCard(nameof(CustomizingSettings.SelectedTextBackground),
            Strings.Script_Selection, _selectionColorEditor, CaptionHeaderIconData,
            Strings.Script_SelectionColorDescription));
        var preview = new StackPanel
        {
            Name = "EditorColorPreviewPanel",
            Spacing = 6,
            Margin = new Thickness(12,
                0, 12, 22)
        };
        preview.Children.Add(new TextBlock {
            Text = Strings.Script_Preview,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        });
        // The preview text is this prefix line followed by the selected sample; the prefix length
        // is reused below to place the selection.
        var colorPreviewPrefix = "PELRELOR · " + Strings.Ui_ColorPreviewSampleText + "\n";
        // The selection starts right after the prefix's newline and spans the sample plus one more
        // character, the space before the separator. For example, a 20-character prefix and an
        // 8-character sample select indices 20 to 29, so the selection color is shown on real
        // text.
        _colorPreview = new SelectableTextBlock
        {
            Name = "EditorColorPreview",
            Text = $"{colorPreviewPrefix}{Strings.Script_ColorPreviewSelectedSample} · 0123456789 ABCDEF",
            FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12),
            SelectionStart = colorPreviewPrefix.Length,
            SelectionEnd = colorPreviewPrefix.Length + 1 + Strings.Script_ColorPreviewSelectedSample.Length,
            MinHeight = 64
        };
        AutomationProperties.SetName(_colorPreview, Strings.Script_ColorPreviewName);
        var previewBackground = new Border { Child = _colorPreview, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
        // Background and border are set through WorkspaceDesign.UseResource with resource keys,
        // not fixed brushes, matching how the cards are styled.
        WorkspaceDesign.UseResource(previewBackground, Border.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(previewBackground, Border.BorderBrushProperty, "PelrelorBorderBrush");
        preview.Children.Add(previewBackground);
        var resetColors = new Button
        {
            Name = "ResetEditorColors",
            Content = Strings.Script_RestoreDefaultColors,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinHeight = 28,
            Padding = new Thickness(8, 3)
        };
        // Resets both editors to their defaults and does nothing while busy or disposed. The
        // second reset is skipped if disposal began during the first.
        resetColors.Click += (_, _) =>
        {
            if (!CanEdit()) return;
            _foregroundColorEditor.UseDefault();
            if (!_disposed)
                _selectionColorEditor.UseDefault();
        };
        preview.Children.Add(resetColors);
        _fields.Children.Add(colors);
        _fields.Children.Add(preview);
        // Removed again in DisposeColorEditors. The handler refreshes both editors and the preview
        // for the new theme variant.
        ActualThemeVariantChanged += ColorsThemeChanged;
        // Binds the editors to the constructor's snapshot; InitializeCoreAsync calls this again
        // after it replaces Draft.
        BindColorDraft();
    }

    /// <summary>
    /// Points both color editors at the current Draft and redraws the preview. The repeated
    /// disposal checks stop partway if disposal began during an earlier step.
    /// </summary>
    private void BindColorDraft()
    {
        if (_disposed) return;
        _foregroundColorEditor.BindDraft(Draft);
        if (_disposed) return;
        _selectionColorEditor.BindDraft(Draft);
        if (!_disposed)
            UpdateColorPreview();
    }

    /// <summary>
    /// Called by ApplyCoreAsync after the font commit and before saving. An exception thrown here
    /// is caught there, shown as the apply error, and the save is skipped.
    /// </summary>
    private void ValidateColorInputs()
    {
        _foregroundColorEditor.ValidateForApply();
        _selectionColorEditor.ValidateForApply();
    }

    /// <summary>
    /// Runs on each theme variant change until DisposeColorEditors detaches it, and checks disposal
    /// between steps.
    /// </summary>
    private void ColorsThemeChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        _foregroundColorEditor.RefreshTheme();
        if (!_disposed)
            _selectionColorEditor.RefreshTheme();
        if (!_disposed)
            UpdateColorPreview();
    }

    /// <summary>
    /// Both brushes are rebuilt from each editor's EffectiveColor. The null checks cover calls that
    /// arrive while InitializeColorSettings is still assigning the three fields.
    /// </summary>
    private void UpdateColorPreview()
    {
        if (_disposed || _colorPreview == null || _foregroundColorEditor == null ||
            _selectionColorEditor == null)
            return;
        _colorPreview.Foreground = new SolidColorBrush(_foregroundColorEditor.EffectiveColor);
        _colorPreview.SelectionBrush = new SolidColorBrush(_selectionColorEditor.EffectiveColor);
    }

    /// <summary>
    /// Called from DisposeCoreAsync. The theme handler is detached before the editors are disposed,
    /// so no refresh reaches them afterwards.
    /// </summary>
    private void DisposeColorEditors()
    {
        ActualThemeVariantChanged -= ColorsThemeChanged;
        _foregroundColorEditor.Dispose();
        _selectionColorEditor.Dispose();
    }

    /// <summary>
    /// Gets the pending changes until the user applies or discards them.
    /// </summary>
    public CustomizingSettings Draft { get; private set; }
    /// <summary>Gets whether this dialog owns uncommitted work.</summary>
    public bool IsBusy { get; private set; }
    /// <summary>Gets the last configuration or I/O failure.</summary>
    public Exception? LastError { get; private set; }
    /// <summary>Gets the Apply command.</summary>
    public IAsyncRelayCommand ApplyCommand { get; }
    /// <summary>Gets the Cancel command.</summary>
    public IRelayCommand CancelCommand { get; }
    /// <inheritdoc/>
    public event EventHandler? CloseRequested;
    /// <summary>Gets the localized error shown above the footer buttons.</summary>
    public string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Initializes the view with its saved settings and optional error presenter.
    /// </summary>
    public LocalSettingsView(CustomizingVM settings, Func<Exception, Task>? showErrorAsync = null)
    {
        MinWidth = 460;
        MinHeight = 420;
        UseLayoutRounding = false;
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _showErrorAsync = showErrorAsync;
        // Initial draft, so the bindings have a source before loading. InitializeCoreAsync
        // replaces it with a fresh snapshot once the persisted settings are loaded.
        Draft = settings.CreateSettingsSnapshot();
        // Resource overrides keyed by ThemeResourceKind apply only inside this view's resource
        // scope.
        Resources[ThemeResourceKind.GridSplitterPreviewOpacity.ToResourceKey()] = 20.0;
        // Both commands use CanEdit, so their buttons are disabled while busy or disposed. SetBusy
        // and DisposeCoreAsync raise NotifyCanExecuteChanged to refresh them.
        ApplyCommand = new AsyncRelayCommand(async () => await ApplyAsync(), CanEdit);
        CancelCommand = new RelayCommand(Discard, CanEdit);
        // Three rows: the scrolling fields take the remaining space, and the separator and footer
        // below take their natural height.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse("*,Auto,Auto") };
        Resources[ThemeResourceKind.MediumLeftMarginThickness.ToResourceKey()] =
            new Thickness(12);
        Resources[ThemeResourceKind.ThinBorderThickness.ToResourceKey()] =
            new Thickness(1);
        Resources[ThemeResourceKind.ThinCornerRadius.ToResourceKey()] =
            new CornerRadius(3);
        // Reaches into the SettingsCard template to give its description presenter a small top
        // margin. It matches only cards that carry the local-settings-card class, which CreateCard
        // adds.
        Styles.Add(new Style(selector => selector.OfType<ActiproSoftware.UI.Avalonia.Controls.SettingsCard>()
            .Class("local-settings-card").Template().OfType<ContentPresenter>().Name("PART_DescriptionPresenter"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0)) }
        });
        _fields = new StackPanel
        {
            Name = "LocalSettingsFields",
            Margin = new Thickness(20),
            DataContext = Draft
        };
        var captions = CreateGroup(Strings.Script_HistoryViewSettings);
        // The returned toggle is kept so the time-format box can take its enabled state from it.
        var displayTimeInfo = AddSwitch(captions, Strings.Script_DisplayTime,
            nameof(CustomizingSettings.DisplayTimeInfo), iconData: HistoryHeaderIconData);
        // Editable, so the user can type a format of their own as well as pick one of the presets.
        var timeFormat = new ComboBox
        {
            Name = "MonitorTimeFormatSetting",
            IsEditable = true,
            Width = 210,
            MinHeight = 28,
            ItemsSource = PELRELOR.Common.Text.MonitorTimestampFormat.Presets,
            MaxDropDownHeight = 240
        };
        // The PropertyChanged trigger writes each keystroke into Draft.TimeFormat at once, so
        // Apply sees the latest text even without a focus change.
        timeFormat.Bind(ComboBox.TextProperty, new Binding(nameof(CustomizingSettings.TimeFormat))
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        // Enabled only while the display-time switch is checked. The binding reads the toggle
        // itself, not the draft.
        timeFormat.Bind(IsEnabledProperty, new Binding(nameof(ToggleSwitch.IsChecked)) { Source = displayTimeInfo });
        ToolTip.SetTip(timeFormat, Strings.Script_TimeFormatTip);
        captions.Items.Add(CreateCard(nameof(CustomizingSettings.TimeFormat), Strings.Script_TimeFormat, timeFormat,
            HistoryHeaderIconData));
        AddSwitch(captions, Strings.Script_HighlightSameWords,
            nameof(CustomizingSettings.ComHistoryWordHighlight),
            Strings.Script_WordHighlight, HistoryHeaderIconData);
        AddSwitch(captions, Strings.Script_MarkReceivedData, nameof(CustomizingSettings.MarkingInputData),
            Strings.Script_CreateInputMarker, HistoryHeaderIconData);
        AddSwitch(captions, Strings.Script_EchoSentData, nameof(CustomizingSettings.EchoSentData),
            iconData: HistoryHeaderIconData);
        AddSwitch(captions, Strings.Script_DefaultFollowOutput, nameof(CustomizingSettings.DefaultFollowOutput),
            iconData: HistoryHeaderIconData);
        // The commit callback writes a parsed, range-checked value straight into Draft.
        // FontSizeEditor invokes it only after its own checks, and the callback does nothing once
        // the view is disposed.
        _fontEditor = new(value => { if (!_disposed) Draft.TranscriptFontSize = (double)value; })
        {
            // This 8 to 32 range is also what CommitPendingInput enforces on typed text. For
            // example, typing 40 and pressing OK fails with the font size range error and keeps
            // the dialog open.
            Minimum = 8,
            Maximum = 32,
            Increment = 1,
            FormatString = "0",
            MinHeight = 28,
            Width = 110
        };
        // Keeps spinner and draft in step through NumberInputConverter; typed text is additionally
        // committed through the callback after FontSizeEditor validates it.
        _fontEditor.Bind(NumericUpDown.ValueProperty, new Binding(nameof(CustomizingSettings.TranscriptFontSize))
        {
            Mode = BindingMode.TwoWay,
            Converter = NumberInputConverter.Instance
        });
        captions.Items.Add(CreateCard(nameof(CustomizingSettings.TranscriptFontSize),
            Strings.Script_TranscriptFontSize, _fontEditor, HistoryHeaderIconData));
        _fields.Children.Add(captions);
        var sender = CreateGroup(Strings.Script_DataSender);
        AddSwitch(sender, Strings.Script_SmokeEffect, nameof(CustomizingSettings.SmokeEffect),
            Strings.Script_TypingEffect);
        AddSwitch(sender, Strings.Script_SenderHighlightSameWords, nameof(CustomizingSettings.DataSenderWordHighlight),
            Strings.Script_WordHighlight);
        AddSwitch(sender, Strings.Script_AutoSelectFocusedDocument,
            nameof(CustomizingSettings.AutoSelectFocusedDocument), Strings.Script_FollowActiveDocument);
        AddSwitch(sender, Strings.Script_DefaultAppendNewLine, nameof(CustomizingSettings.DefaultAppendNewLine));
        _fields.Children.Add(sender);
        var ports = CreateGroup(Resource.COMPortExplorer);
        AddSwitch(ports, Strings.Script_ShowPortDeviceName, nameof(CustomizingSettings.ShowComPortCaption),
            Strings.Script_ShowCaption);
        _fields.Children.Add(ports);
        // Runs after the other groups, so colors appear last. It also assigns the three color
        // fields that UpdateColorPreview needs.
        InitializeColorSettings();
        // Disabled horizontal scrolling measures the fields to the dialog's width instead of
        // letting them grow sideways.
        var scroller = new ScrollViewer
        {
            Content = _fields,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        root.Children.Add(scroller);
        var separator = new Separator { Name = "LocalSettingsSeparator", Margin = new Thickness(10, 5) };
        Grid.SetRow(separator, 1);
        root.Children.Add(separator);
        var footer = new StackPanel
        {
            Name = "LocalSettingsFooter",
            Spacing = 6,
            Margin = new Thickness(20, 15,
                20, 15)
        };
        // Error text is capped at two lines with an ellipsis, and SetError puts the full message
        // in the tooltip. The block stays hidden until an error is set.
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = false };
        _error.Classes.Add("error");
        footer.Children.Add(_error);
        var buttons = new StackPanel
        {
            Name = "LocalSettingsButtons",
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button { Content = Resource.Cancel, Command = CancelCommand, MinWidth = 80,
            Height = 30, MinHeight = 30,
            Margin = new Thickness(5) };
        cancel.Classes.Add("secondary");
        var ok = new Button { Content = Resource.OK, Command = ApplyCommand, MinWidth = 80,
            Height = 30, MinHeight = 30,
            Margin = new Thickness(5) };
        buttons.Children.AddRange(AvaloniaDialogService.DialogButtons(ok, cancel, ok, cancel));
        footer.Children.Add(buttons);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;
    }

    /// <summary>Loads persisted settings without mutating user edits.</summary>
    /// <param name="cancellationToken">Cancels only the caller's observation.</param>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Must run on the UI thread because it touches controls and the shared task field without
        // locking.
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the first call starts loading; later calls, including the one inside
        // ApplyCoreAsync, observe the same task.
        if (_initializeTask == null)
        {
            // RunContinuationsAsynchronously keeps awaiting callers from running inline inside
            // TrySetResult, where they would reenter this view in the middle of an update.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _initializeTask = completion.Task;
            // The returned task is discarded; CompleteInitializationAsync forwards every outcome
            // into the completion instead.
            _ = CompleteInitializationAsync(completion);
        }
        // WaitAsync lets a caller stop waiting on its own token without cancelling the shared
        // load. A cancelled caller gets OperationCanceledException while loading carries on.
        return _initializeTask.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Maps the core outcome onto the shared completion and keeps a cancellation as a cancelled
    /// task rather than a fault.
    /// </summary>
    private async Task CompleteInitializationAsync(TaskCompletionSource completion)
    {
        try { await InitializeCoreAsync(); completion.TrySetResult(); }
        catch (OperationCanceledException cancellation) { completion.TrySetCanceled(cancellation.CancellationToken); }
        catch (Exception exception) { completion.TrySetException(exception); }
    }

    private async Task InitializeCoreAsync()
    {
        // Busy for the whole load, so fields and commands stay disabled while Draft is swapped.
        SetBusy(true);
        try
        {
            if (_disposed) return;
            await _settings.EnsureLoadedAsync();
            if (_disposed) return;
            // Replaces Draft rather than editing it. The font editor's typed state is reset so
            // stale text is not committed into the new draft, then setting _fields.DataContext
            // moves every binding over.
            Draft = _settings.CreateSettingsSnapshot();
            _fontEditor.ResetInput();
            _fields.DataContext = Draft;
            if (!_disposed)
                BindColorDraft();
        }
        catch (Exception exception) when (!_disposed)
        {
            // Reported only while the view is alive. The failure is remembered so WhenIdleAsync
            // can ignore it if the view model reports it again, then rethrown to fault the shared
            // task.
            _reportedIoFailure = exception;
            SetError(exception);
            throw;
        }
        finally { if (!_disposed) SetBusy(false); }
    }

    /// <summary>Validates and persists pending changes.</summary>
    public Task<bool> ApplyAsync()
    {
        // UI-thread only, like InitializeAsync, because the task fields and controls are not
        // synchronized.
        Dispatcher.UIThread.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second click or call during an apply gets the running task back instead of starting a
        // second save.
        if (_applyTask is { IsCompleted: false }) return _applyTask;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Separate completion for the save phase. ApplyCoreAsync completes it before any error
        // dialog is shown.
        var ioCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _applyTask = completion.Task;
        _applyIoTask = ioCompletion.Task;
        // The returned task is discarded; CompleteApplyAsync forwards the result, cancellation or
        // fault into the completion.
        _ = CompleteApplyAsync(completion, ioCompletion);
        return _applyTask;
    }

    private async Task CompleteApplyAsync(TaskCompletionSource<bool> completion, TaskCompletionSource ioCompletion)
    {
        // TrySetResult in the finally does nothing when ApplyCoreAsync has already completed
        // ioCompletion.
        try { completion.TrySetResult(await ApplyCoreAsync(ioCompletion)); }
        catch (OperationCanceledException cancellation) { completion.TrySetCanceled(cancellation.CancellationToken); }
        catch (Exception exception) { completion.TrySetException(exception); }
        finally { ioCompletion.TrySetResult(); }
    }

    private async Task<bool> ApplyCoreAsync(TaskCompletionSource ioCompletion)
    {
        // Holds a validation or save failure so it can be presented after the busy state is
        // cleared.
        Exception? failure = null;
        try
        {
            // Ensures persisted settings have loaded first. If loading failed, that exception
            // escapes here, outside the inner catch, and faults this apply as well.
            await InitializeAsync();
            if (_disposed)
                return false;
            SetBusy(true);
            // Clears the previous error so a successful retry leaves no stale message.
            SetError(null);
            if (_disposed)
                return false;
            try
            {
                // Order matters: the font editor first commits pending text into Draft and throws
                // if it is out of range, then the color inputs are validated, and only then is
                // Draft saved. Any throw skips the later steps.
                _fontEditor.CommitPendingInput(throwOnInvalid: true);
                ValidateColorInputs();
                await _settings.ApplyAndSaveAsync(Draft);
            }
            catch (Exception exception)
            {
                failure = exception;
                if (!_disposed)
                {
                    _reportedIoFailure = exception;
                    SetError(exception);
                }
            }
        }
        finally
        {
            // Completes the save phase before any error prompt, so disposal waiting in
            // WhenIdleAsync is not held up by a modal dialog.
            ioCompletion.TrySetResult();
            if (!_disposed) SetBusy(false);
        }
        if (failure != null)
        {
            // Present outside the busy scope so the dialog is never disabled while modal.
            if (_showErrorAsync != null && !_disposed)
            {
                try { await _showErrorAsync(failure); }
                catch (Exception presentationFailure)
                {
                    if (!_disposed)
                        SetError(new AggregateException(
                            Strings.Script_SettingsSaveAndPromptFailed,
                            failure, presentationFailure));
                }
            }
            return false;
        }
        // The dialog asks to close only after a successful save. True is returned even if disposal
        // started meanwhile, because the save did complete.
        if (!_disposed) CloseRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Requests that the dialog close without saving pending changes.</summary>
    public void Discard()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Ignored while busy, so closing cannot cut into a load or save in progress.
        if (_disposed || IsBusy)
            return;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Waits until pending initialization, apply and settings operations have finished.</summary>
    public async Task WhenIdleAsync()
    {
        // Initialization failures are swallowed here because InitializeCoreAsync has already
        // reported them or they surface through the task itself.
        if (_initializeTask != null)
            try { await _initializeTask; } catch (Exception) { }
        // This task cannot fault, since it is only ever completed with TrySetResult.
        if (_applyIoTask != null)
            await _applyIoTask;
        // Waits for the view model's own outstanding work. An exception is ignored only if it is
        // the very instance already shown; any other exception propagates.
        try { await _settings.WaitForPendingOperationsAsync(); }
        catch (Exception exception) when (ReferenceEquals(exception, _reportedIoFailure)) { }
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        // Off the UI thread, the call is posted to the dispatcher and its task is wrapped, because
        // the body touches controls.
        if (!Dispatcher.UIThread.CheckAccess())
            return new ValueTask(Dispatcher.UIThread.InvokeAsync(() => DisposeAsync().AsTask()));
        // Repeated calls share the first dispose task.
        if (_disposeTask != null)
            return new ValueTask(_disposeTask);
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _disposeTask = completion.Task;
        // The flag is set before any await, so pending continuations and handlers stand down.
        // Clearing CloseRequested prevents a late close notification.
        _disposed = true;
        CloseRequested = null;
        _ = DisposeCoreAsync(completion);
        return new ValueTask(_disposeTask);
    }

    private async Task DisposeCoreAsync(TaskCompletionSource completion)
    {
        try
        {
            // Locks the fields at once, releases the color editors, and refreshes the commands so
            // their buttons show as disabled through CanEdit.
            _fields.IsEnabled = false;
            DisposeColorEditors();
            ApplyCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            // Waits for pending load, save I/O and view-model work. IsBusy is cleared only
            // afterwards, because in-flight paths skip SetBusy(false) once disposed.
            await WhenIdleAsync();
            IsBusy = false;
            completion.TrySetResult();
        }
        catch (Exception exception) { completion.TrySetException(exception); }
    }

    /// <summary>
    /// Gate for both commands and the color reset button.
    /// </summary>
    private bool CanEdit() => !_disposed && !IsBusy;

    private void SetBusy(bool value)
    {
        IsBusy = value;
        // Fields stay disabled after disposal even when busy clears.
        _fields.IsEnabled = !value && !_disposed;
        ApplyCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private void SetError(Exception? exception)
    {
        LastError = exception;
        // ErrorMessage is the exception's message, or empty when the error is cleared. The tooltip
        // repeats it because the block trims to two lines.
        ErrorMessage = exception?.Message ?? string.Empty;
        _error.Text = ErrorMessage;
        ToolTip.SetTip(_error, ErrorMessage);
        _error.IsVisible = exception != null;
    }

    /// <summary>
    /// Builds a bound toggle inside a card and adds it to the group; the header defaults to the
    /// title and the icon to CaptionHeaderIconData. The toggle is named after the property path and
    /// the card after path plus Card, for example EchoSentData and EchoSentDataCard.
    /// </summary>
    private static ToggleSwitch AddSwitch(SettingsGroup group, string title, string path, string? header = null,
        string? iconData = null)
    {
        var toggle = new ToggleSwitch
        {
            Name = path,
            // Names only the choices; the card header and description carry the
            // setting's identity, so repeating it here would be heard twice.
            OffContent = Strings.Script_Disable,
            OnContent = Strings.Script_Enable,
            Padding = new Thickness(0)
        };
        ThemeProperties.SetToggleSwitchHasFarAffinity(toggle, true);
        AutomationProperties.SetName(toggle, title);
        ToolTip.SetTip(toggle, title);
        // The two-way path resolves against the DataContext the toggle inherits from _fields,
        // which is the Draft.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        // Only EchoSentData and ShowComPortCaption get a description; every other switch has none.
        string? description = path switch
        {
            nameof(CustomizingSettings.EchoSentData) => Strings.Script_EchoSentDataDescription,
            nameof(CustomizingSettings.ShowComPortCaption) => Strings.Script_ShowComPortCaptionDescription,
            _ => null
        };
        group.Items.Add(CreateCard(path, header ?? title, toggle,
            iconData ?? CaptionHeaderIconData, description));
        return toggle;
    }

    private static SettingsCard CreateCard(string path, string header, Control content, string iconData,
        string? description = null)
    {
        var card = new SettingsCard
        {
            Name = $"{path}Card",
            Header = header,
            Description = description,
            Content = content,
            IsWrapped = false,
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            HeaderTemplate = HeaderTemplate(FontWeight.Normal)
        };
        // Custom template, so descriptions render at size 11 with wrapping and the description
        // brush instead of the card's default presentation.
        card.DescriptionTemplate = new FuncDataTemplate<object?>((value, _) =>
        {
            var block = new TextBlock {
                Text = value?.ToString(),
                FontSize = 11,
                FontWeight = FontWeight.Normal,
                TextWrapping = TextWrapping.Wrap
            };
            WorkspaceDesign.UseResource(block, TextBlock.ForegroundProperty,
                "PelrelorSettingsDescriptionBrush");
            return block;
        });
        card.Classes.Add("local-settings-card");
        WorkspaceDesign.UseResource(card, TemplatedControl.BackgroundProperty, "PelrelorCanvasBrush");
        WorkspaceDesign.UseResource(card, TemplatedControl.BorderBrushProperty, "PelrelorRaisedBrush");
        WorkspaceDesign.UseResource(card, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        var iconPath = new Path
        {
            Data = Geometry.Parse(iconData),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false
        };
        // The icon fill follows the card's Foreground, which is set from the text brush just
        // above.
        iconPath.Bind(Shape.FillProperty, new Binding(nameof(SettingsCard.Foreground)) { Source = card });
        card.HeaderIcon = iconPath;
        return card;
    }

    private static SettingsGroup CreateGroup(string header)
    {
        // Bold header template and bottom margin make each group read as a section; the children
        // are the cards added through Items.
        var group = new SettingsGroup
        {
            Header = header,
            Spacing = 2,
            Margin = new Thickness(0, 0, 0, 22),
            Padding = new Thickness(0, 6, 0, 0),
            // Primary text: each group heading acts as a section title for the cards
            // beneath it.
            HeaderTemplate = HeaderTemplate(FontWeight.Bold)
        };
        WorkspaceDesign.UseResource(group, TemplatedControl.ForegroundProperty, "PelrelorTextBrush");
        return group;
    }

    /// <summary>A header template with a single, constant text treatment.</summary>
    private static FuncDataTemplate<object?> HeaderTemplate(FontWeight weight) => new((value, _) => new TextBlock
        {
            Text = value?.ToString(),
            FontSize = 12,
            FontWeight = weight,
            TextWrapping = TextWrapping.NoWrap
        });

    /// <summary>
    /// NumericUpDown that parses its text only when the user actually edited it. Typing and
    /// Backspace/Delete set _userTyped, and a clipboard cut or paste counts only after a later text
    /// or caret change confirms it. CommitPendingInput runs on focus loss, Enter, template changes
    /// and Apply; it checks against Minimum and Maximum and passes valid values to the callback.
    /// </summary>
    private sealed class FontSizeEditor : NumericUpDown
    {
        private readonly Action<decimal> _commit;
        private TextBox? _textBox;
        /// <summary>
        /// Set by typing, Backspace/Delete or a confirmed clipboard edit, and cleared by each
        /// commit attempt.
        /// </summary>
        private bool _userTyped;
        /// <summary>
        /// Stays set until a valid commit, a spin or ResetInput, so Apply keeps failing while bad
        /// text remains.
        /// </summary>
        private bool _invalidInput;
        /// <summary>
        /// Pending paste or cut event from the inner text box. It is kept until a commit, or until
        /// the box loses focus without any change.
        /// </summary>
        private RoutedEventArgs? _clipboardInput;
        private bool _clipboardMutation;
        // Navigation keys, select-all chords and pointer input move the caret and
        // selection without editing; everything else is edit input.
        private int _selectionNavigationDepth;
        /// <summary>
        /// Uses the NumericUpDown control theme instead of looking up one keyed by this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(NumericUpDown);

        internal FontSizeEditor(Action<decimal> commit)
        {
            _commit = commit;
            // Registered with handledEventsToo, so edits are noticed even when the inner TextBox
            // marks the event handled.
            AddHandler(InputElement.TextInputEvent, (_, _) => _userTyped = true,
                RoutingStrategies.Tunnel, true);
            // Backspace and Delete change text without a TextInput.
            AddHandler(InputElement.KeyDownEvent, (_, args) =>
            {
                if (args.Key is Key.Back or Key.Delete)
                    _userTyped = true;
            }, RoutingStrategies.Tunnel, true);
            // The tunnel handler increments the navigation depth and the bubble handler decrements
            // it, so the depth is nonzero only while a navigation key or pointer event is being
            // routed. Caret moves inside that window are not taken as clipboard edits.
            AddHandler(InputElement.KeyDownEvent, (_, args) =>
            {
                if (IsSelectionNavigation(args)) _selectionNavigationDepth++;
            }, RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.KeyDownEvent, (_, args) =>
            {
                if (IsSelectionNavigation(args)) _selectionNavigationDepth--;
            }, RoutingStrategies.Bubble, true);
            // Pointer press, move and release are bracketed the same way, since clicking or
            // dragging also moves the caret and selection.
            AddHandler(InputElement.PointerPressedEvent, BeginPointerNavigation,
                RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.PointerPressedEvent, EndPointerNavigation,
                RoutingStrategies.Bubble, true);
            AddHandler(InputElement.PointerMovedEvent, BeginPointerNavigation,
                RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.PointerMovedEvent, EndPointerNavigation,
                RoutingStrategies.Bubble, true);
            AddHandler(InputElement.PointerReleasedEvent, BeginPointerNavigation,
                RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.PointerReleasedEvent, EndPointerNavigation,
                RoutingStrategies.Bubble, true);
            // Record clipboard commands; ClipboardMutation decides whether they changed the text.
            AddHandler(TextBox.PastingFromClipboardEvent, ClipboardInput,
                RoutingStrategies.Bubble, true);
            AddHandler(TextBox.CuttingToClipboardEvent, ClipboardInput,
                RoutingStrategies.Bubble, true);
        }

        /// <summary>
        /// Arrows, Home/End, PageUp/PageDown and Ctrl or Cmd+A. For example, Ctrl+A matches here,
        /// while a plain A does not and counts as typing through TextInput.
        /// </summary>
        private static bool IsSelectionNavigation(KeyEventArgs args)
        {
            if (args.Key is Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End)
                return true;
            return args.Key == Key.PageUp || args.Key == Key.PageDown
                || args.Key == Key.A && (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        }

        private void BeginPointerNavigation(object? sender, PointerEventArgs args) => _selectionNavigationDepth++;

        private void EndPointerNavigation(object? sender, PointerEventArgs args) => _selectionNavigationDepth--;

        /// <summary>
        /// Ignores events from other text boxes. A new clipboard command replaces the previous
        /// record and resets its confirmation.
        /// </summary>
        private void ClipboardInput(object? sender, RoutedEventArgs args)
        {
            if (args.Source != _textBox) return;
            _clipboardInput = args;
            _clipboardMutation = false;
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs args)
        {
            // Commits text typed into the old template part before it is replaced, then moves the
            // property handler to the new PART_TextBox.
            CommitPendingInput(false);
            if (_textBox != null)
                _textBox.PropertyChanged -= ClipboardMutation;
            base.OnApplyTemplate(args);
            _textBox = args.NameScope.Find<TextBox>("PART_TextBox");
            if (_textBox != null)
                _textBox.PropertyChanged += ClipboardMutation;
        }

        private void ClipboardMutation(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (sender != _textBox || _clipboardInput == null)
                return;
            // Focus was lost with no confirmed change, so the clipboard command had no effect and
            // is forgotten.
            if (args.Property == InputElement.IsFocusedProperty && !_textBox.IsFocused && !_clipboardMutation)
            {
                _clipboardInput = null;
                return;
            }
            // A text change, or a caret or selection change outside navigation input,
            // counts as a clipboard edit.
            var input = _clipboardInput;
            // An event marked handled is treated as cancelled and is never confirmed.
            if (input is { Handled: false })
            {
                if (args.Property == TextBox.TextProperty
                    || _selectionNavigationDepth == 0 && (args.Property == TextBox.CaretIndexProperty
                        || args.Property == TextBox.SelectionStartProperty
                        || args.Property == TextBox.SelectionEndProperty))
                {
                    _clipboardMutation = true;
                }
            }
        }

        /// <summary>
        /// Forgets all pending edit state without committing. It is used after loading a new draft
        /// and after a spin.
        /// </summary>
        internal void ResetInput()
        {
            _userTyped = false;
            _invalidInput = false;
            _clipboardInput = null;
            _clipboardMutation = false;
        }

        internal void CommitPendingInput(bool throwOnInvalid)
        {
            // A confirmed, unhandled clipboard command counts as typing; the record is consumed
            // either way.
            var input = _clipboardInput;
            if (input is { Handled: false } && _clipboardMutation)
                _userTyped = true;
            _clipboardInput = null;
            _clipboardMutation = false;
            if (_userTyped)
            {
                _userTyped = false;
                // Parses the live text-box text with the control's own number style and format,
                // and falls back to Text before a template exists. For example, 12 commits 12,
                // while 7, 40 or letters set _invalidInput and leave Draft unchanged.
                if (decimal.TryParse(_textBox?.Text ?? Text, ParsingNumberStyle, NumberFormat, out var parsed)
                    && parsed >= Minimum && parsed <= Maximum)
                {
                    _invalidInput = false;
                    _commit(parsed);
                }
                else _invalidInput = true;
            }
            // Only Apply passes true; commits on focus loss and Enter keep invalid text silently
            // until then.
            if (throwOnInvalid && _invalidInput)
                throw new ArgumentOutOfRangeException(null,
                    Strings.Script_FontSizeRangeError);
        }

        protected override void OnLostFocus(FocusChangedEventArgs args)
        {
            CommitPendingInput(false);
            base.OnLostFocus(args);
        }

        protected override void OnKeyDown(KeyEventArgs args)
        {
            if (args.Key == Key.Enter)
                CommitPendingInput(false);
            base.OnKeyDown(args);
        }

        protected override void OnSpin(SpinEventArgs args)
        {
            // After the base spin has changed Value, a value in range is committed and the typed
            // state cleared, so older typed text cannot later overwrite the spun value.
            base.OnSpin(args);
            if (Value is { } spun && spun >= Minimum && spun <= Maximum)
            {
                ResetInput();
                _commit(spun);
            }
        }
    }
}
