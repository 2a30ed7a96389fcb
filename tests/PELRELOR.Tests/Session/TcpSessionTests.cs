using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.Tests.Session;

/// <summary>
/// A TCP session to a listener on 127.0.0.1, as the shell's Connect TCP builds it: the
/// transcript, a peer that hangs up, reconnecting, and macros answering lines split across reads.
/// </summary>
public sealed class TcpSessionTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public TcpSessionTests()
    {
        UiContextProvider.Initialize(_host);
        _listener.Start();
    }

    public void Dispose()
    {
        _listener.Dispose();
        _host.Dispose();
    }

    private async Task<(LocalConnectionVM Connection, TcpClient Peer)> ConnectAsync(MacroDlgVM? macros = null)
    {
        var connection = new LocalConnectionVM("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port, _host.Configuration, _host,
            new CustomizingVM(_host.Configuration, null!), macros ?? new MacroDlgVM(_host.Configuration, _host), _host);
        await connection.ConnectAsync();
        return (connection, await _listener.AcceptTcpClientAsync());
    }

    [Fact]
    public async Task ReceivedDataReachesTheTranscriptAndAHangUpEndsTheSession()
    {
        var (connection, peer) = await ConnectAsync();
        await using var _ = connection;
        using var monitor = new MonitorCapture(connection);
        var ended = new TaskCompletionSource<bool>();
        connection.ConnectionClosed += (_, owned) => ended.TrySetResult(owned);

        await peer.GetStream().WriteAsync("ready\n"u8.ToArray());
        await Session.Until(() => monitor.Text == "ready\n", "the transcript");
        await connection.InputDataToPortAsync("go\r\n"u8.ToArray());
        Assert.Equal("go\r\n", Encoding.ASCII.GetString(await Session.ReadAsync(peer.GetStream(), 4)));
        peer.Dispose();

        Assert.True(await ended.Task.WaitAsync(Session.Timeout));
        Assert.False(connection.Connected);
        Assert.Equal("72656164790A", monitor.Hex);
        await Assert.ThrowsAsync<InvalidOperationException>(() => connection.InputDataToPortAsync("x"u8.ToArray()));

        // Reconnecting the tab, as the shell does for a disconnected document, opens a new session.
        await connection.ConnectAsync();
        using var again = await _listener.AcceptTcpClientAsync();
        Assert.True(connection.Connected);
    }

    [Fact]
    public async Task MacrosMatchLinesSplitAcrossReads()
    {
        var macros = new MacroDlgVM(_host.Configuration, _host);
        await macros.EnsureLoadedAsync();
        var draft = macros.CreateDraft();
        draft.MacroList.Add(new MacroItem { Name = "ping", MonitoringText = "PING", ToSendTextOnFound = "PONG" });
        draft.MacroList.Add(new MacroItem { Name = "temp", MonitoringText = "\u00b0C", ToSendTextOnFound = "TEMP" });
        await macros.SaveDraftAsync(draft);
        var (connection, peer) = await ConnectAsync(macros);
        await using var _ = connection;
        using (peer)
        {
            var stream = peer.GetStream();
            // Each piece is read before the next is written, so the reads really are split: inside
            // a word and inside the two bytes of the degree sign.
            byte[][] pieces = ["PI"u8.ToArray(), [.. "NG 25"u8, 0xC2], [0xB0], "C\r\nidle\r\n"u8.ToArray()];
            var total = 0;
            foreach (var piece in pieces)
            {
                await stream.WriteAsync(piece);
                total += piece.Length;
                await Session.Until(() => connection.TotalReceivedBytes == total.ToString(), "the piece to be read");
            }

            Assert.Equal("PONG\r\nTEMP\r\n", Encoding.ASCII.GetString(await Session.ReadAsync(stream, 12)));
        }
    }
}
