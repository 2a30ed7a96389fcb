/*
 * Builds in code a form for setting up a TCP client test. It covers the server target, the client
 * run conditions, and a collapsed section for saving and loading named test scripts. Every input
 * binds by path to the inherited DataContext: the Config properties, SavedNames, SelectedSavedName
 * and the four commands. The view keeps no test values of its own. Small factory methods create
 * the controls with shared sizing, and Edit makes each binding two-way so every change reaches the
 * source at once.
 */
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;

namespace PELRELOR.Avalonia.Views;

public sealed class NativeTcpTestConfigView : UserControl
{
    public NativeTcpTestConfigView()
    {
        Name = "TcpTestConfiguration";
        // These theme resource keys are set on this control, so descendants resolve padding,
        // border thickness and corner radius from here before any application-level value.
        Resources[ThemeResourceKind.GlobalPadding.ToResourceKey()] = new Thickness(10);
        Resources[ThemeResourceKind.BorderThickness.ToResourceKey()] = new Thickness(1);
        Resources[ThemeResourceKind.DefaultCornerRadius.ToResourceKey()] = new CornerRadius(3);

        StackPanel root = new StackPanel { Spacing = 8 };
        root.Margin = new Thickness(10);
        // The script group is built first but is only added to root inside the Expander further
        // down. On screen it therefore follows the server and client groups.
        SettingsGroup script = Group(PELRELOR.ViewModel.Properties.Resource.ScriptSelection);
        StackPanel scriptContent = new StackPanel { Spacing = 6, MinWidth = 0 };
        scriptContent.Children.Add(Input("TcpTestFileName", "Config.FileName", Strings.Tcp_TestName, 260));
        ComboBox saved = new ComboBox
        {
            Name = "TcpTestSavedConfigurations",
            MinHeight = 26,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = Strings.Tcp_SelectSavedTest
        };
        saved.Bind(ItemsControl.ItemsSourceProperty, new Binding("SavedNames"));
        // The selection is written back to the source as soon as it changes, not when the combo
        // box loses focus.
        saved.Bind(SelectingItemsControl.SelectedItemProperty, Edit("SelectedSavedName"));
        AutomationProperties.SetName(saved, Strings.Tcp_SavedTcpTests);
        scriptContent.Children.Add(saved);
        WrapPanel scriptCommands = new WrapPanel { Orientation = Orientation.Horizontal };
        scriptCommands.Children.Add(Command("TcpTestNew", Strings.Tcp_NewTest, "NewCommand"));
        scriptCommands.Children.Add(Command("TcpTestSave", Strings.Tcp_SaveSettingsAndScript, "SaveCommand"));
        scriptCommands.Children.Add(Command("TcpTestLoad", Strings.Tcp_OpenSelectedTest, "LoadCommand"));
        scriptCommands.Children.Add(Command("TcpTestDelete", Strings.Tcp_DeleteSelectedTest, "DeleteCommand"));
        scriptContent.Children.Add(scriptCommands);
        script.Items.Add(Card(Strings.Tcp_Script, Strings.Tcp_ScriptCardDescription, scriptContent));
        SettingsGroup server = Group(PELRELOR.ViewModel.Properties.Resource.ServerConfiguration);
        CheckBox domain = new CheckBox
        {
            Name = "TcpTestUseDomain",
            Content = Strings.Tcp_ConnectByDomain,
            FontSize = 12
        };
        domain.Bind(ToggleButton.IsCheckedProperty, Edit("Config.IsDomainSelected"));
        // 253 is used as the length limit for both the IP box and the domain box.
        TextBox ip = Input("TcpTestServerIp", "Config.ServerIp", "127.0.0.1", 253);
        // The IP box and the domain box share one panel, and Config.IsDomainSelected drives their
        // visibility. BoolConverters.Not inverts it for the IP box, so only one is visible at a
        // time. Both stay bound, so the hidden value is kept.
        ip.Bind(Visual.IsVisibleProperty, new Binding("Config.IsDomainSelected") { Converter = BoolConverters.Not });
        TextBox hostName = Input("TcpTestDomain", "Config.Domain", "localhost", 253);
        hostName.Bind(Visual.IsVisibleProperty, new Binding("Config.IsDomainSelected"));
        StackPanel address = new StackPanel { Spacing = 4 };
        address.Children.Add(ip);
        address.Children.Add(hostName);
        WrapPanel target = new WrapPanel { Orientation = Orientation.Horizontal };
        target.Children.Add(Field(Strings.Tcp_ServerAddress, address, 280));
        // The port is limited to 1 through 65535.
        target.Children.Add(Field(PELRELOR.ViewModel.Properties.Resource.TCPPort, Number("TcpTestPort", "Config.ServerPort", 1, 65535), 160));
        StackPanel serverContent = new StackPanel { Spacing = 4 };
        serverContent.Children.Add(domain);
        serverContent.Children.Add(target);
        server.Items.Add(Card(Strings.Tcp_ConnectionTarget, Strings.Tcp_ConnectionTargetDescription, serverContent));
        root.Children.Add(server);
        SettingsGroup client = Group(PELRELOR.ViewModel.Properties.Resource.ClientConfiguration);
        WrapPanel clientSettings = new WrapPanel { Orientation = Orientation.Horizontal };
        clientSettings.Children.Add(Field(Strings.Tcp_ConcurrentConnections, Number("TcpTestClientCount", "Config.ClientCount", 1, 65535), 160));
        // The repeat count allows up to int.MaxValue, which Number receives as a decimal maximum.
        clientSettings.Children.Add(Field(Strings.Tcp_RepeatsPerClient, Number("TcpTestRepeatCount", "Config.RepeatCount", 1, int.MaxValue), 160));
        // The delay may be 0, unlike the other numbers, which start at 1.
        clientSettings.Children.Add(Field(Strings.Tcp_RepeatIntervalMs, Number("TcpTestDelay", "Config.DelayForProcessms", 0, 65535), 160));
        client.Items.Add(Card(Strings.Tcp_RunConditions, Strings.Tcp_RunConditionsDescription, clientSettings));
        root.Children.Add(client);
        root.Children.Add(new Expander
        {
            Name = "TcpTestSavedConfigurationExpander",
            Header = Strings.Tcp_SaveLoadScripts,
            Content = script,
            IsExpanded = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        });
        root.Children.Add(new TextBlock
        {
            Name = "TcpTestDescription",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Text = Strings.Tcp_ScriptEntryDescription,
            Classes = { "muted" }
        });
        // Content is assigned only after the whole tree is built.
        Content = root;
    }
    /// <summary>
    /// Edit is shared by the text boxes, number boxes, checkbox and saved-test combo box.
    /// PropertyChanged pushes every keystroke or step to the source.
    /// </summary>
    private static Binding Edit(string path) => new Binding(path)
    {
        Mode = BindingMode.TwoWay,
        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
    };
    private static SettingsGroup Group(string header) => new SettingsGroup { Header = header };
    private static SettingsCard Card(string header, string description, Control content) => new SettingsCard
    {
        Header = header,
        Description = description,
        Content = content,
        IsWrapped = true
    };
    /// <summary>
    /// Field gives each wrapped item a fixed width and a 12-unit right margin, so a WrapPanel moves
    /// whole fields onto the next row.
    /// </summary>
    private static StackPanel Field(string caption, Control content, double width) => new StackPanel
    {
        Width = width,
        Spacing = 3,
        Margin = new Thickness(0, 0, 12, 2),
        Children =
        {
            new TextBlock { Text = caption, FontSize = 12 },
            content
        }
    };
    private static TextBox Input(string name, string path, string placeholder, int maximumLength)
    {
        TextBox input = new TextBox
        {
            Name = name,
            PlaceholderText = placeholder,
            MaxLength = maximumLength,
            MinHeight = 26,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 0
        };
        input.Bind(TextBox.TextProperty, Edit(path));
        AutomationProperties.SetName(input, placeholder);
        return input;
    }
    /// <summary>
    /// The minimum and maximum arrive as decimals, and FormatString "0" shows whole numbers only.
    /// </summary>
    private static NumericUpDown Number(string name, string path, decimal minimum, decimal maximum)
    {
        NumericUpDown number = new NumericUpDown
        {
            Name = name,
            Minimum = minimum,
            Maximum = maximum,
            Increment = 1,
            FormatString = "0",
            MinHeight = 26,
            FontSize = 12,
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Binding binding = Edit(path);
        // NumberInputConverter sits between the bound source value and the control's Value on
        // every numeric binding.
        binding.Converter = NumberInputConverter.Instance;
        number.Bind(NumericUpDown.ValueProperty, binding);
        // The accessible name is chosen by matching the control name. Any name other than the
        // first three falls through to the repeat-interval text. "TcpTestDelay" takes that branch.
        AutomationProperties.SetName(number,
            name == "TcpTestPort" ? Strings.Tcp_TcpServerPort :
            name == "TcpTestClientCount" ? Strings.Tcp_ConcurrentConnections :
            name == "TcpTestRepeatCount" ? PELRELOR.ViewModel.Properties.Resource.RepeatCount :
            Strings.Tcp_RepeatIntervalMilliseconds);
        return number;
    }
    private static Button Command(string name, string caption, string command)
    {
        Button button = new Button
        {
            Name = name,
            Content = caption,
            MinHeight = 26,
            FontSize = 12,
            Padding = new Thickness(7, 2),
            Margin = new Thickness(0, 0, 6, 4),
            Classes = { "secondary" }
        };
        // This binding uses the default mode, so the button only reads the command from the
        // DataContext.
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }
}
