// Stand-in for ActiproSoftware's Avalonia controls: the in-window title bar, written from
// PELRELOR's calls (MainWindow.axaml, Views/WorkspaceTitleBar, Services/MacDesktopIntegration,
// MacMenuBar), not the vendor's code.
using System.Windows.Input;
using ActiproSoftware.Properties.Shared;
using ActiproSoftware.UI.Avalonia.Controls.Primitives;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace ActiproSoftware.UI.Avalonia.Controls.Primitives
{
    /// <summary>The base of title bars: content plus whether the window may be resized from it.</summary>
    public class ChromedTitleBar : ContentControl
    {
        public static readonly StyledProperty<bool> CanResizeProperty =
            AvaloniaProperty.Register<ChromedTitleBar, bool>(nameof(CanResize), true);

        /// <summary>Whether the window may change size (full screen) through this bar.</summary>
        public bool CanResize { get => GetValue(CanResizeProperty); set => SetValue(CanResizeProperty, value); }
    }
}

namespace ActiproSoftware.UI.Avalonia.Controls
{
    /// <summary>
    /// A title bar laid out as icon, left content, title content, right content and caption
    /// buttons. The window keeps its own system decorations; the caption buttons part holds the
    /// full-screen button when <see cref="IsFullScreenButtonAllowed"/>.
    /// </summary>
    public class WindowTitleBar : ChromedTitleBar
    {
        public static readonly StyledProperty<object?> IconProperty =
            AvaloniaProperty.Register<WindowTitleBar, object?>(nameof(Icon));
        public static readonly StyledProperty<bool> IsIconVisibleProperty =
            AvaloniaProperty.Register<WindowTitleBar, bool>(nameof(IsIconVisible), true);
        public static readonly DirectProperty<WindowTitleBar, bool> HasIconProperty =
            AvaloniaProperty.RegisterDirect<WindowTitleBar, bool>(nameof(HasIcon), o => o.HasIcon);
        public static readonly StyledProperty<object?> LeftContentProperty =
            AvaloniaProperty.Register<WindowTitleBar, object?>(nameof(LeftContent));
        public static readonly StyledProperty<object?> RightContentProperty =
            AvaloniaProperty.Register<WindowTitleBar, object?>(nameof(RightContent));
        public static readonly StyledProperty<bool> IsFullScreenButtonAllowedProperty =
            AvaloniaProperty.Register<WindowTitleBar, bool>(nameof(IsFullScreenButtonAllowed));
        public static readonly StyledProperty<ICommand?> ToggleFullScreenCommandProperty =
            AvaloniaProperty.Register<WindowTitleBar, ICommand?>(nameof(ToggleFullScreenCommand));

        private bool _hasIcon;

        public WindowTitleBar() => ToggleFullScreenCommand = new FullScreenCommand(this);

        /// <summary>The window icon shown at the start of the bar.</summary>
        public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public bool IsIconVisible { get => GetValue(IsIconVisibleProperty); set => SetValue(IsIconVisibleProperty, value); }
        /// <summary>Whether an icon is shown.</summary>
        public bool HasIcon { get => _hasIcon; private set => SetAndRaise(HasIconProperty, ref _hasIcon, value); }
        /// <summary>Content after the icon (a menu).</summary>
        public object? LeftContent { get => GetValue(LeftContentProperty); set => SetValue(LeftContentProperty, value); }
        /// <summary>Content before the caption buttons.</summary>
        public object? RightContent { get => GetValue(RightContentProperty); set => SetValue(RightContentProperty, value); }
        public bool IsFullScreenButtonAllowed { get => GetValue(IsFullScreenButtonAllowedProperty); set => SetValue(IsFullScreenButtonAllowedProperty, value); }
        /// <summary>The command of the full-screen button; by default it toggles the window's full screen.</summary>
        public ICommand? ToggleFullScreenCommand { get => GetValue(ToggleFullScreenCommandProperty); set => SetValue(ToggleFullScreenCommandProperty, value); }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IconProperty || change.Property == IsIconVisibleProperty)
                HasIcon = Icon is not null && IsIconVisible;
        }

        internal static ControlTheme CreateTheme()
        {
            var theme = new ControlTheme(typeof(WindowTitleBar));
            theme.Setters.Add(new Setter(TemplateProperty, new FuncControlTemplate<WindowTitleBar>(static (bar, scope) =>
            {
                var icon = TemplateParts.Presenter("PART_Icon", bar, IconProperty, null, scope)
                    .Follow(IsVisibleProperty, bar, HasIconProperty);
                icon.Margin = new Thickness(6, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                var fullScreen = new Button
                {
                    Padding = new Thickness(6, 2),
                    Background = Brushes.Transparent,
                    BorderThickness = default,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Content = new Path { Data = Geometry.Parse("M0,4 V0 H4 M6,0 H10 V4 M10,6 V10 H6 M4,10 H0 V6"), StrokeThickness = 1.2 }
                        .UseResource(Shape.StrokeProperty, ThemeResourceKind.DefaultForegroundBrush.ToResourceKey()),
                }.Follow(Button.CommandProperty, bar, ToggleFullScreenCommandProperty)
                 .Follow(IsVisibleProperty, bar, IsFullScreenButtonAllowedProperty);
                ToolTip.SetTip(fullScreen, SR.GetString(SRName.CaptionButton_EnterFullScreen));
                fullScreen.Click += (_, _) => ToolTip.SetTip(fullScreen, SR.GetString(
                    TopLevel.GetTopLevel(bar) is Window { WindowState: WindowState.FullScreen }
                        ? SRName.CaptionButton_ExitFullScreen : SRName.CaptionButton_EnterFullScreen));
                var buttons = new StackPanel { Name = "PART_CaptionButtons", Orientation = Orientation.Horizontal, Children = { fullScreen } };
                scope.Register(buttons.Name, buttons);
                var left = TemplateParts.Presenter("PART_LeftContentPresenter", bar, LeftContentProperty, null, scope);
                var right = TemplateParts.Presenter("PART_RightContentPresenter", bar, RightContentProperty, null, scope);
                var content = TemplateParts.Presenter("PART_ContentPresenter", bar, ContentProperty, ContentTemplateProperty, scope)
                    .Follow(ContentPresenter.HorizontalContentAlignmentProperty, bar, HorizontalContentAlignmentProperty)
                    .Follow(ContentPresenter.VerticalContentAlignmentProperty, bar, VerticalContentAlignmentProperty);
                DockPanel.SetDock(icon, Dock.Left);
                DockPanel.SetDock(buttons, Dock.Right);
                DockPanel.SetDock(left, Dock.Left);
                DockPanel.SetDock(right, Dock.Right);
                return new Border { Child = new DockPanel { Children = { icon, buttons, left, right, content } } }
                    .Follow(Border.BackgroundProperty, bar, BackgroundProperty)
                    .Follow(Decorator.PaddingProperty, bar, PaddingProperty);
            })));
            theme.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            return theme;
        }

        /// <summary>Switches the bar's window between full screen and normal.</summary>
        private sealed class FullScreenCommand : ICommand
        {
            private readonly WindowTitleBar _bar;

            public FullScreenCommand(WindowTitleBar bar)
            {
                _bar = bar;
                bar.AttachedToVisualTree += (_, _) => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                bar.PropertyChanged += (_, e) =>
                {
                    if (e.Property == CanResizeProperty)
                        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                };
            }

            public event EventHandler? CanExecuteChanged;

            public bool CanExecute(object? parameter) =>
                _bar.CanResize && TopLevel.GetTopLevel(_bar) is Window { CanResize: true };

            public void Execute(object? parameter)
            {
                if (TopLevel.GetTopLevel(_bar) is Window window && CanExecute(parameter))
                    window.WindowState = window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
            }
        }
    }
}
