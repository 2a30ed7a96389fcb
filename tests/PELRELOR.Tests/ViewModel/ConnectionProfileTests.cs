using System.IO.Ports;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.Tests.ViewModel;

/// <summary>
/// Session Manager connection profiles, kept in the app's data folder.
/// </summary>
public sealed class ConnectionProfileTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ProfilesAreSavedAndLoadedBack()
    {
        var serial = new LocalConnectionProfile
        {
            Name = "Board", Kind = LocalConnectionKind.Serial, PortName = "/dev/ttyUSB0",
            BaudRate = 9600, Parity = Parity.Even, StopBits = NewStopBits.Two
        };
        var tcp = new LocalConnectionProfile { Name = "Echo", Kind = LocalConnectionKind.Tcp, Host = "127.0.0.1", Port = 9000 };
        // This manager is disposed before a second one loads, so the reload sees only what was
        // persisted.
        await using (var sessions = new LocalSessionManagerVM(_host.Configuration))
        {
            await sessions.EnsureLoadedAsync();
            await sessions.SaveAsync(serial);
            await sessions.SaveAsync(tcp);
            // Saving with an existing Id replaces that profile instead of adding a third, so the
            // reload finds "Echo 2" where "Echo" was.
            await sessions.SaveAsync(new LocalConnectionProfile { Id = tcp.Id, Name = "Echo 2", Kind = LocalConnectionKind.Tcp, Host = "localhost", Port = 9001 });
        }

        await using var reloaded = new LocalSessionManagerVM(_host.Configuration);
        await reloaded.EnsureLoadedAsync();

        Assert.Equal(["Board", "Echo 2"], reloaded.Profiles.Select(p => p.Name));
        var board = reloaded.Profiles[0];
        Assert.Equal((serial.Id, "/dev/ttyUSB0", 9600, Parity.Even, NewStopBits.Two),
            (board.Id, board.PortName, board.BaudRate, board.Parity, board.StopBits));
        Assert.Equal(("localhost", 9001), (reloaded.Profiles[1].Host, reloaded.Profiles[1].Port));

        // The deletion must be persisted too, since a third manager over the same configuration
        // sees only "Echo 2".
        await reloaded.DeleteAsync(serial.Id);
        await using var afterDelete = new LocalSessionManagerVM(_host.Configuration);
        await afterDelete.EnsureLoadedAsync();
        Assert.Equal(["Echo 2"], afterDelete.Profiles.Select(p => p.Name));
    }
}
