using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRELOR.Script;
using PELRELOR.Tests.ViewModel;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Resource = PELRELOR.ViewModel.Properties.Resource;

namespace PELRELOR.Tests.Session;

/// <summary>
/// The TCP test runner as its document host makes it, running the default script in the
/// worker against a listener on 127.0.0.1.
/// </summary>
public sealed class TcpTestWorkspaceTests : IDisposable
{
    private readonly ViewModelTestHost _host = new();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    /// <summary>
    /// Started here so the port is known before any workspace is configured.
    /// </summary>
    public TcpTestWorkspaceTests() => _listener.Start();

    public void Dispose()
    {
        _listener.Dispose();
        _host.Dispose();
    }

    private async Task<LocalTcpTestWorkspaceVM> WorkspaceAsync(ushort clients, int repeats)
    {
        var workspace = new LocalTcpTestWorkspaceVM(_host, _host.Configuration);
        await workspace.InitializeAsync();
        var config = workspace.Config;
        (config.ServerIp, config.ServerPort, config.ClientCount, config.RepeatCount, config.DelayForProcessms) =
            ("127.0.0.1", (ushort)((IPEndPoint)_listener.LocalEndpoint).Port, clients, repeats, 10);
        return workspace;
    }

    [Fact]
    public async Task RunWithSeveralClientsThenSaveAndLoadTheTest()
    {
        // The server greets every connection and keeps the ACK the default script answers with.
        var answers = new ConcurrentBag<string>();
        var server = Task.Run(async () =>
        {
            // Two clients times two repeats make four connections, and the loop accepts exactly
            // that many.
            for (var i = 0; i < 4; i++)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes($"hello {i}"));
                // ReadToEndAsync returns only when the client closes its side, so each answer is
                // whole.
                answers.Add(await new StreamReader(client.GetStream()).ReadToEndAsync());
            }
        });
        await using var workspace = await WorkspaceAsync(clients: 2, repeats: 2);
        workspace.Config.FileName = "greeting";
        // The appended line marks the source so the later load can be told apart from the default.
        workspace.Source += "// kept\n";

        await workspace.RunCommand.ExecuteAsync(null);
        // Awaiting the server puts all four answers in the bag before it is checked.
        await server.WaitAsync(Session.Timeout);

        Assert.Equal("", workspace.ErrorText);
        Assert.Equal((4L, 0L), (workspace.CompletedAttempts, workspace.FailedAttempts));
        Assert.Equal(string.Format(Resource.Mgr_TcpTestFinishedSummary, 4, 0), workspace.Status);
        Assert.All(answers, answer => Assert.Contains("\"type\":\"ACK\"", answer));
        // The greeting to the fourth connection reaches the run log.
        Assert.Contains("hello 3", workspace.LogText);

        await workspace.SaveCommand.ExecuteAsync(null);
        // New resets the source to the default script, so only the load can bring the edit back.
        workspace.NewCommand.Execute(null);
        Assert.Equal(PortableTcpScriptCompiler.DefaultSource, workspace.Source);
        // The only saved test is the one saved above under the name greeting.
        workspace.SelectedSavedName = Assert.Single(workspace.SavedNames);
        await workspace.LoadCommand.ExecuteAsync(null);

        Assert.Equal(("greeting", (ushort)((IPEndPoint)_listener.LocalEndpoint).Port, (ushort)2, 2),
            (workspace.Config.FileName, workspace.Config.ServerPort, workspace.Config.ClientCount, workspace.Config.RepeatCount));
        Assert.EndsWith("// kept\n", workspace.Source);
    }

    [Fact]
    public async Task StopEndsARunWaitingOnTheServer()
    {
        // The server accepts but never speaks, so every attempt waits in ReceiveAsync.
        var accepted = 0;
        var held = new ConcurrentBag<TcpClient>();
        _ = Task.Run(async () =>
        {
            // Accepts forever and keeps every client open, so no attempt gets an answer or a
            // close.
            while (true)
            {
                held.Add(await _listener.AcceptTcpClientAsync());
                // Counted with Interlocked and read with Volatile because the accept loop runs on
                // another thread.
                Interlocked.Increment(ref accepted);
            }
        });
        await using var workspace = await WorkspaceAsync(clients: 3, repeats: 1);

        var run = workspace.RunCommand.ExecuteAsync(null);
        await Session.Until(() => Volatile.Read(ref accepted) == 3, "three clients");
        await workspace.StopCommand.ExecuteAsync(null);
        await run.WaitAsync(Session.Timeout);

        Assert.False(workspace.IsRunning || workspace.IsBusy);
        // The stopped summary carries the counts the run had reached when stopped, not fixed
        // numbers.
        Assert.Equal(string.Format(Resource.Mgr_TcpTestStoppedSummary, workspace.CompletedAttempts, workspace.FailedAttempts), workspace.Status);
        foreach (var client in held) client.Dispose();
    }

    [Fact]
    public async Task RunWithABadServerSettingIsRefused()
    {
        await using var workspace = await WorkspaceAsync(clients: 1, repeats: 1);
        // Set after the workspace was configured, so the run itself has to refuse it.
        workspace.Config.ServerIp = "not a host";

        await workspace.RunCommand.ExecuteAsync(null);

        Assert.Equal(Resource.Mgr_TcpOperationFailed, workspace.Status);
        Assert.Contains("IP address or host name", workspace.ErrorText);
        Assert.False(workspace.IsBusy);
    }
}
