using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using PELRELOR.Contracts.Control;
using PELRELOR.Mcp;

namespace PELRELOR.Tests.Mcp;

/// <summary>
/// The MCP server's rule that control tools are only for clients on the same PC, checked with real
/// MCP clients connecting over loopback and over this machine's own network address.
/// </summary>
public sealed class ControlAccessTests
{
    [Fact]
    public async Task ControlToolsOnlyForLocalClients()
    {
        var ct = TestContext.Current.CancellationToken;
        // The first up, non-loopback IPv4 address. IPv6 is left out, so the client URI needs no
        // brackets.
        var own = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
        // Assert.Skip marks the test skipped rather than failed on a loopback-only machine.
        if (own is null)
            Assert.Skip("This machine has no network address other than loopback to connect from.");

        // A non-loopback bind needs a token; the surface fails any call that reaches it.
        await using var server = new PelrelorMcpServer(DispatchProxy.Create<IPelrelorControlSurface, UnusedSurface>(),
            new McpServerOptions { BindAddress = "0.0.0.0", Port = 0, AuthToken = "test-token" });
        await server.StartAsync(ct);
        // With port 0, the real port is read back from the server's Url.
        var port = new Uri(server.Url).Port;
        await using var local = await ConnectAsync(IPAddress.Loopback, port, ct);
        await using var remote = await ConnectAsync(own, port, ct);

        var localTools = (await local.ListToolsAsync(cancellationToken: ct)).Select(tool => tool.Name).ToArray();
        var remoteTools = (await remote.ListToolsAsync(cancellationToken: ct)).Select(tool => tool.Name).ToArray();
        // The remote client calls a tool it was not offered, to check the refusal at call time as
        // well as in the listing.
        var refused = await remote.CallToolAsync("send_serial_data",
            new Dictionary<string, object?> { ["data"] = "AT" }, cancellationToken: ct);

        Assert.Contains("send_serial_data", localTools);
        Assert.Contains("get_cotrace_state", localTools);
        Assert.Contains("list_serial_ports", remoteTools);
        Assert.DoesNotContain("send_serial_data", remoteTools);
        Assert.DoesNotContain("get_cotrace_state", remoteTools);
        Assert.True(refused.IsError);
        Assert.Contains("same PC", Assert.IsType<TextContentBlock>(Assert.Single(refused.Content)).Text);
    }

    private static Task<McpClient> ConnectAsync(IPAddress address, int port, CancellationToken ct) =>
        McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new UriBuilder("http", address.ToString(), port, "/mcp").Uri,
            AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer test-token" }
        }), cancellationToken: ct);

    /// <summary>
    /// DispatchProxy.Create needs a type that is not sealed and has a parameterless constructor.
    /// </summary>
    public class UnusedSurface : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException("The control surface was reached.");
    }
}
