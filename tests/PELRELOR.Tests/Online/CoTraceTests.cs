using Lantevel.Client.Auth;
using Lantevel.Client.PELRELOR.Dtos;
using PELRELOR.Backend.Stub;
using PELRELOR.Contracts.Control;
using PELRELOR.Contracts.Services;
using PELRELOR.Infrastructure.EventArgs;
using PELRELOR.Infrastructure.Services;
using PELRELOR.ViewModel.Collaboration;
using PELRELOR.ViewModel.Control;

namespace PELRELOR.Tests.Online;

/// <summary>A host shares a serial session through the stand-in's relay and hub; a guest joins.</summary>
[Collection(nameof(OnlineApp))]
public sealed class CoTraceTests
{
    [Fact]
    public async Task HostDataReachesTheGuestAndGuestCommandReachesThePort()
    {
        await using var server = await BackendStub.StartAsync(new BackendStubOptions { HttpPort = 0, HttpsPort = 0 });
        await using var hostApp = new OnlineApp(server);
        await hostApp.SignInAsync();
        // Only the host signs in; the guest joins through the share URL alone.
        await using var guestApp = new OnlineApp(server);
        // RunContinuationsAsynchronously keeps the port writer's callback from running the test's
        // continuation inline. TrySetResult tolerates repeated commands.
        var port = new TaskCompletionSource<CommandReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The serial document's side, as the desktop host attaches it: connected, and its port
        // writer takes the commands.
        await using var host = new CoTraceHostSession(hostApp.Get<IApiService>(), sid => new SerialRealtime(sid), hostApp.Dispatcher,
            () => hostApp.Get<IAuthenticationService>().IsAuthenticated, () => true,
            () => new SerialSettingsRequest { PortName = "/dev/ttyS9", Baudrate = 115200, Databits = 8, Parity = "None", Stopbits = "One", Handshake = "None" },
            command => { port.TrySetResult(command); return Task.CompletedTask; }, "/dev/ttyS9", "ttyS9");
        var options = new CoTraceOptions(AllowGuestCommand: true);

        // Sharing costs credits; billing stays unpaid until the test's own in-process grant.
        Assert.Equal("billing_rejected", (await host.StartAsync(options).WaitAsync(OnlineApp.Timeout)).Status);
        server.GrantCredits(10);
        var started = await host.StartAsync(options).WaitAsync(OnlineApp.Timeout);
        Assert.Equal("ok", started.Status);

        await using var guest = new CoTraceGuestSession(guestApp.Get<IApiService>(), sid => new SerialRealtime(sid), guestApp.Dispatcher,
            () => false, _ => Task.FromResult("127.0.0.1"));
        // Subscribed before the join so data published right after it is not missed.
        var received = new TaskCompletionSource<CoTraceGuestData>(TaskCreationOptions.RunContinuationsAsynchronously);
        guest.DataReceived += data => received.TrySetResult(data);
        Assert.Equal("ok", (await guest.JoinAsync(started.State!.ShareUrl!).WaitAsync(OnlineApp.Timeout)).Status);

        // Published only after the guest has joined, so the relay has a receiver.
        await host.PublishAsync(DataSource.COM, "OK\r\n"u8.ToArray()).WaitAsync(OnlineApp.Timeout);
        Assert.Equal("OK\r\n"u8.ToArray(), (await received.Task.WaitAsync(OnlineApp.Timeout)).Data.ToArray());

        Assert.Equal("ok", (await guest.SendCommandAsync("AT\r"u8.ToArray()).WaitAsync(OnlineApp.Timeout)).Status);
        var command = await port.Task.WaitAsync(OnlineApp.Timeout);
        // The role marks the command as the guest's.
        Assert.Equal(("guest", "AT\r"), (command.Role, System.Text.Encoding.ASCII.GetString(command.Data.Span)));
    }
}
