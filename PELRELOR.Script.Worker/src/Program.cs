/*
 * Runs as a worker process that authenticates to a parent over a named pipe, receives one script
 * stage with its input, runs it and sends back either a result or an error. The parent gives the
 * pipe name and protocol on the command line and a 32-byte secret on standard input. The worker
 * answers with a Hello frame holding that secret and its process id, then reads exactly one
 * request. In sender mode a loaded BeforeSendSerialData method transforms a byte array. In
 * tcp-test mode ProcessAfterConnectAsync runs once per connection attempt while progress frames
 * stream over the same pipe.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.Loader;
using PELRELOR.Script.Execution;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
using System.Text;
using TcpTests = PELRELOR.Script.Execution.TcpTests;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // UTF-8 without a byte-order mark, so console text carries no preamble bytes.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        var code = await RunAsync(args);
        // Exits explicitly with the code, so foreground threads started by loaded script code
        // cannot keep the process alive.
        Environment.Exit(code);
        return code;
    }

    internal static async Task<int> RunAsync(string[] arguments)
    {
        // Tcp mode needs exactly six arguments: the four pipe and protocol ones plus "--contract
        // tcp-test". Because && binds tighter than ||, a wrong length is rejected only when the
        // call is neither the four-argument form nor tcp mode. Invalid arguments return 2, before
        // any pipe is opened.
        var tcpMode = arguments.Length == 6 && arguments[4] == "--contract" && arguments[5] == "tcp-test";
        // The pipe name must be "pelrelor-" followed by a 32-digit hex GUID in "N" format, and only
        // protocol version "1" is accepted.
        if (arguments.Length != 4 && !tcpMode || arguments[0] != "--pipe" || arguments[2] != "--protocol" ||
            arguments[3] != "1" || !arguments[1].StartsWith("pelrelor-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(arguments[1]["pelrelor-".Length..], "N", out _)) return 2;
        // The server name "." means the pipe is on the local machine.
        using var pipe = new NamedPipeClientStream(
            ".",
            arguments[1],
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            var secret = new byte[32];
            // The secret is read before connecting, and ReadExactlyAsync throws if standard input
            // ends before 32 bytes.
            await Console.OpenStandardInput().ReadExactlyAsync(secret);
            // This 5-second budget covers both connecting and sending Hello. The later request
            // read has no timeout.
            using var startup = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await pipe.ConnectAsync(startup.Token);
            // Temporary-file variables point at the working directory, so temp files made by
            // script code land there.
            var temporaryDirectory = Directory.GetCurrentDirectory();
            Environment.SetEnvironmentVariable("TEMP", temporaryDirectory);
            Environment.SetEnvironmentVariable("TMP", temporaryDirectory);
            Environment.SetEnvironmentVariable("TMPDIR", temporaryDirectory);
            // The layout is 36 bytes: the 32-byte secret, then the process id as a little-endian
            // Int32 at offset 32.
            var authentication = new byte[36];
            secret.CopyTo(authentication, 0);
            BinaryPrimitives.WriteInt32LittleEndian(
                authentication.AsSpan(32),
                Environment.ProcessId);
            await ScriptWorkerProtocol.WriteAsync(
                pipe,
                WorkerFrame.Hello,
                authentication,
                startup.Token);
            // The contract kind expected in the request follows the mode chosen from the
            // arguments.
            var request = await ScriptWorkerProtocol.ReceiveRequestAsync(
                pipe,
                CancellationToken.None,
                tcpMode ? ScriptContractKind.TcpTest : ScriptContractKind.Sender);
            var output = tcpMode
                ? await ExecuteTcpAsync(request.Stage, request.Input, pipe)
                : await ExecuteAsync(request.Stage, request.Input);
            await ScriptWorkerProtocol.SendResultAsync(
                pipe,
                output,
                CancellationToken.None);
            return 0;
        }
        catch (Exception exception)
        {
            // An error frame is sent only once connected, so failures before the connection just
            // exit with 1. Failures while sending the error are swallowed, which keeps the exit
            // code at 1.
            if (pipe.IsConnected)
            {
                try { await ScriptWorkerProtocol.SendErrorAsync(pipe, exception); }
                catch { }
            }
            return 1;
        }
    }

    internal static async Task<byte[]> ExecuteAsync(
        ScriptExecutableStage stage,
        byte[] input)
    {
        // The image is loaded only after the contract kind is checked.
        if (stage.Contract != ScriptContractKind.Sender)
            throw new InvalidDataException("A sender contract is required.");
        PackagedScriptSupport.RegisterWorkerResolver(stage);
        using var image = new MemoryStream(stage.GetPeCopy(), writable: false);
        var assembly = AssemblyLoadContext.Default.LoadFromStream(image);
        var type = assembly.ManifestModule.ResolveType(stage.TypeToken);
        // The type must match the stage's name and be a concrete, non-generic class that is public
        // or nested-public.
        if (type.FullName != stage.TypeName || !type.IsClass || type.IsAbstract ||
            type.ContainsGenericParameters || (!type.IsPublic && !type.IsNestedPublic))
            throw new InvalidDataException("Invalid runtime sender class.");
        // Each enclosing type is walked outward, and any with open generic parameters is rejected.
        for (var declaring = type.DeclaringType; declaring is not null; declaring = declaring.DeclaringType)
            if (declaring.ContainsGenericParameters)
                throw new InvalidDataException("Generic sender containers are unsupported.");
        var constructor = assembly.ManifestModule.ResolveMethod(stage.ConstructorToken)
            as ConstructorInfo;
        var method = assembly.ManifestModule.ResolveMethod(stage.MethodToken) as MethodInfo;
        var parameters = method?.GetParameters();
        // The required shape is a public parameterless instance constructor and a public instance
        // BeforeSendSerialData(byte[]), both on this type. It returns Task<byte[]> when
        // stage.ReturnsTask is set and byte[] otherwise.
        if (constructor is null || constructor.DeclaringType != type ||
            !constructor.IsPublic || constructor.IsStatic || constructor.GetParameters().Length != 0 ||
            method is null || method.DeclaringType != type || method.Name != "BeforeSendSerialData" ||
            !method.IsPublic || method.IsStatic || method.ContainsGenericParameters ||
            parameters is null || parameters.Length != 1 || parameters[0].ParameterType != typeof(byte[]) ||
            method.ReturnType != (stage.ReturnsTask ? typeof(Task<byte[]>) : typeof(byte[])))
            throw new InvalidDataException("Invalid runtime sender method contract.");
        byte[]? result;
        try
        {
            // DoNotWrapExceptions raises the script's own exception instead of a
            // TargetInvocationException, so the wrapped message is the script's.
            var instance = constructor.Invoke(
                BindingFlags.DoNotWrapExceptions,
                null,
                null,
                null);
            var invocationResult = method.Invoke(
                instance,
                BindingFlags.DoNotWrapExceptions,
                null,
                [input],
                null);
            // A null or wrongly typed return leaves result null, which is reported as NoResult
            // below.
            result = stage.ReturnsTask
                ? invocationResult is Task<byte[]> task ? await task : null
                : invocationResult as byte[];
        }
        catch (Exception exception)
        {
            throw new ScriptWorkerException(
                ScriptFailureKind.Script,
                exception.Message,
                innerException: exception);
        }
        if (result is null)
            throw new ScriptWorkerException(
                ScriptFailureKind.NoResult,
                "Script returned no byte array.");
        // 1048576 bytes is 1 MiB, and an output of exactly that length is still accepted.
        if (result.Length > 1048576)
            throw new ScriptWorkerException(
                ScriptFailureKind.OutputTooLarge,
                "Script output exceeds the 1 MiB packet limit.");
        // The copy means the returned array is not the one the script may still reference.
        return (byte[])result.Clone();
    }

    internal static async Task<byte[]> ExecuteTcpAsync(
        ScriptExecutableStage stage,
        byte[] input,
        Stream pipe)
    {
        if (stage.Contract != ScriptContractKind.TcpTest)
            throw new InvalidDataException("A TCP contract is required.");
        // Input is JSON test settings, parsed and validated before any assembly is loaded.
        var settings = JsonSerializer.Deserialize<TcpTests.TcpTestSettings>(input)
            ?? throw new InvalidDataException("TCP settings are missing.");
        settings.Validate();
        PackagedScriptSupport.RegisterWorkerResolver(stage);
        using var image = new MemoryStream(stage.GetPeCopy(), writable: false);
        var assembly = AssemblyLoadContext.Default.LoadFromStream(image);
        var type = assembly.ManifestModule.ResolveType(stage.TypeToken);
        var constructor = assembly.ManifestModule.ResolveMethod(stage.ConstructorToken)
            as ConstructorInfo;
        var method = assembly.ManifestModule.ResolveMethod(stage.MethodToken)
            as MethodInfo;
        // This applies the same type and constructor checks as the sender path.
        // ProcessAfterConnectAsync must take (int, int, Socket) in that order and return exactly
        // Task.
        if (type.FullName != stage.TypeName || !type.IsClass || type.IsAbstract ||
            type.ContainsGenericParameters || (!type.IsPublic && !type.IsNestedPublic) ||
            constructor is null || constructor.DeclaringType != type ||
            !constructor.IsPublic || constructor.IsStatic || constructor.GetParameters().Length != 0 ||
            method is null || method.DeclaringType != type ||
            method.Name != "ProcessAfterConnectAsync" || !method.IsPublic ||
            method.IsStatic || method.ContainsGenericParameters ||
            method.ReturnType != typeof(Task) ||
            !method.GetParameters().Select(static parameter => parameter.ParameterType)
                .SequenceEqual([typeof(int), typeof(int), typeof(Socket)]))
            throw new InvalidDataException("Invalid runtime TCP script contract.");
        // The lock keeps progress frames from interleaving on the pipe if the runner reports from
        // several attempts at once.
        var writeGate = new object();
        var result = await TcpTests.TcpCommunicationTestRunner.RunAsync(
            settings,
            async (attempt, socket, token) =>
            {
                token.ThrowIfCancellationRequested();
                // A fresh instance per attempt means attempts share no instance state.
                var instance = constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, null, null);
                if (method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null,
                    [attempt.ClientId, attempt.Iteration, socket], null) is Task task)
                    await task.ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // logQueue is looked up as a field first, then as a property, of any visibility.
                // If neither exists or it is not IEnumerable<string>, the attempt reports an empty
                // log.
                object? queueValue = type.GetField("logQueue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(instance)
                    ?? type.GetProperty("logQueue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(instance);
                // Take(4097) caps the copied log at 4097 entries.
                return new TcpTests.TcpTestAttemptResult(queueValue is IEnumerable<string> values ? values.Take(4097).ToArray() : []);
            },
            entry =>
            {
                lock (writeGate)
                    ScriptWorkerProtocol.SendTcpProgress(pipe, entry);
            });
        // The runner's result is returned as JSON bytes, which RunAsync sends as the worker's
        // output.
        return JsonSerializer.SerializeToUtf8Bytes(result);
    }
}
