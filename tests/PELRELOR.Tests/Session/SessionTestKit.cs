using System.Diagnostics;
using System.Reflection;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common.Text;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.DocumentViewModel;
using PELRELOR.ViewModel.Message;

namespace PELRELOR.Tests.Session;

/// <summary>
/// A socat pty pair standing in for a serial device: the app opens <see cref="AppSide"/>, the
/// test plays the device on <see cref="DeviceSide"/>.
/// </summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    private PtyPair(Process socat, string appSide, string deviceSide) =>
        (_socat, AppSide, DeviceSide) = (socat, appSide, deviceSide);

    public string AppSide { get; }
    public string DeviceSide { get; }

    public static async Task<PtyPair> StartAsync(string directory)
    {
        var (app, device) = (Path.Combine(directory, "ttyV0"), Path.Combine(directory, "ttyV1"));
        var start = new ProcessStartInfo("socat") { RedirectStandardError = true };
        foreach (var argument in new[] { "-d", "-d", $"pty,raw,echo=0,link={app}", $"pty,raw,echo=0,link={device}" })
            start.ArgumentList.Add(argument);
        var socat = Process.Start(start)!;
        // socat names this step once both ptys and their links exist.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        socat.ErrorDataReceived += (_, line) =>
        {
            if (line.Data?.Contains("starting data transfer loop") == true) ready.TrySetResult();
        };
        socat.BeginErrorReadLine();
        await ready.Task.WaitAsync(Session.Timeout);
        return new PtyPair(socat, app, device);
    }

    /// <summary>The device end, opened as the device would use it.</summary>
    public FileStream OpenDevice() => new(DeviceSide, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);

    public void Dispose()
    {
        if (!_socat.HasExited) _socat.Kill();
        _socat.WaitForExit();
        _socat.Dispose();
    }
}

/// <summary>
/// What a connection tab shows: the document's messages, received bytes decoded into the text
/// and hex views by the monitor decoder as the workspace document does.
/// </summary>
internal sealed class MonitorCapture : IDisposable
{
    private readonly SerialMonitorDecoder _decoder = new();
    private readonly StringBuilder _text = new(), _hex = new(), _sent = new(), _messages = new();

    public MonitorCapture(DocumentVM source)
    {
        WeakReferenceMessenger.Default.Register<DocumentBinaryMessage>(this, (_, m) =>
        {
            if (!ReferenceEquals(m.Messenger, source)) return;
            lock (this)
            {
                if (m.DataProp != DataProperty.Received)
                {
                    _sent.Append(Convert.ToHexString(m.Data));
                    return;
                }
                var chunk = _decoder.Prepare(m.Data, SerialMonitorDataSource.Received, DateTimeOffset.UtcNow, int.MaxValue);
                _text.Append(chunk.Text);
                _hex.Append(chunk.Hex.TrimEnd());
            }
        });
        WeakReferenceMessenger.Default.Register<DocumentMessage>(this, (_, m) =>
        {
            if (ReferenceEquals(m.Messenger, source)) lock (this) _messages.Append(m.Data).Append('\n');
        });
    }

    public string Text { get { lock (this) return _text.ToString(); } }
    public string Hex { get { lock (this) return _hex.ToString(); } }
    public string SentHex { get { lock (this) return _sent.ToString(); } }
    public string Messages { get { lock (this) return _messages.ToString(); } }

    public void Dispose() => WeakReferenceMessenger.Default.UnregisterAll(this);
}

/// <summary>Waits shared by the session tests.</summary>
internal static class Session
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Polls until the condition holds; fails after <see cref="Timeout"/>.</summary>
    public static async Task Until(Func<bool> condition, string what)
    {
        var deadline = Stopwatch.StartNew();
        while (!condition())
        {
            if (deadline.Elapsed > Timeout) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    public static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
        return buffer;
    }
}

/// <summary>Dialogs are never expected on these paths; any call fails the test.</summary>
public class NoDialogs : DispatchProxy
{
    public static IDialogService Create() => Create<IDialogService, NoDialogs>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        throw new InvalidOperationException("Unexpected dialog: " + targetMethod?.Name);
}
