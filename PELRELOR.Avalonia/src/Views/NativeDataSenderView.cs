/*
 * Hosts a text editor that edits the data of a LocalDataSenderVM taken from the DataContext. The
 * constructor wires the editor, its font size, word wrap and line number controls, localized key
 * tips, title sizing and the two flyouts once. The attach and detach events then bind and unbind
 * the sender, icons and popup sizing each time the control enters or leaves the visual tree. The
 * _detached flag, set on detach and cleared on attach, keeps DataContext changes from binding the
 * sender while the control is off-screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Threading;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed partial class NativeDataSenderView : UserControl
{
    private readonly Flyout _integrityFlyout;
    private readonly Flyout _helpFlyout;
    private readonly ScrollViewer _integrityViewport;
    private readonly TextBox _title;
    private readonly PelrelorTextEditor _editor;
    /// <summary>
    /// Each loaded icon bitmap is paired with the control that shows it.
    /// </summary>
    private readonly List<(ContentControl Host, Bitmap Source)> _iconSources = [];
    private LocalDataSenderVM? _sender;
    /// <summary>
    /// Stores the Common object whose bookmark and input-marker annotations the editor is showing,
    /// so annotations are cleared only when that object changes.
    /// </summary>
    private DataSenderVM? _annotationOwner;
    private bool _synchronizingData;
    private bool _dataSynchronizationQueued;
    private bool _detached;
    private long _editorRevision;
    private bool _hasMeasuredTitleText;
    private IDisposable? _popupWidthBinding;
    private IDisposable? _popupHeightBinding;
    private SenderSmokeLayer? _typingSmoke;
    private ComboBox? _fontFamily;
    private bool _synchronizingFont;
    private bool _suppressTypingSmoke;
    private bool _smokeQueued;
    private long _smokeEpoch;
    private long _smokeRevision;
    private bool _selectingScriptFile;

    public NativeDataSenderView()
    {
        InitializeComponent();
        _editor = this.FindControl<PelrelorTextEditor>("SenderDataEditor")!;
        InitializeEditorPresentation();
        _editor.TextChanged += EditorTextChanged;
        // Tunnel routing lets these handlers see key presses and typed text before the editor
        // handles them.
        _editor.AddHandler(KeyDownEvent, EditorKeyDown, RoutingStrategies.Tunnel);
        _editor.AddHandler(TextInputEvent, EditorTextInput, RoutingStrategies.Tunnel);
        DataContextChanged += (_, _) => BindSender();
        this.FindControl<NumericUpDown>("SenderEditorFontSize")!.ValueChanged += (_, change) =>
        {
            // A cleared numeric box gives a null value, which leaves the editor font size
            // unchanged.
            if (change.NewValue is {} size)
                _editor.FontSize = (double)size;
        };
        this.FindControl<CheckBox>("SenderWordWrap")!.IsCheckedChanged += (_, _) => _editor.WordWrap = this.FindControl<CheckBox>("SenderWordWrap")!.IsChecked == true;
        this.FindControl<CheckBox>("SenderLineNumbers")!.IsCheckedChanged += (_, _) => _editor.ShowLineNumbers = this.FindControl<CheckBox>("SenderLineNumbers")!.IsChecked == true;
        this.FindControl<ContentControl>("SenderToolbarGripHost")!.Content = new WpfToolbarGrip
        {
            Name = "SenderToolbarGrip",
            Margin = new Thickness(2, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        LoadIcons();
        ToolTip.SetTip(this.FindControl<Button>("SenderSearch")!, string.Format(System.Globalization.CultureInfo.CurrentCulture, PELRELOR.Avalonia.Properties.Strings.Sender_SearchWithShortcut, PELRELOR.Avalonia.Services.CommandKeys.Text(Key.F, KeyModifiers.None)));
        var keyTip = this.FindControl<TextBlock>("SenderKeyTip")!;
        keyTip.Text = PELRELOR.Avalonia.Services.CommandKeys.ReturnKeyNames(keyTip.Text ?? string.Empty);
        var guideKeyText = PELRELOR.Avalonia.Properties.Strings.Sender_TextInputGuideKeys;
        // Only runs whose text is exactly the unconverted guide key string are rewritten with the
        // returned key names.
        foreach (var run in this.FindControl<TextBlock>("SenderTextInputGuide")!.Inlines!.OfType<global::Avalonia.Controls.Documents.Run>())
            if (run.Text == guideKeyText)
                run.Text = PELRELOR.Avalonia.Services.CommandKeys.ReturnKeyNames(guideKeyText);
        _title = this.FindControl<TextBox>("SenderTitle")!;
        _title.PropertyChanged += (_, change) =>
        {
            // Every property listed here can change the width the title text needs.
            if (change.Property == TextBox.TextProperty ||
                change.Property == TemplatedControl.FontFamilyProperty ||
                change.Property == TemplatedControl.FontSizeProperty ||
                change.Property == TemplatedControl.FontWeightProperty ||
                change.Property == TemplatedControl.FontStyleProperty ||
                change.Property == TemplatedControl.FontStretchProperty ||
                change.Property == TextBox.PaddingProperty ||
                change.Property == TextBox.BorderThicknessProperty ||
                change.Property == TextBox.PlaceholderTextProperty)
                UpdateTitleWidth();
        };
        UpdateTitleWidth();
        // These casts expect the XAML to assign a Flyout to both buttons; any other flyout type
        // throws here.
        _integrityFlyout = (Flyout)this.FindControl<Button>("SenderIntegrityOptions")!.Flyout!;
        _helpFlyout = (Flyout)this.FindControl<Button>("SenderTitleHelp")!.Flyout!;
        var helpTheme = WpfPopupPresenterTheme.Create("SenderHelpPopup");
        helpTheme.Setters.Add(new Setter(
            TemplatedControl.FontFamilyProperty,
            new DynamicResourceExtension("PelrelorUiFont")));
        helpTheme.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        helpTheme.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal));
        helpTheme.Setters.Add(new Setter(
            TemplatedControl.ForegroundProperty,
            new DynamicResourceExtension("SenderPopupTextBrush")));
        _helpFlyout.FlyoutPresenterTheme = helpTheme;
        // The initializer reads the flyout's current content before the assignment replaces it, so
        // the original help content becomes the snapper's child.
        _helpFlyout.Content = new SenderHelpPixelSnapper
        {
            Name = "SenderHelpPixelSnapper",
            Child = (Control?)_helpFlyout.Content,
            UseLayoutRounding = false
        };
        _integrityViewport = (ScrollViewer)_integrityFlyout.Content!;
        AttachedToVisualTree += (_, _) =>
        {
            // This is cleared first because BindSender returns at once while _detached is true.
            _detached = false;
            BindSender();
            LoadIcons();
            BoundPopupToOwner();
        };
        // Detaching unbinds the sender, hides every flyout this control owns and releases the
        // icons, so no popup stays open for a control that has left the tree.
        DetachedFromVisualTree += (_, _) => { _detached = true; UnbindSender(); ReleasePopupOwner(); _integrityFlyout.Hide(); _helpFlyout.Hide(); foreach (var name in new[] { "SenderFontOptions", "SenderBookmarkOptions", "SenderDisplayOptions", "SenderScriptOptions" }) this.FindControl<Button>(name)!.Flyout?.Hide(); ReleaseIcons(); };
    }

    private void BindSender()
    {
        if (_detached)
            return;

        // If the DataContext is already the bound sender, the method returns early so the same
        // object is not subscribed twice.
        if (ReferenceEquals(_sender, DataContext))
            return;

        UnbindSender();
        // A DataContext of any other type leaves _sender null, and the view stays unbound.
        _sender = DataContext as LocalDataSenderVM;
        if (_sender == null)
            return;
        // Rebinding to a sender that shares the same Common object keeps existing bookmarks. A
        // different Common object clears both annotation kinds before its data is loaded.
        if (!ReferenceEquals(_annotationOwner, _sender?.Common))
        {
            _editor.Annotate("bookmark", "clear");
            _editor.Annotate("input_marker", "clear");
            _annotationOwner = _sender?.Common;
        }

        if (_sender != null)
            _sender.Common.PropertyChanged += CommonChanged;
        // The order here is smoke enablement, then the font picker, then the editor text, and all
        // three read the newly bound sender.
        UpdateSenderSmokeEnabled();
        SynchronizeFontPicker();
        UpdateEditorFromCommon();
    }
}
