/*
 * Edits and runs a TCP test script. The constructor loads the source from a stored configuration
 * next to the file, or from the file itself, or else writes a generated template. Build allows one
 * run at a time and tracks it with a cancellation source, a completion task and a version number.
 * CompleteRunAsync saves the configuration and source, compiles, reports errors, opens a log
 * document and hands each connection to the compiled script through the test runner. Publish posts
 * log entries to the UI dispatcher and drops them once the editor is closed or a newer run has
 * started.
 */
using System.Globalization;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.UI;
using PELRELOR.Script;
using PELRELOR.Script.Execution.TcpTests;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.TcpTests;

namespace PELRELOR.ViewModel.DocumentViewModel;

public partial class TCPScriptEditorVM : ScriptEditorVM, IAsyncDisposable
{
    /// <summary>
    /// Log document created after each successful compile; Publish reads it on the dispatcher and
    /// skips entries while it is still null.
    /// </summary>
    private ScriptLogVM? logVM;
    private readonly CommTestConfigData _configData;
    private readonly IUiDispatcher _dispatcher;
    private CancellationTokenSource? _runCancellation;
    private Task? _runTask;
    /// <summary>
    /// Set from 0 to 1 by Close and read with Volatile.Read from run continuations and dispatcher
    /// callbacks, so late work skips UI updates after closing.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Incremented by each Build; Publish compares the version captured for a run against it, so
    /// entries from a superseded run are discarded.
    /// </summary>
    private long _runVersion;

    [ObservableProperty]
    public partial bool IsRunning { get; set; }

    /// <summary>
    /// Reset to null when compiling starts and stays null if compiling fails or the run throws.
    /// </summary>
    public TcpTestRunResult? LastRunResult { get; private set; }

    private const string ClassName = "TCPScript";
    private const string MethodName = "ProcessAfterConnectAsync";

    public override string ScriptClassName => ClassName;
    
    public override string ScriptMethodName => MethodName;

    [ObservableProperty]
    public partial string RunStatus { get; set; } = string.Empty;

    public TCPScriptEditorVM(string fullPath, CommTestConfigData configData) 
        : base(fullPath, isFileCreate:false)
    {
        _configData = configData;
        _dispatcher = UiContextProvider.Current;
        BuildActionName = Properties.Resource.BuildAndRun;
        // A sibling file at fullPath plus ".json" takes precedence: for "C:\t\a.cs" the store is
        // opened on "C:\t", "a" is loaded synchronously by blocking on LoadAsync, and its Source
        // becomes the text.
        if(File.Exists(fullPath + ".json"))
        {
            var store = new TcpTestConfigurationStore(Path.GetDirectoryName(Path.GetFullPath(fullPath))!);
            Text = store.LoadAsync(Path.GetFileNameWithoutExtension(fullPath)).GetAwaiter().GetResult().Source;
        }
        else if(File.Exists(fullPath))
        {
            Text = File.ReadAllText(fullPath);
        }
        else
        {
            // With neither file present, the template built from the configuration is written out,
            // so the next open reads it from disk.
            Text = GenerateScript();
            File.WriteAllText(fullPath, Text);
        }
    }

    /// <summary>
    /// Marking the editor closed before cancelling means the cancelled run's catch and finally
    /// blocks see it closed and leave RunStatus alone.
    /// </summary>
    protected override void Close()
    {
        Interlocked.Exchange(ref _closed, 1);
        _runCancellation?.Cancel();
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    public override string GenerateScript()
        => GenerateScript(_configData);

    /// <summary>
    /// Produces C# source whose class and method names match ScriptClassName and ScriptMethodName,
    /// with localized resource text inserted as comments. Doubled braces emit literal braces, and
    /// {{receivedMessage}} or {{json}} become interpolation holes inside the generated script. The
    /// generated method reads once into a 1024-byte buffer, logs what it received, and replies with
    /// a JSON ACK that carries id, index and the received text.
    /// </summary>
    internal static string GenerateScript(CommTestConfigData configData)
    {
        string script = $@"using System;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

public class {ClassName}
{{
    // {Properties.Resource.QueueForLog}
    // {Properties.Resource.ScriptLogQueueInstruction} 
    List<string> logQueue = new List<string>();

    /// <summary>
    /// {string.Format(Properties.Resource.CallFuncAfterConnect, configData.ServerIp, configData.ServerPort)}
    /// {Properties.Resource.DoNotFuncFormat}
    /// </summary>
    /// <paramref name=""id"">{Properties.Resource.ClientUniqueId}</paramref>
    /// <paramref name=""index"">{Properties.Resource.ConnectionIndex}</paramref>
    /// <paramref name=""socket"">{Properties.Resource.CommunicationSocket}</paramref>
    public async Task {MethodName}(int id, int index, Socket socket)
    {{
        // {Properties.Resource.WriteUserScriptOnComm}
        byte[] buffer = new byte[1024];
        int bytesRead = await socket.ReceiveAsync(buffer, SocketFlags.None);
        if (bytesRead <= 0)
        {{
            logQueue.Add($""{Properties.Resource.ServerClosedOrNoData}"" + Environment.NewLine);
            return;
        }}

        string receivedMessage = Encoding.UTF8.GetString(buffer, 0, bytesRead);
        logQueue.Add($""{Properties.Resource.ReceivedDataFromServer}: {{receivedMessage}} {{Environment.NewLine}}"");

        // {Properties.Resource.ResponseToServer}
        var payload = new
        {{
            type = ""ACK"",
            id = id,
            index = index,
            message = receivedMessage
        }};

        string json = JsonSerializer.Serialize(payload);
        logQueue.Add($""{Properties.Resource.DataToSendToServer}: {{json}} {{Environment.NewLine}}"");

        byte[] responseData = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(responseData, SocketFlags.None);
    }}
}}";
        return script;
    }


    [RelayCommand]
    private Task Build(string newText)
    {
        // A call made after closing or during an unfinished run is ignored and returns an already
        // completed task, not the running one.
        if (Volatile.Read(ref _closed) != 0 || _runTask is { IsCompleted: false })
            return Task.CompletedTask;

        var cancellation = new CancellationTokenSource();
        // Asynchronous continuations keep awaiters of this task from running inline inside
        // CompleteRunAsync's finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        long version = ++_runVersion;
        _runCancellation = cancellation;
        _runTask = completion.Task;
        // Not awaited here; callers and StopAsync observe the completion task instead.
        // CompleteRunAsync catches every exception and sets that task in its finally block.
        _ = CompleteRunAsync(newText, version, cancellation, completion);
        return completion.Task;
    }

    private async Task CompleteRunAsync(
        string source,
        long version,
        CancellationTokenSource cancellation,
        TaskCompletionSource completion)
    {
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // A copy of the configuration with FileName set to the script name without extension,
            // so _configData itself is never changed.
            var updatedConfiguration = new CommTestConfigData
            {
                FileName = Path.GetFileNameWithoutExtension(FullPath),
                ServerIp = _configData.ServerIp,
                ServerPort = _configData.ServerPort,
                Domain = _configData.Domain,
                IsDomainSelected = _configData.IsDomainSelected,
                ClientCount = _configData.ClientCount,
                RepeatCount = _configData.RepeatCount,
                DelayForProcessms = _configData.DelayForProcessms
            };
            TcpTestSettings settings = TcpTestConfigurationStore.ToSettings(updatedConfiguration);
            // Validation runs before Text is assigned, so invalid settings leave the text as it
            // was and surface as the status message through the general catch.
            settings.Validate();
            Text = source;
            cancellation.Token.ThrowIfCancellationRequested();
            IsRunning = true;
            cancellation.Token.ThrowIfCancellationRequested();
            LastRunResult = null;
            RunStatus = Properties.Resource.Conn_TcpScriptCompiling;

            BuildResult compiled;
            // The finally block clears IsBuilding even when saving throws or is cancelled.
            IsBuilding = true;
            try
            {
                var store = new TcpTestConfigurationStore(
                    Path.GetDirectoryName(Path.GetFullPath(FullPath))!);
                // Saving comes before compiling, so the source and settings persist even when the
                // build fails.
                await store.SaveAsync(updatedConfiguration, source, cancellation.Token);
                compiled = await source.BuildAsync();
            }
            finally
            {
                IsBuilding = false;
            }
            cancellation.Token.ThrowIfCancellationRequested();

            // The error list receives the result on both success and failure.
            WeakReferenceMessenger.Default.Send(new AddErrorListMessage(compiled));
            cancellation.Token.ThrowIfCancellationRequested();
            if (!compiled.IsSuccess)
            {
                RunStatus = Properties.Resource.Conn_TcpScriptCompileFailed;
                return;
            }

            // A new log document is announced before the runner starts, so Publish has a target
            // once the first entries arrive.
            logVM = new ScriptLogVM(Properties.Resource.Vm_ScriptLog);
            WeakReferenceMessenger.Default.Send(new DocumentStateChangedMessage(logVM, true));
            cancellation.Token.ThrowIfCancellationRequested();
            RunStatus = Properties.Resource.Conn_TcpTestRunning;
            // The runner executes the compiled script once per attempt and socket, and each log
            // entry it emits is tagged with this run's version.
            LastRunResult = await TcpCommunicationTestRunner.RunAsync(
                settings,
                (attempt, socket, token) => WpfTcpScriptExecutor.ExecuteAsync(compiled, attempt, socket, token),
                entry => Publish(entry, settings, version),
                cancellation.Token);
            if (Volatile.Read(ref _closed) == 0)
            {
                RunStatus = LastRunResult.Cancelled
                    ? Properties.Resource.Conn_TcpTestStopped
                    : string.Format(CultureInfo.CurrentCulture, Properties.Resource.Conn_TcpTestCompleted,
                        LastRunResult.CompletedAttempts, LastRunResult.FailedAttempts);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation from this run's own source counts as a stop; any other
            // OperationCanceledException reaches the general catch and shows its message.
            if (Volatile.Read(ref _closed) == 0)
                RunStatus = Properties.Resource.Conn_TcpTestStopped;
        }
        catch (Exception ex)
        {
            if (Volatile.Read(ref _closed) == 0)
                RunStatus = ex.Message;
        }
        finally
        {
            // Cleared only if the field still holds this run's source, so a newer run's source is
            // never dropped.
            if (ReferenceEquals(_runCancellation, cancellation))
                _runCancellation = null;
            cancellation.Dispose();
            // The nested finally sets the completion even if assigning IsRunning throws, so
            // StopAsync and DisposeAsync never wait forever.
            try
            {
                IsRunning = false;
            }
            finally
            {
                completion.TrySetResult();
            }
        }
    }

    private void Publish(TcpTestLogEntry entry, TcpTestSettings settings, long version)
    {
        if (Volatile.Read(ref _closed) != 0)
            return;
        // The checks repeat inside the posted action because the editor may close or a new run may
        // start between posting and execution.
        _dispatcher.Post(() =>
        {
            if (Volatile.Read(ref _closed) != 0 || version != _runVersion || logVM is null)
                return;
            // Connecting produces no line; unknown kinds show their raw message.
            string? display = entry.Kind switch
            {
                TcpTestLogKind.Connecting => null,
                TcpTestLogKind.Connected => string.Format(
                    Properties.Resource.ConnectedToServer, settings.Host, settings.Port),
                TcpTestLogKind.Completed => Properties.Resource.ConnectionClosed,
                TcpTestLogKind.Waiting => string.Format(
                    Properties.Resource.WaitingBeforeNextProcess, settings.DelayMilliseconds),
                TcpTestLogKind.Error => string.Format(
                    CultureInfo.CurrentCulture, Properties.Resource.TcpRun_Error, entry.Message),
                TcpTestLogKind.OutputOmitted => Properties.Resource.TcpRun_OutputOmitted,
                _ => entry.Message
            };
            if (display is not null)
                WeakReferenceMessenger.Default.Send(
                    new DocumentMessage(logVM, LogLine(entry, display), Message.DataProperty.Received));
        });
    }

    /// <summary>
    /// For client 3 and message "OK" this yields "[3][local time as yyyy-MM-dd HH:mm:ss.fff] OK"
    /// plus a newline; a message already ending in '\n' or '\r' gets none added.
    /// </summary>
    internal static string LogLine(TcpTestLogEntry entry, string message)
    {
        string line = $"[{entry.ClientId}][{entry.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff}] {message}";
        return message.EndsWith('\n') || message.EndsWith('\r') ? line : line + Environment.NewLine;
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // Cancels and then waits; the run task completes without faulting because CompleteRunAsync
        // catches its exceptions. With no run it returns at once.
        _runCancellation?.Cancel();
        if (_runTask is not null)
            await _runTask;
    }

    /// <summary>
    /// Close and the wait run through the UI dispatcher, so cancellation and messenger
    /// unregistration happen on the UI context.
    /// </summary>
    public ValueTask DisposeAsync()
        => new(_dispatcher.InvokeAsync(async () =>
        {
            Close();
            if (_runTask is not null)
                await _runTask;
        }));

    public override async Task<MethodExecuteResult?> RunAsync(BuildResult buildResult, params object[] parameters)
    {
        return null;
    }
}
