using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Avalonia.Views;
using PELRELOR.Mcp;
using PELRELOR.Tests.App;
using PELRELOR.Tests.Session;
using Waits = PELRELOR.Tests.Session.Session;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.AppJobs;

/// <summary>
/// Session jobs from the program's start (issues 7 and 11): the host's own service graph and
/// shell, its MCP server driven by an MCP client, and the sender and macro views on the headless
/// UI thread, against a socat pty pair standing in for the device. In the app-start collection,
/// which runs alone, since the host sets process-wide state.
/// </summary>
[Collection(nameof(AppStartTests))]
public sealed class ShellJobTests : IDisposable
{
    /// <summary>
    /// A separate temp root per test. Dispose removes it together with the pty files placed there.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pelrelor-shell-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>View ▸ Enter port manually ▸ Connect serial, as the flyout does it.</summary>
    private static async Task ConnectSerialAsync(AvaloniaShellVM shell, string port)
    {
        shell.ManualPortName = port;
        await shell.ConnectSerialCommand.ExecuteAsync(null);
        // StatusText is the failure message, so a refused connect shows the shell's reason.
        Assert.True(shell.Documents.Any(document => document.Source is LocalConnectionVM { Connected: true }), shell.StatusText);
    }

    /// <summary>A left click at the control's centre, as the headless pointer gives it.</summary>
    private static void Click(TopLevel window, Control control)
    {
        // TranslatePoint gives null when the control is not in the window's visual tree. The !
        // assumes it is shown.
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        // Runs the click's handlers before the next step reads their effect.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks into the field and types the text into it.</summary>
    private static void Type(TopLevel window, Control field, string text)
    {
        // KeyTextInput goes to the focused element, so the click comes first to give the field
        // focus.
        Click(window, field);
        window.KeyTextInput(text);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The named control of a view built in code, which has no name scope of its own.</summary>
    private static T Find<T>(Control view, string name) where T : Control =>
        view.GetVisualDescendants().OfType<T>().Single(control => control.Name == name);

    private static string Text(CallToolResult result) => Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;

    [AvaloniaFact]
    public async Task McpClientListsToolsAndDrivesTheShellsPtySession()
    {
        using var pty = await PtyPair.StartAsync(_root);
        await using var app = await ShellApp.StartAsync(_root);
        await ConnectSerialAsync(app.Shell, pty.AppSide);
        // The device side is opened after the app has connected to the other end.
        await using var device = pty.OpenDevice();
        await app.Mcp.StartAsync();
        // Url is set only once StartAsync has run, hence the !.
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(app.Get<PelrelorMcpServer>().Url!)
        }));

        var tools = (await client.ListToolsAsync()).Select(tool => tool.Name).ToArray();
        // Two hex bytes plus a two-byte CRC give the four bytes read below, 01 03 21 40.
        var sent = await client.CallToolAsync("send_serial_data", new Dictionary<string, object?>
        {
            ["portName"] = pty.AppSide, ["data"] = "01 03", ["format"] = "hex", ["integrity"] = "CRC16_MODBUS"
        });
        var frame = await Waits.ReadAsync(device, 4);
        await device.WriteAsync("temp 21\r\n"u8.ToArray());
        // Waits until the shell shows the line, so get_serial_data has it to return.
        await Waits.Until(() => app.Shell.Documents.Any(document => document.Transcript.Contains("temp 21")), "received line");
        var data = await client.CallToolAsync("get_serial_data", new Dictionary<string, object?> { ["portName"] = pty.AppSide, ["count"] = 5 });

        // Superset: every listed tool must be there; extra tools are allowed.
        Assert.Superset(new HashSet<string> { "list_serial_ports", "connect_serial_port", "send_serial_data", "get_serial_data",
            "calculate_serial_crc", "search_serial_data", "add_macro", "clear_serial_monitor" }, tools.ToHashSet());
        // IsError may be null, which also counts as success.
        Assert.True(sent.IsError is not true, Text(sent));
        Assert.Equal("01032140", Convert.ToHexString(frame));
        Assert.Contains("temp 21", Text(data));
    }

    [AvaloniaFact]
    public async Task SenderViewSendsItsPacketToTheConnectedSession()
    {
        using var pty = await PtyPair.StartAsync(_root);
        await using var app = await ShellApp.StartAsync(_root);
        await ConnectSerialAsync(app.Shell, pty.AppSide);
        await using var device = pty.OpenDevice();
        var view = new NativeDataSenderView { DataContext = app.Shell.Sender };
        var window = new Window { Content = view, Width = 1400, Height = 300 };
        window.Show();

        // The XAML view has a name scope, so FindControl works here, unlike the code-built macro
        // view.
        Type(window, view.FindControl<PelrelorTextEditor>("SenderDataEditor")!, "AT+GMR");
        Click(window, view.FindControl<Button>("SenderSend")!);

        // "AT+GMR" is 6 bytes and the sender appends CR LF, 6 + 2 = 8.
        Assert.Equal("AT+GMR\r\n", Encoding.ASCII.GetString(await Waits.ReadAsync(device, 8)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task MacroAddedInTheEditorAnswersReceivedData()
    {
        using var pty = await PtyPair.StartAsync(_root);
        await using var app = await ShellApp.StartAsync(_root);
        await ConnectSerialAsync(app.Shell, pty.AppSide);
        await using var device = pty.OpenDevice();
        var view = new MacroEditorView(app.Shell.Macros);
        var window = new Window { Content = view, Width = 900, Height = 650 };
        var closed = new TaskCompletionSource();
        // Subscribed before Show so the close request from Save and Close cannot be missed.
        view.CloseRequested += (_, _) => closed.TrySetResult();
        window.Show();
        await view.InitializeAsync();

        Click(window, Find<Button>(view, "MacroAdd"));
        Type(window, Find<TextBox>(view, "MacroMonitoringText"), "PING");
        Type(window, Find<TextBox>(view, "MacroReplyText"), "PONG");
        Click(window, Find<Button>(view, "MacroSaveAndClose"));
        // Waiting for the close means the macro is saved before the device writes.
        await closed.Task.WaitAsync(Waits.Timeout);
        // A line before PING checks that the macro matches its own line, not only the first data.
        await device.WriteAsync("boot\r\nPING\r\n"u8.ToArray());

        // StartsWith, because the reply can carry a line ending after the four bytes read.
        Assert.StartsWith("PONG", Encoding.ASCII.GetString(await Waits.ReadAsync(device, 4)));
        await view.DisposeAsync();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ProfilesSendersAndTheMcpServerComeBackAfterARestart()
    {
        // Port 0 picks a free port. The TCP profile is pointed at it so the restored profile can
        // dial it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using (var app = await ShellApp.StartAsync(_root))
        {
            var shell = app.Shell;
            (shell.ProfileName, shell.TcpHost, shell.TcpPort) = ("echo", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            await shell.SaveTcpProfileCommand.ExecuteAsync(null);
            foreach (var name in new[] { "board", "old" })
            {
                shell.NewProfileCommand.Execute(null);
                (shell.ProfileName, shell.ManualPortName) = (name, "/dev/ttyUSB9");
                await shell.SaveSerialProfileCommand.ExecuteAsync(null);
            }
            // Deletes the selected profile, the last one saved ("old"), leaving echo and board as
            // asserted below.
            await shell.DeleteProfileCommand.ExecuteAsync(null);
            shell.CreateSender(hex: true).Common.Data = "01 02";
            // Senders are saved explicitly; the second start reads them back.
            await shell.SaveSendersAsync();
            // Started in the first run so that RestoreAsync brings the server back in the second.
            await app.Mcp.StartAsync();
        }

        await using (var app = await ShellApp.StartAsync(_root))
        {
            var shell = app.Shell;
            await app.Mcp.RestoreAsync();
            Assert.Equal(["echo", "board"], shell.Sessions.Profiles.Select(profile => profile.Name));
            Assert.Contains(shell.Senders, sender => sender.Common is { HexMode: true, Data: "01 02" });
            Assert.True(app.Mcp.IsRunning);

            // Profiles[0] is the "echo" TCP profile, which dials the listener.
            shell.SelectedProfile = shell.Sessions.Profiles[0];
            await shell.ConnectProfileCommand.ExecuteAsync(null);
            // The accept proves the restored profile reached the listener; bounded so a missing
            // dial fails.
            using var peer = await listener.AcceptTcpClientAsync().WaitAsync(Waits.Timeout);
            await peer.GetStream().WriteAsync("hi\r\n"u8.ToArray());
            await Waits.Until(() => shell.Documents.Any(document => document.Transcript.Contains("hi")), "TCP data");
        }
    }
}
