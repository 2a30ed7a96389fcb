/*
 * Builds a connection-profile panel each time the DataContext becomes an AvaloniaShellVM, and
 * leaves the view empty for any other context. The panel stacks a create button, an informational
 * footer and an expander that holds the profile list under a title and connect, edit and delete
 * buttons. The create and edit buttons share one flyout editor with profile and TCP inputs. Each
 * time the flyout opens it checks that this view and the same shell still own it, focuses the name
 * input and closes on Escape. A custom stack panel caps the list's height so the whole panel fits
 * a bounded height.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.Properties;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using ActiproSoftware.UI.Avalonia.Themes;
using ToolWindowViewModel = PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Avalonia.Views;

public sealed class SessionManagerView : UserControl
{
    /// <summary>
    /// Only the flyout and buttons from the latest Rebuild are valid targets. The flyout's CanShow
    /// compares against these fields, so a flyout left over from an earlier build can no longer
    /// open.
    /// </summary>
    private SessionEditorFlyout? _editorFlyout;
    private Button? _createButton;
    private Button? _editButton;

    public SessionManagerView()
    {
        // Every DataContext change rebuilds the whole tree, including a change to null.
        DataContextChanged += (_, _) => Rebuild();
        // Closes an open editor when the view leaves the visual tree, because the popup would
        // otherwise stay on screen.
        DetachedFromVisualTree += (_, _) => _editorFlyout?.Hide();
    }

    private void Rebuild()
    {
        // Teardown order matters. Clearing the fields first makes CanShow on the old flyout fail.
        // The old editor then loses its DataContext and content, so its bindings stop tracking the
        // previous shell.
        var oldFlyout = _editorFlyout;
        _editorFlyout = null;
        _createButton = null;
        _editButton = null;
        oldFlyout?.Hide();
        if (oldFlyout?.Content is Control oldEditor)
            oldEditor.DataContext = null;
        if (oldFlyout is not null)
            oldFlyout.Content = null;
        Content = null;
        if (DataContext is not AvaloniaShellVM shell)
            return;

        var create = new SessionEditorButton
        {
            Name = "NewConnectionProfile",
            Content = PELRELOR.Avalonia.Properties.Strings.Work_CreateNewConnection,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        create.Classes.Add("secondary");
        // Clicking runs NewProfileCommand through the base Button first, and AfterClick opens the
        // editor afterwards.
        create.Bind(Button.CommandProperty, new Binding("NewProfileCommand"));
        create.AfterClick = ShowEditor;
        // The title fills the remaining width and the three toolbar buttons take auto-sized
        // columns 1 to 3.
        var actions = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto"),
            MinHeight = 23,
            Children =
            {
                new TextBlock
                {
                    Text = PELRELOR.Avalonia.Properties.Strings.Work_ConnectionProfiles,
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                }
            }
        };
        var connect = ViewFactory.ToolbarButton(Resource.Connect, "Plug", nameof(AvaloniaShellVM.ConnectProfileCommand));
        connect.Name = "ConnectConnectionProfile";
        connect.Margin = new Thickness(2, 0);
        Grid.SetColumn(connect, 1);
        actions.Children.Add(connect);
        // Edit has no command and only opens the editor. The converter enables it only while
        // SelectedProfile is non-null, which matches CanShow's rule for the edit target.
        var edit = ViewFactory.ToolbarButton(Resource.Edit, "Edit", null);
        edit.Name = "EditConnectionProfile";
        edit.Margin = new Thickness(2, 0);
        edit.Bind(Button.IsEnabledProperty, new Binding(nameof(AvaloniaShellVM.SelectedProfile)) { Converter = new FuncValueConverter<ToolWindowViewModel.LocalConnectionProfile?, bool>(profile => profile is not null) });
        edit.Click += (_, _) => ShowEditor(edit);
        Grid.SetColumn(edit, 2);
        actions.Children.Add(edit);
        var delete = ViewFactory.ToolbarButton(Resource.Delete, "Waste", nameof(AvaloniaShellVM.DeleteProfileCommand));
        delete.Name = "DeleteConnectionProfile";
        delete.Margin = new Thickness(2, 0);
        Grid.SetColumn(delete, 3);
        actions.Children.Add(delete);
        // Runs after all three buttons are added. OfType<Button> skips the title TextBlock, so
        // only the toolbar buttons get the 22x22 size.
        foreach (var button in actions.Children.OfType<Button>())
        {
            button.Width = 22;
            button.Height = 22;
            button.MinHeight = 22;
            button.Padding = new Thickness(2);
        }
        var saved = new ListBox
        {
            Name = "ConnectionProfiles",
            Margin = new Thickness(5),
            Padding = new Thickness(0),
            MinHeight = 0,
            BorderThickness = new Thickness(1),
            Styles =
            {
                new Style(selector => selector.OfType<ListBoxItem>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(2)),
                        new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                    }
                }
            }
        };
        // This list and the editor's ComboBox bind to the same Sessions.Profiles and use two-way
        // SelectedProfile bindings, so both show the same selection.
        saved.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sessions.Profiles"));
        saved.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AvaloniaShellVM.SelectedProfile)) { Mode = BindingMode.TwoWay });
        saved.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<ToolWindowViewModel.LocalConnectionProfile>((_, _) =>
        {
            var label = new TextBlock { TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            label.Bind(ToolTip.TipProperty, new Binding("Name"));
            return new Border
            {
                Margin = new Thickness(0, 1),
                Padding = new Thickness(2),
                Child = label
            };
        });
        // The handler captures the shell of this build. The ReferenceEquals check stops a stale
        // handler from running a command on a different DataContext.
        saved.DoubleTapped += (_, _) =>
        {
            if (ReferenceEquals(DataContext, shell) &&
                saved.SelectedItem is ToolWindowViewModel.LocalConnectionProfile _ &&
                shell.ConnectProfileCommand.CanExecute(null))
                shell.ConnectProfileCommand.Execute(null);
        };
        var section = new Expander
        {
            Name = "ConnectionProfilesSection",
            Header = actions,
            IsExpanded = true,
            Margin = new Thickness(5),
            Padding = new Thickness(0, 0, 0, 0),
            Content = saved
        };
        // Overrides the theme's content padding only inside this expander's resource scope.
        section.Resources[ActiproSoftware.UI.Avalonia.Themes.ThemeResourceKind.ContentControlPadding.ToResourceKey()] = new Thickness(5, 3);
        section.Classes.Add("session-manager-section");
        // Reaches into the expander template's ToggleButton header to give it a 1px border,
        // limited to expanders with the session-manager-section class.
        section.Styles.Add(new Style(selector => selector.OfType<Expander>().Class("session-manager-section").Template().OfType<ToggleButton>())
        {
            Setters = { new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)) }
        });
        var footer = new RibbonFooterControl
        {
            Name = "SessionDevelopmentFooter",
            Kind = RibbonFooterKind.Informational,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(10, 5),
            BorderThickness = default
        };
        WorkspaceDesign.UseResource(footer, TemplatedControl.BackgroundProperty, "PelrelorWarningFooterBrush");
        var footerContent = new DockPanel();
        var footerIcon = WorkspaceDesign.Icon("Information", 16);
        footerIcon.Margin = new Thickness(0, 0, 5, 0);
        DockPanel.SetDock(footerIcon, global::Avalonia.Controls.Dock.Left);
        footerContent.Children.Add(footerIcon);
        var footerText = new TextBlock
        {
            Text = PELRELOR.Avalonia.Properties.Strings.Work_InDevelopment,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        WorkspaceDesign.UseResource(footerText, TextBlock.FontFamilyProperty, "PelrelorUiFont");
        footerContent.Children.Add(footerText);
        footer.Content = footerContent;
        // The panel reads the desired sizes of these four controls to cap the list. The first
        // three must also be added as children below.
        var root = new SessionListPanel(create, footer, section, saved)
        {
            Name = "SessionManagerRoot",
            VerticalAlignment = VerticalAlignment.Top
        };
        root.Children.Add(create);
        root.Children.Add(footer);
        root.Children.Add(section);

        var profileSelector = new ComboBox
        {
            Name = "ProfileSelector",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = PELRELOR.Avalonia.Properties.Strings.Work_ConnectionProfiles
        };
        profileSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sessions.Profiles"));
        profileSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AvaloniaShellVM.SelectedProfile)) { Mode = BindingMode.TwoWay });
        var profileName = ViewFactory.Input("ProfileName", PELRELOR.Avalonia.Properties.Strings.Work_ProfileNameWatermark);
        profileName.Name = "ProfileNameInput";
        var profileSettings = new Expander
        {
            Name = "ProfileSettings",
            Header = PELRELOR.Avalonia.Properties.Strings.Work_ProfileSettings,
            IsExpanded = false,
            Content = new StackPanel
            {
                Margin = new Thickness(5),
                Spacing = 4,
                Children =
                {
                    profileSelector,
                    profileName,
                    ViewFactory.Button(PELRELOR.Avalonia.Properties.Strings.Work_SaveSerialSettings, nameof(AvaloniaShellVM.SaveSerialProfileCommand), "secondary"),
                    ViewFactory.Button(PELRELOR.Avalonia.Properties.Strings.Work_SaveTcpSettings, nameof(AvaloniaShellVM.SaveTcpProfileCommand), "secondary")
                }
            }
        };
        // The second argument appears as the host field's watermark, in the same way profileName
        // passes its watermark.
        var tcpHost = ViewFactory.Input(nameof(AvaloniaShellVM.TcpHost), "127.0.0.1");
        tcpHost.Name = "TcpProfileHost";
        // Limits the port to 1–65535 in steps of 1, and FormatString "0" shows it without
        // decimals. NumberInputConverter converts the two-way TcpPort binding.
        var tcpPort = new NumericUpDown
        {
            Name = "TcpProfilePort",
            Minimum = 1,
            Maximum = 65535,
            Increment = 1,
            FormatString = "0"
        };
        tcpPort.Bind(NumericUpDown.ValueProperty, new Binding(nameof(AvaloniaShellVM.TcpPort)) { Mode = BindingMode.TwoWay, Converter = NumberInputConverter.Instance });
        Grid.SetColumn(tcpPort, 1);
        var tcp = new Expander
        {
            Name = "TcpSettings",
            Header = "TCP",
            IsExpanded = false,
            Content = new StackPanel
            {
                Margin = new Thickness(5),
                Spacing = 4,
                Children =
                {
                    new Grid
                    {
                        // The host fills the remaining width and the port field keeps a fixed
                        // 80-pixel column.
                        ColumnDefinitions = ColumnDefinitions.Parse("*,80"),
                        ColumnSpacing = 5,
                        Children =
                        {
                            tcpHost,
                            tcpPort
                        }
                    },
                    ViewFactory.Button(PELRELOR.Avalonia.Properties.Strings.Work_ConnectTcp, nameof(AvaloniaShellVM.ConnectTcpCommand), "secondary")
                }
            }
        };
        // The editor is given the shell explicitly as its DataContext. Rebuild clears this on
        // teardown.
        var editor = new StackPanel
        {
            Name = "ConnectionProfileEditor",
            DataContext = shell,
            MinWidth = 240,
            Children = { profileSettings, tcp }
        };
        _createButton = create;
        _editButton = edit;
        // One flyout instance is attached to both buttons. ShowAtCore tells them apart by target.
        _editorFlyout = new SessionEditorFlyout(this, shell, profileSettings, profileName, profileSelector) { Content = editor, Placement = PlacementMode.BottomEdgeAlignedLeft };
        FlyoutBase.SetAttachedFlyout(create, _editorFlyout);
        FlyoutBase.SetAttachedFlyout(edit, _editorFlyout);
        Content = root;
    }

    /// <summary>
    /// Does nothing when no flyout exists, which is the case whenever the DataContext is not a
    /// shell.
    /// </summary>
    private void ShowEditor(Control target)
        => _editorFlyout?.ShowAt(target);

    /// <summary>
    /// StyleKeyOverride makes this subclass take the ordinary Button theme.
    /// </summary>
    private sealed class SessionEditorButton : Button
    {
        public Action<Control>? AfterClick { get; set; }
        protected override Type StyleKeyOverride => typeof(Button);

        protected override void OnClick()
        {
            // Enabled state is read before base.OnClick because running the command may change
            // CanExecute. The editor opens only if the click itself was live.
            var enabled = IsEffectivelyEnabled;
            base.OnClick();
            if (enabled)
                AfterClick?.Invoke(this);
        }
    }

    private sealed class SessionEditorFlyout : Flyout
    {
        private SessionManagerView _owner = null!;
        private AvaloniaShellVM _shell = null!;
        private Expander _profileSettings = null!;
        private TextBox _input = null!;
        private ComboBox _profileSelector = null!;
        private bool _initialFocusApplied;
        private Control? _focusTarget;
        private TopLevel? _escapeOwner;
        private TopLevel? _escapePopup;
        public SessionEditorFlyout(SessionManagerView owner, AvaloniaShellVM shell, Expander profileSettings, TextBox input, ComboBox profileSelector)
        {
            _owner = owner; _shell = shell; _profileSettings = profileSettings; _input = input; _profileSelector = profileSelector;
        }

        /// <summary>
        /// Every show first passes CanShow. A fresh open then resets focus and Escape state,
        /// expands the profile section, and sets up Escape and focus only while the popup is still
        /// valid.
        /// </summary>
        protected override bool ShowAtCore(Control target, bool showAtPointer = false)
        {
            if (!CanShow(target))
                return false;
            // Showing again at the current open target skips setup, so Escape handlers and focus
            // are not reinstalled.
            if (IsOpen && ReferenceEquals(Target, target))
                return base.ShowAtCore(target, showAtPointer);
            CancelPendingFocus();
            RemoveEscapeHandlers();
            _profileSettings.IsExpanded = true;
            var shown = base.ShowAtCore(target, showAtPointer);
            if (shown && IsOpen && CanShow(target))
            {
                // Lays out the popup child before focusing. Layout can run code that closes the
                // flyout or changes ownership, so the state is checked again afterwards.
                Popup.Child?.UpdateLayout();
                if (!IsOpen || !CanShow(target))
                    return shown;
                InstallEscapeHandlers();
                _focusTarget = target;
                // If the input is not loaded yet, focus waits for Loaded. If it is loaded, focus
                // runs now, and CancelPendingFocus then unsubscribes so the handler cannot fire
                // twice.
                _input.Loaded += InputLoaded;
                if (_input.IsLoaded)
                    ApplyInitialFocus();
            }
            return shown;
        }

        protected override void OnClosed()
        {
            CancelPendingFocus();
            RemoveEscapeHandlers();
            base.OnClosed();
        }

        private void InputLoaded(object? sender, RoutedEventArgs args)
            => ApplyInitialFocus();

        private void ApplyInitialFocus()
        {
            // The target is read before CancelPendingFocus clears it, so a pending focus request
            // is used at most once.
            var target = _focusTarget;
            CancelPendingFocus();
            if (target is null || !IsOpen || !ReferenceEquals(Target, target) || !CanShow(target) || !_input.IsLoaded || !_input.IsEffectivelyVisible || !_input.IsEffectivelyEnabled ||
                TopLevel.GetTopLevel(_input) is null)
                return;
            // _initialFocusApplied is never reset, so SelectAll runs only on the first successful
            // focus of this flyout. For example, open, close and reopen still focuses the input on
            // the second opening but keeps the text selection. A rebuild creates a new flyout, so
            // the flag starts over.
            if (_input.Focus(NavigationMethod.Unspecified) && IsOpen && CanShow(target) && !_initialFocusApplied)
            {
                _initialFocusApplied = true;
                _input.SelectAll();
            }
        }

        private void CancelPendingFocus()
        {
            _focusTarget = null;
            _input.Loaded -= InputLoaded;
        }

        /// <summary>
        /// Handlers go on both the owner's top level and the popup's top level, because key presses
        /// inside the popup route to the popup's own top level. The ReferenceEquals check avoids
        /// registering twice when the two are the same.
        /// </summary>
        private void InstallEscapeHandlers()
        {
            RemoveEscapeHandlers();
            _escapeOwner = TopLevel.GetTopLevel(_owner);
            _escapePopup = Popup.Child is { } popupChild ? TopLevel.GetTopLevel(popupChild) : null;
            _escapeOwner?.AddHandler(InputElement.KeyDownEvent, EscapeRequested, RoutingStrategies.Bubble, handledEventsToo: false);
            if (!ReferenceEquals(_escapePopup, _escapeOwner))
                _escapePopup?.AddHandler(InputElement.KeyDownEvent, EscapeRequested, RoutingStrategies.Bubble, handledEventsToo: false);
        }

        private void EscapeRequested(object? sender, KeyEventArgs args)
        {
            // Escape is ignored while the profile drop-down is open, so that key press goes to the
            // drop-down instead of closing the editor.
            if (args.Key != Key.Escape || args.Handled || !IsOpen || Target is not { } target || !CanShow(target) || _profileSelector.IsDropDownOpen)
                return;
            // The key is marked handled only when HideCore actually closed the flyout.
            args.Handled = HideCore(true);
        }

        /// <summary>
        /// Mirrors the install guard so a shared top level is unsubscribed only once. Clearing the
        /// fields lets the next install start clean.
        /// </summary>
        private void RemoveEscapeHandlers()
        {
            _escapeOwner?.RemoveHandler(InputElement.KeyDownEvent, EscapeRequested);
            if (!ReferenceEquals(_escapePopup, _escapeOwner))
                _escapePopup?.RemoveHandler(InputElement.KeyDownEvent, EscapeRequested);
            _escapeOwner = null;
            _escapePopup = null;
        }

        /// <summary>
        /// The flyout may open only while all of these hold: the owner's DataContext is still this
        /// shell and the owner still holds this flyout. The target must be the create button, or
        /// the edit button with a profile selected. The owner and the target must both be visible
        /// in the same visible top level with a live platform window.
        /// </summary>
        private bool CanShow(Control target)
            => ReferenceEquals(_owner.DataContext, _shell) &&
               ReferenceEquals(_owner._editorFlyout, this) &&
               (ReferenceEquals(target, _owner._createButton) ||
                (ReferenceEquals(target, _owner._editButton) && _shell.SelectedProfile is not null)) &&
               _owner.IsEffectivelyVisible &&
               target.IsEffectivelyVisible &&
               TopLevel.GetTopLevel(_owner) is { } owner &&
               owner.IsVisible &&
               owner.PlatformImpl is not null &&
               ReferenceEquals(owner, TopLevel.GetTopLevel(target));
    }

    /// <summary>
    /// Shrinks the list's MaxHeight so the create button, the footer and the expanded section fit
    /// the available height. The list scrolls instead of growing past it.
    /// </summary>
    private sealed class SessionListPanel(Button create, Control footer, Expander section, ListBox list) : StackPanel
    {
        /// <summary>
        /// The section's height without the list, taken from the previous measure. It starts at 0,
        /// so the first cap is too generous until a pass measures it.
        /// </summary>
        private double _sectionOverhead;
        protected override Size MeasureOverride(Size availableSize)
        {
            // For example, a height of 400 with create 30, footer 50, overhead 40 and list margins
            // of 5 and 5 gives a list cap of 270. An unbounded height removes the cap, and the cap
            // never goes below 0.
            var bounded = double.IsFinite(availableSize.Height);
            var listMaximum = bounded
                ? Math.Max(0, availableSize.Height - create.DesiredSize.Height - footer.DesiredSize.Height
                    - _sectionOverhead - list.Margin.Top - list.Margin.Bottom)
                : double.PositiveInfinity;
            // MaxHeight is set only when the value changes, which avoids needless invalidation
            // during measure.
            if (list.MaxHeight != listMaximum)
                list.MaxHeight = listMaximum;

            var size = base.MeasureOverride(availableSize);
            if (bounded && section.IsExpanded)
            {
                // Overhead is refreshed from this pass's sizes only while the section is expanded,
                // since a collapsed section has no list height to subtract.
                _sectionOverhead = Math.Max(0, section.DesiredSize.Height - list.DesiredSize.Height);
                listMaximum = Math.Max(0, availableSize.Height - create.DesiredSize.Height - footer.DesiredSize.Height
                    - _sectionOverhead - list.Margin.Top - list.Margin.Bottom);
                // A second measure runs only if the corrected cap differs by more than 0.01. This
                // avoids repeat passes over floating-point noise.
                if (Math.Abs(list.MaxHeight - listMaximum) > .01)
                {
                    list.MaxHeight = listMaximum;
                    size = base.MeasureOverride(availableSize);
                }
            }
            return size;
        }
    }
}
