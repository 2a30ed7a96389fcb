using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PELRELOR.Script;
using PELRELOR.Script.Execution;
using PELRELOR.Script.Execution.TcpTests;

namespace PELRELOR.Tests.Script;

/// <summary>
/// Sender and TCP-test scripts compiled by the portable compilers and run in the real worker
/// process that the build places in script-worker/ beside the tests.
/// </summary>
public sealed class ScriptWorkerTests : IDisposable
{
    /// <summary>
    /// The worker is a native apphost, so only Windows adds ".exe".
    /// </summary>
    private static readonly string WorkerPath = Path.Combine(AppContext.BaseDirectory, "script-worker",
        OperatingSystem.IsWindows() ? "PELRELOR.Script.Worker.exe" : "PELRELOR.Script.Worker");

    /// <summary>
    /// Each test instance gets its own directory, so parallel tests never share worker files.
    /// </summary>
    private readonly string _workRoot = Path.Combine(Path.GetTempPath(), "pelrelor-tests-" + Guid.NewGuid().ToString("N"));

    private ScriptWorkerDeployment Deployment => new(WorkerPath, _workRoot);

    public void Dispose()
    {
        if (Directory.Exists(_workRoot)) Directory.Delete(_workRoot, recursive: true);
    }

    [Theory]
    [InlineData("public byte[] BeforeSendSerialData(byte[] input) => Transform(input);")]
    [InlineData("public async Task<byte[]> BeforeSendSerialData(byte[] input) { await Task.Yield(); return Transform(input); }")]
    public async Task SenderScriptRunsInWorkerProcess(string method)
    {
        // For {1, 2, 3}: reversed is {3, 2, 1}, and the sum 6 is appended, giving {3, 2, 1, 6}.
        var stage = await CompileSenderAsync(method +
            " static byte[] Transform(byte[] input) => input.Reverse().Append((byte)input.Sum(b => b)).ToArray();");
        await using var executor = new ProcessSenderScriptExecutor(Deployment);

        var result = await executor.ExecuteAsync(stage, new byte[] { 1, 2, 3 }, TestContext.Current.CancellationToken);

        Assert.Equal(new byte[] { 3, 2, 1, 6 }, result.GetOutputCopy());
        // A process id other than the test's own shows the script ran out of process.
        Assert.NotEqual(Environment.ProcessId, result.WorkerProcessId);
    }

    /// <summary>
    /// 1048577 is 1024 * 1024 + 1 bytes.
    /// </summary>
    [Theory]
    [InlineData("throw new InvalidOperationException(\"bad frame\");", ScriptFailureKind.Script, "bad frame")]
    [InlineData("return null;", ScriptFailureKind.NoResult, null)]
    [InlineData("return new byte[1048577];", ScriptFailureKind.OutputTooLarge, null)]
    public async Task WorkerReportsScriptFailureKind(string body, ScriptFailureKind kind, string? message)
    {
        var stage = await CompileSenderAsync("public byte[] BeforeSendSerialData(byte[] input) { " + body + " }");
        await using var executor = new ProcessSenderScriptExecutor(Deployment);

        var error = await Assert.ThrowsAsync<ScriptWorkerException>(() =>
            executor.ExecuteAsync(stage, new byte[] { 1 }, TestContext.Current.CancellationToken));

        Assert.Equal(kind, error.Kind);
        // Rows with no expected message check only the kind.
        if (message is not null) Assert.Equal(message, error.Message);
    }

    /// <summary>
    /// The TCP row fails because its method has no index parameter. The working contract in
    /// RunTcpTestAsync takes (int id, int index, Socket).
    /// </summary>
    [Theory]
    [InlineData(false, "public class Other { }", "PELRELOR0002")]
    [InlineData(false, "public class SendSerialData { public string BeforeSendSerialData(byte[] input) => null; }", "PELRELOR0003")]
    [InlineData(false, "#r \"System.dll\"\npublic class SendSerialData { public byte[] BeforeSendSerialData(byte[] input) => input; }", "PELRELOR0001")]
    [InlineData(true, "using System.Net.Sockets; using System.Threading.Tasks; public class TCPScript { public Task ProcessAfterConnectAsync(int id, Socket socket) => Task.CompletedTask; }", "PELRELOR1003")]
    public async Task ScriptMissingItsContractGetsDiagnostic(bool tcp, string source, string code)
    {
        var token = TestContext.Current.CancellationToken;
        var compiled = tcp
            ? await new PortableTcpScriptCompiler().CompileAsync(source, token)
            : await new PortableSenderScriptCompiler().CompileAsync(source, token);

        Assert.False(compiled.IsSuccess);
        Assert.Contains(compiled.Diagnostics, diagnostic => diagnostic.Code == code);
    }

    [Fact]
    public async Task TcpScriptRunsClientsAndIterationsAgainstListener()
    {
        var (result, received, log) = await RunTcpTestAsync("");

        // 3 clients x 2 iterations give 6 attempts.
        Assert.Equal(new TcpTestRunResult(6, 0, false), result);
        // The bag has no order, so the received strings are sorted before comparing.
        Assert.Equal(new[] { "1:1", "1:2", "2:1", "2:2", "3:1", "3:2" }, received.Order());
        // Lines the script adds to logQueue come back as ScriptOutput entries tagged with client
        // and iteration.
        Assert.Contains(log, entry => entry is { Kind: TcpTestLogKind.ScriptOutput, ClientId: 2, Iteration: 2, Message: "sent 2:2" });
        Assert.Equal(6, log.Count(entry => entry.Kind == TcpTestLogKind.Completed));
    }

    [Fact]
    public async Task TcpAttemptThatThrowsCountsAsFailedAndRunGoesOn()
    {
        // The throw comes after the send, so the listener still receives all 6 messages. Only the
        // log and counts show the failure.
        var (result, received, log) = await RunTcpTestAsync("if (id == 3 && index == 1) throw new IOException(\"no reply\");");

        Assert.Equal(new TcpTestRunResult(6, 1, false), result);
        Assert.Equal(6, received.Count);
        var error = Assert.Single(log, entry => entry.Kind == TcpTestLogKind.Error);
        Assert.Equal((3, 1, "no reply"), (error.ClientId, error.Iteration, error.Message));
    }

    [Fact]
    public async Task WorkerRefusesMalformedCommandLine()
    {
        var start = new ProcessStartInfo(WorkerPath) { RedirectStandardInput = true };
        foreach (var argument in new[] { "--pipe", "pelrelor-not-a-guid", "--protocol", "1" })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;

        await process.WaitForExitAsync(TestContext.Current.CancellationToken);

        // A pipe name that is not a GUID makes the worker exit with code 2.
        Assert.Equal(2, process.ExitCode);
    }

    private static async Task<ScriptExecutableStage> CompileSenderAsync(string members)
    {
        var compiled = await new PortableSenderScriptCompiler().CompileAsync(
            "using System; using System.Linq; using System.Threading.Tasks;\npublic class SendSerialData { " + members + " }",
            TestContext.Current.CancellationToken);
        Assert.True(compiled.IsSuccess, string.Join(Environment.NewLine, compiled.Diagnostics));
        return ScriptExecutableStage.Create(compiled.PeImage.Span);
    }

    /// <summary>
    /// Runs 3 clients x 2 iterations against a listener on 127.0.0.1; each attempt sends
    /// "client:iteration" after <paramref name="beforeSend"/> and the listener reads it to EOF.
    /// </summary>
    private async Task<(TcpTestRunResult Result, List<string> Received, List<TcpTestLogEntry> Log)> RunTcpTestAsync(string beforeSend)
    {
        var token = TestContext.Current.CancellationToken;
        // A $$ raw string keeps single braces as literal C#. Only {{beforeSend}} is interpolated.
        var compiled = await new PortableTcpScriptCompiler().CompileAsync($$"""
            using System.Collections.Generic; using System.IO; using System.Net.Sockets; using System.Text; using System.Threading.Tasks;
            public class TCPScript
            {
                private readonly List<string> logQueue = new List<string>();
                public async Task ProcessAfterConnectAsync(int id, int index, Socket socket)
                {
                    await socket.SendAsync(Encoding.ASCII.GetBytes($"{id}:{index}"), SocketFlags.None);
                    {{beforeSend}}
                    logQueue.Add($"sent {id}:{index}");
                }
            }
            """, token);
        Assert.True(compiled.IsSuccess, string.Join(Environment.NewLine, compiled.Diagnostics));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var received = new ConcurrentBag<string>();
        var server = Task.Run(async () =>
        {
            var readers = new List<Task>();
            // Exactly 6 accepts, one per attempt. Fewer connections would leave this loop waiting
            // until the token cancels.
            for (var i = 0; i < 6; i++)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                readers.Add(Task.Run(async () =>
                {
                    using (client)
                        received.Add(await new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEndAsync(token));
                }, token));
            }
            await Task.WhenAll(readers);
        }, token);
        var log = new ConcurrentQueue<TcpTestLogEntry>();
        await using var executor = new ProcessTcpTestExecutor(Deployment);

        var result = await executor.ExecuteAsync(
            ScriptExecutableStage.CreateTcp(compiled.PeImage.Span),
            new TcpTestSettings("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 3, 2, 10),
            log.Enqueue,
            token);
        // Awaited after the executor, so every reader has added its string before the bag is
        // copied.
        await server;

        return (result, received.ToList(), log.ToList());
    }
}
