using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Tests.Session;

/// <summary>
/// A serial session on a socat pty pair, built as the shell's Connect serial does:
/// a settings target COMPortVM for the typed port name inside a LocalConnectionVM.
/// </summary>
public sealed class SerialSessionTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public SerialSessionTests() => UiContextProvider.Initialize(_host);

    public void Dispose() => _host.Dispose();

    private LocalConnectionVM Connection(COMPortVM port) =>
        new(port, _host.Configuration, _host, new CustomizingVM(_host.Configuration, null!), new MacroDlgVM(_host.Configuration, _host), _host);

    [Fact]
    public async Task SerialRoundTripOverPtyPair()
    {
        using var pty = await PtyPair.StartAsync(_host.Root);
        var port = new COMPortVM(pty.AppSide);
        port.SetCOMPortProperty(new COMPortProperty { PortName = pty.AppSide, BaudRate = 115200 });
        await using var connection = Connection(port);
        using var monitor = new MonitorCapture(connection);

        await connection.ConnectAsync();
        await using var device = pty.OpenDevice();
        Assert.True(connection.Connected);
        Assert.True(port.IsPortOpen);

        await device.WriteAsync("OK 25\u00b0C\r\n"u8.ToArray());
        // "°" is two bytes in UTF-8 (C2 B0), so the line is 10 bytes. The counter is compared as
        // text.
        await Session.Until(() => connection.TotalReceivedBytes == "10", "received bytes");
        Assert.Equal("OK 25\u00b0C\r\n", monitor.Text);
        Assert.Equal("4F4B203235C2B0430D0A", monitor.Hex);

        await connection.InputDataToPortAsync("AT+GMR\r\n"u8.ToArray());
        await connection.InputDataToPortAsync(new byte[] { 0x01, 0xFF, 0x00 });
        // 8 bytes of "AT+GMR\r\n" plus 3 raw bytes make 11.
        Assert.Equal("AT+GMR\r\n"u8.ToArray().Concat(new byte[] { 0x01, 0xFF, 0x00 }), await Session.ReadAsync(device, 11));
        Assert.Equal("41542B474D520D0A01FF00", monitor.SentHex);

        // Applied to the open port as the MCP settings tool does, then announced.
        var changed = port.GetCOMPortProperty();
        // (A pty keeps 8 data bits and no parity, so baud and stop bits are what it can show.)
        (changed.BaudRate, changed.StopBits) = (9600, NewStopBits.Two);
        port.SetCOMPortProperty(changed);
        // The port is changed first and only then announced, matching the order the summary
        // message relies on.
        WeakReferenceMessenger.Default.Send(new COMPortConfigChangedMessage(port.GetCOMPortProperty()));
        var termios = await SttyAsync(pty.AppSide);
        Assert.Contains("speed 9600 baud", termios);
        // The leading space keeps "-cstopb" from matching.
        Assert.Contains(" cstopb", termios);
        Assert.Contains(string.Format(Resource.Vm_PortSummaryBaudRate, 9600), monitor.Messages);
        await device.WriteAsync("!"u8.ToArray());
        // Data still arriving shows the port kept working across the reconfiguration.
        await Session.Until(() => monitor.Text.EndsWith('!'), "data after the settings change");

        await connection.DisconnectAsync();
        Assert.False(connection.Connected);
        Assert.False(port.IsPortOpen);
        Assert.EndsWith($"({Resource.Disconnect})", connection.Title);
    }

    [Fact]
    public async Task FailedConnectIsReportedAndLeavesTheDocumentDisconnected()
    {
        // A port freed right after binding, so connecting to it is refused.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var tcp = new LocalConnectionVM("127.0.0.1", closedPort, _host.Configuration, _host,
            new CustomizingVM(_host.Configuration, null!), new MacroDlgVM(_host.Configuration, _host), _host);
        await using var serial = Connection(new COMPortVM(Path.Combine(_host.Root, "no-such-tty")));

        await Assert.ThrowsAnyAsync<SocketException>(() => tcp.ConnectAsync());
        await Assert.ThrowsAnyAsync<Exception>(() => serial.ConnectAsync());

        Assert.Equal(Resource.Conn_TcpConnectionRefused, tcp.ExceptionMessage);
        Assert.NotEmpty(serial.ExceptionMessage);
        Assert.False(tcp.Connected || serial.Connected || tcp.IsConnecting || serial.IsConnecting);
        // Sending on a document that never connected throws instead of being dropped silently.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tcp.InputDataToPortAsync(new byte[] { 1 }));
    }

    private static async Task<string> SttyAsync(string tty)
    {
        using var stty = Process.Start(new ProcessStartInfo("stty", ["-a", "-F", tty]) { RedirectStandardOutput = true })!;
        // Stdout is read before waiting for exit, so a full pipe cannot block stty.
        var output = await stty.StandardOutput.ReadToEndAsync();
        await stty.WaitForExitAsync();
        return output;
    }
}
