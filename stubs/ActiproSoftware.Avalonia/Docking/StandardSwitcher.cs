// Stand-in for ActiproSoftware's Avalonia controls: the Ctrl+Tab window switcher, written from
// PELRELOR's calls (MainWindow.axaml, Views/WorkspaceSwitcher), not the vendor's code.
using ActiproSoftware.UI.Avalonia.Controls.Docking.Automation.Peers;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using DockingSR = ActiproSoftware.Properties.Docking.SR;
using DockingSRName = ActiproSoftware.Properties.Docking.SRName;

namespace ActiproSoftware.UI.Avalonia.Controls.Docking
{
    /// <summary>
    /// The list of open tool windows and documents the dock site shows while Ctrl+Tab is held;
    /// Tab moves through it and letting go of Ctrl activates the chosen window.
    /// </summary>
    public class StandardSwitcher : TemplatedControl
    {
        private ListBox? _tools;
        private ListBox? _documents;
        private List<DockingWindow> _order = [];
        private int _documentCount;
        private int _index;

        /// <summary>The window letting go of Ctrl would activate.</summary>
        internal DockingWindow? Selected => _index >= 0 && _index < _order.Count ? _order[_index] : null;

        /// <summary>Fills the lists, starting at the current window.</summary>
        internal void Load(IEnumerable<DockingWindow> documents, IEnumerable<DockingWindow> tools, DockingWindow? current)
        {
            var docs = documents.ToList();
            _documentCount = docs.Count;
            _order = [.. docs, .. tools];
            _index = current is null ? -1 : _order.IndexOf(current);
            Show();
        }

        /// <summary>Moves the choice forward or back, wrapping around.</summary>
        internal void Move(int step)
        {
            if (_order.Count == 0)
                return;
            _index = ((_index + step) % _order.Count + _order.Count) % _order.Count;
            Show();
        }

        internal void Clear()
        {
            _order = [];
            _documentCount = 0;
            Show();
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _documents = e.NameScope.Find<ListBox>("PART_Documents");
            _tools = e.NameScope.Find<ListBox>("PART_ToolWindows");
            Show();
        }

        /// <summary>Lists the window titles in the two columns and marks the chosen one.</summary>
        private void Show()
        {
            if (_documents is null || _tools is null)
                return;
            _documents.ItemsSource = _order.Take(_documentCount).Select(window => window.Title).ToList();
            _tools.ItemsSource = _order.Skip(_documentCount).Select(window => window.Title).ToList();
            _documents.SelectedIndex = _index < _documentCount ? _index : -1;
            _tools.SelectedIndex = _index >= _documentCount ? _index - _documentCount : -1;
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new StandardSwitcherAutomationPeer(this);

        internal static ControlTheme CreateTheme()
        {
            var theme = new ControlTheme(typeof(StandardSwitcher));
            theme.Setters.Add(new Setter(TemplateProperty, new FuncControlTemplate<StandardSwitcher>(static (switcher, scope) =>
            {
                Control Column(string header, string name, double width)
                {
                    var list = new ListBox { Name = name, MinWidth = width, IsHitTestVisible = false };
                    scope.Register(name, list);
                    return new DockPanel
                    {
                        Margin = new Thickness(8),
                        Children = { new TextBlock { Text = header, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6), [DockPanel.DockProperty] = Dock.Top }, list },
                    };
                }
                return new Border
                {
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            Column(DockingSR.GetString(DockingSRName.StandardSwitcher_ToolWindows), "PART_ToolWindows", 180),
                            Column(DockingSR.GetString(DockingSRName.StandardSwitcher_Documents), "PART_Documents", 220),
                        },
                    },
                }.Follow(Border.BackgroundProperty, switcher, BackgroundProperty)
                 .Follow(Border.BorderBrushProperty, switcher, BorderBrushProperty)
                 .Follow(Border.BorderThicknessProperty, switcher, BorderThicknessProperty);
            })));
            theme.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension(ModernTheme.DockingHeaderKey)));
            theme.Setters.Add(new Setter(BorderBrushProperty, new DynamicResourceExtension(ModernTheme.DockingBorderKey)));
            theme.Setters.Add(new Setter(BorderThicknessProperty, new DynamicResourceExtension(ThemeResourceKind.BorderThickness.ToResourceKey())));
            return theme;
        }
    }
}

namespace ActiproSoftware.UI.Avalonia.Controls.Docking.Automation.Peers
{
    /// <summary>The automation peer of a <see cref="StandardSwitcher"/>.</summary>
    public class StandardSwitcherAutomationPeer(StandardSwitcher owner) : ControlAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;
    }
}
