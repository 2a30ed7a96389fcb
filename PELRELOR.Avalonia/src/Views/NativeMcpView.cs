using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PELRELOR.Avalonia.Properties;
using PELRELOR.Avalonia.Services;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Avalonia.Views;

/// <summary>
/// Dialog content for the local MCP server: its state and address, start and stop, and the
/// registration of the server with the AI clients installed on this computer. The manager belongs
/// to the application, so closing the dialog leaves the server as it is.
/// </summary>
public sealed class NativeMcpView : UserControl, IWorkspaceDialog, IAsyncDisposable
{
    /// <inheritdoc/>
    public event EventHandler? CloseRequested;

    public NativeMcpView(LocalMcpManagerVM manager)
    {
        ArgumentNullException.ThrowIfNull(manager);
        // The data context is set before any binding is made, so every path below resolves against
        // the manager. The nameof paths fail to compile if a property is renamed.
        DataContext = manager;
        var root = new StackPanel { Name = "McpRoot", Spacing = 8, Margin = new Thickness(16) };

        var status = new TextBlock { Name = "McpStatus", FontWeight = FontWeight.SemiBold };
        status.Bind(TextBlock.TextProperty, new Binding(nameof(LocalMcpManagerVM.StatusText)));
        root.Children.Add(status);
        var url = new SelectableTextBlock { Name = "McpServerUrl", FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace") };
        url.Bind(TextBlock.TextProperty, new Binding(nameof(LocalMcpManagerVM.ServerUrl)));
        root.Children.Add(url);

        var server = new WrapPanel { Orientation = Orientation.Horizontal };
        server.Children.Add(Command("McpStart", Strings.Mcp_Start, nameof(LocalMcpManagerVM.StartCommand)));
        server.Children.Add(Command("McpStop", Strings.TXT_Stop, nameof(LocalMcpManagerVM.StopCommand)));
        root.Children.Add(server);

        root.Children.Add(new Separator());
        root.Children.Add(new TextBlock { Text = Strings.Mcp_Clients, FontWeight = FontWeight.SemiBold });
        var clients = new WrapPanel { Orientation = Orientation.Horizontal };
        clients.Children.Add(Command("McpRefresh", Strings.Script_Refresh, nameof(LocalMcpManagerVM.RefreshCommand)));
        clients.Children.Add(Command("McpRegister", Strings.Mcp_Register, nameof(LocalMcpManagerVM.RegisterCommand)));
        clients.Children.Add(Command("McpUnregister", Strings.Mcp_Unregister, nameof(LocalMcpManagerVM.UnregisterCommand)));
        root.Children.Add(clients);
        var clientStatus = new SelectableTextBlock { Name = "McpClientStatus", TextWrapping = TextWrapping.Wrap };
        clientStatus.Bind(TextBlock.TextProperty, new Binding(nameof(LocalMcpManagerVM.ClientStatusText)));
        root.Children.Add(clientStatus);

        // MinHeight matches Height so a theme minimum cannot make the bar taller.
        var busy = new ProgressBar { Name = "McpBusy", IsIndeterminate = true, Height = 4, MinHeight = 4 };
        busy.Bind(IsVisibleProperty, new Binding(nameof(LocalMcpManagerVM.IsBusy)));
        root.Children.Add(busy);
        var error = new TextBlock { Name = "McpError", TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("error");
        error.Bind(TextBlock.TextProperty, new Binding(nameof(LocalMcpManagerVM.ErrorMessage)));
        // The same message also drives visibility. A null or empty message hides the line instead
        // of leaving a blank row.
        error.Bind(IsVisibleProperty, new Binding(nameof(LocalMcpManagerVM.ErrorMessage)) { Converter = StringConverters.IsNotNullOrEmpty });
        root.Children.Add(error);

        // IsCancel lets Escape click this button, so Escape and a click both raise CloseRequested
        // and the host does the closing.
        var close = new Button { Name = "McpClose", Content = Resource.Close, MinWidth = 80, Height = 30, MinHeight = 30, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        root.Children.Add(close);
        Content = root;
    }

    /// <summary>Nothing to load: the manager already holds the server state.</summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>Lets go of the manager without stopping it.</summary>
    public ValueTask DisposeAsync()
    {
        // Dropping handlers and the data context detaches this view from the application-owned
        // manager. The server keeps running.
        CloseRequested = null;
        DataContext = null;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The command is bound by property name on the data context. The button's enabled state
    /// follows that command's CanExecute.
    /// </summary>
    private static Button Command(string name, string caption, string command)
    {
        // Margins sit only on the right and bottom, so wrapped rows stay spaced and the first
        // button stays flush left.
        var button = new Button { Name = name, Content = caption, MinHeight = 28, Padding = new Thickness(10, 3), Margin = new Thickness(0, 0, 6, 4) };
        button.Classes.Add("secondary");
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }
}
