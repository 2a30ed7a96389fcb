using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Tests.Session;

/// <summary>
/// Data senders and their pre-send script, made as the shell makes them and pointed at
/// a connection the way it retargets senders when a session connects.
/// </summary>
public sealed class SenderTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public SenderTests() => UiContextProvider.Initialize(_host);

    public void Dispose() => _host.Dispose();

    /// <summary>A text sender (CR+LF) or a hex sender (no terminators), as CreateSender(hex) sets it up.</summary>
    private LocalDataSenderVM Sender(bool hex)
    {
        var sender = new LocalDataSenderVM(_host, NoDialogs.Create(), _host.Configuration);
        sender.Common.HexMode = hex;
        // Text mode appends CR and LF. Hex mode sends the bytes alone.
        sender.Common.SendWithCR = sender.Common.SendWithLF = !hex;
        return sender;
    }

    private async Task<(LocalConnectionVM Connection, TcpClient Peer)> ConnectAsync()
    {
        // Disposing the listener only stops listening. The accepted peer stays open.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connection = new LocalConnectionVM("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, _host.Configuration, _host,
            new CustomizingVM(_host.Configuration, null!), new MacroDlgVM(_host.Configuration, _host), _host);
        await connection.ConnectAsync();
        // Accepting after ConnectAsync works because the connection waits in the listener's
        // backlog.
        return (connection, await listener.AcceptTcpClientAsync());
    }

    [Fact]
    public async Task HexSenderRepeatsAModbusFrameWithItsCrcAndStops()
    {
        var (connection, peer) = await ConnectAsync();
        await using var _ = connection;
        using var __ = peer;
        await using var sender = Sender(hex: true);
        sender.SetConnections([connection], connection);
        Assert.Same(connection.PortVM, sender.Common.SelectedPort);
        sender.Common.Data = "01 03 00 00 00 0A";
        sender.Common.IntegrityOption = IntegrityOption.CRC16_Modbus;
        (sender.AppendIntegrity, sender.ReverseIntegrityBytes) = (true, true);
        (sender.RepeatCount, sender.IntervalMilliseconds) = (3, LocalDataSenderVM.MinimumIntervalMilliseconds);
        // Six body bytes plus two CRC bytes. With ReverseIntegrityBytes set, the CRC goes
        // last-computed byte order swapped, giving C5 CD.
        var frame = Convert.FromHexString("01030000000AC5CD");

        await sender.RepeatCommand.ExecuteAsync(null);

        // 3 frames x 8 bytes = 24 bytes.
        Assert.Equal(Enumerable.Repeat(frame, 3).SelectMany(b => b), await Session.ReadAsync(peer.GetStream(), 24));
        Assert.Equal((3, ""), (sender.CompletedCount, sender.ErrorText));

        // The maximum count keeps the run from finishing on its own before Stop.
        sender.RepeatCount = LocalDataSenderVM.MaximumRepeatCount;
        var running = sender.RepeatCommand.ExecuteAsync(null);
        await Session.Until(() => sender.CompletedCount >= 2, "two repeats");
        await sender.StopCommand.ExecuteAsync(null);
        await running;

        var sent = sender.CompletedCount;
        // The upper bound of Maximum - 1 proves Stop ended the run early.
        Assert.InRange(sent, 2, LocalDataSenderVM.MaximumRepeatCount - 1);
        Assert.Equal(string.Format(Resource.Tool_SenderStopped, sent), sender.StatusText);
        Assert.False(sender.IsSending);
        // Reading exactly sent * 8 bytes shows only whole frames were written.
        Assert.Equal(Enumerable.Repeat(frame, sent).SelectMany(b => b), await Session.ReadAsync(peer.GetStream(), sent * frame.Length));
    }

    [Fact]
    public async Task PreSendScriptTransformsThePacketInTheWorker()
    {
        var (connection, peer) = await ConnectAsync();
        await using var _ = connection;
        using var __ = peer;
        await using var sender = Sender(hex: false);
        sender.SetConnections([connection], connection);
        var script = Path.Combine(_host.Root, "bracket.cs");
        await File.WriteAllTextAsync(script, """
            using System.Linq;
            public class SendSerialData
            {
                public byte[] BeforeSendSerialData(byte[] input) => new[] { (byte)'<' }.Concat(input.Reverse()).Append((byte)'>').ToArray();
            }
            """);

        // A file loaded while an earlier apply still compiles replaces that apply.
        var earlier = sender.ApplyScriptAsync("earlier.cs", "public class SendSerialData { public byte[] BeforeSendSerialData(byte[] input) => input; }");
        Assert.True(await sender.LoadScriptAsync(script), sender.ScriptDiagnostics);
        // The superseded apply reports false, while the later load succeeded.
        Assert.False(await earlier);
        sender.Common.Data = "abc";
        await sender.SendCommand.ExecuteAsync(null);

        // "abc" gets CR LF first ("abc\r\n", 5 bytes). The script then reverses it and brackets
        // it, giving 7 bytes.
        Assert.Equal("<\n\rcba>", Encoding.ASCII.GetString(await Session.ReadAsync(peer.GetStream(), 7)));
        Assert.Equal(("", "bracket.cs"), (sender.ErrorText, sender.Common.SelectedScript.Name));
    }

    [Theory]
    [InlineData(true, "A 1F zz 0d0A", null, false, "0A1F0D0A")]  // short groups padded, non-hex dropped
    [InlineData(true, "ABC", null, false, "0ABC")]                // odd digit count gets a leading zero
    [InlineData(false, "123456789", "CRC16_Modbus", false, "3132333435363738394B370D0A")]
    [InlineData(false, "123456789", "CRC16_Modbus", true, "313233343536373839374B0D0A")]
    public async Task PacketIsBodyThenIntegrityThenTerminators(bool hex, string data, string? integrity, bool reverse, string expectedHex)
    {
        var target = new RecordingTarget();
        await using var sender = Sender(hex);
        sender.SetConnections([target], target);
        sender.Common.Data = data;
        if (integrity is not null) sender.Common.IntegrityOption = Enum.Parse<IntegrityOption>(integrity);
        (sender.AppendIntegrity, sender.ReverseIntegrityBytes) = (integrity is not null, reverse);

        await sender.SendCommand.ExecuteAsync(null);
        // Run after the send so IntegrityHex can be compared with the bytes actually sent.
        sender.CalculateIntegrityCommand.Execute(null);

        Assert.Equal(expectedHex, Convert.ToHexString(Assert.Single(target.Sent)));
        if (integrity is not null) Assert.Contains(sender.IntegrityHex + (hex ? "" : "0D0A"), expectedHex);
    }

    [Theory]
    [InlineData(true, 0, 10, "01", nameof(Resource.Tool_SenderRepeatCountRange))]
    [InlineData(true, 10001, 10, "01", nameof(Resource.Tool_SenderRepeatCountRange))]
    [InlineData(true, 1, 9, "01", nameof(Resource.Tool_SenderRepeatIntervalRange))]
    [InlineData(true, 1, 3600001, "01", nameof(Resource.Tool_SenderRepeatIntervalRange))]
    [InlineData(true, 1, 10, " ", nameof(Resource.Vm_SenderNoData))]
    [InlineData(false, 1, 10, "01", nameof(Resource.Tool_SenderSelectConnectedTarget))]
    public async Task RepeatRefusedBeforeAnythingIsSent(bool connected, int count, int interval, string data, string error)
    {
        var target = new RecordingTarget { Connected = connected };
        await using var sender = Sender(hex: true);
        sender.SetConnections([target], target);
        (sender.RepeatCount, sender.IntervalMilliseconds, sender.Common.Data) = (count, interval, data);

        await sender.RepeatCommand.ExecuteAsync(null);

        // StartsWith, because the error text may carry more after the resource string.
        Assert.StartsWith(Resource.ResourceManager.GetString(error)!, sender.ErrorText);
        Assert.Equal(Resource.Tool_SenderSendFailed, sender.StatusText);
        Assert.Empty(target.Sent);
    }

    /// <summary>A connected session that keeps what it is given.</summary>
    private sealed class RecordingTarget : IConnectedSerialDocument
    {
        /// <summary>
        /// Never raises, so nothing in the sender reacts to a change on this target.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
        public PortVM PortVM { get; } = new COMPortVM("/dev/ttyTEST0");
        /// <summary>
        /// Defaults to true, so only rows that set it false test the not-connected refusal.
        /// </summary>
        public bool Connected { get; init; } = true;
        public List<byte[]> Sent { get; } = [];
        public Task InputDataToPortAsync(ReadOnlyMemory<byte> data)
        {
            Sent.Add(data.ToArray());
            return Task.CompletedTask;
        }
    }
}
