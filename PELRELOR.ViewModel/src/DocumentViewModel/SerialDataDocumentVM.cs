/*
 * Backs a document view for one serial port. Outgoing writes arrive as WriteMessage broadcasts and
 * are forwarded to the derived class's InputDataToPortAsync. Bytes to show go through
 * DisplayDataAsync, which logs them to a per-port text log and hex log, sends them to the view as
 * a DocumentBinaryMessage on the UI thread, and feeds received text to macro matching. Three UTF-8
 * decoders keep partial multi-byte characters across chunks, but only the constructor taking
 * explicit services creates them; with the Ioc-based constructor every decoder is null and whole
 * chunks are decoded instead. Share-session helpers record the active realtime session and resolve
 * participant names through a request message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Common;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Contracts.Services;
using PELRELOR.Contracts.UI;
using PELRELOR.ViewModel.DialogViewModel;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.ToolWindowViewModel;
using Lantevel;
using Lantevel.AI;
using System.Globalization;
using System.IO;
using System.Text;
using PELRELOR.ViewModel.Properties;
using PELRELOR.Infrastructure.Services;
using Microsoft.Extensions.Logging;

namespace PELRELOR.ViewModel.DocumentViewModel;

public abstract partial class SerialDataDocumentVM : TextDocumentVM, IHasPort, ITextHexSwitchable, IRecipient<WriteMessage>, IRecipient<ParticipantRenamedMessage>
{
    /// <summary>
    /// Both loggers are created on first access, not in the constructor.
    /// </summary>
    private readonly Lazy<ILogger> _textDataLoggerLazy;
    private readonly Lazy<ILogger> _hexDataLoggerLazy;
    /// <summary>
    /// Cap for buffered macro text that has no newline yet; TrimPendingMacroLine keeps only this
    /// many trailing characters.
    /// </summary>
    internal const int MaximumPendingMacroCharacters = 65536;
    /// <summary>
    /// Each decoder carries its own leftover partial UTF-8 bytes between chunks. The same received
    /// bytes pass through both _receivedLogDecoder and _macroDecoder, so they cannot share one
    /// decoder. All three stay null when the Ioc-based constructor is used.
    /// </summary>
    private readonly Decoder _receivedLogDecoder;
    private readonly Decoder _sentLogDecoder;
    private readonly Decoder _macroDecoder;

    public ILogger TextDataLogger => _textDataLoggerLazy.Value;
    public ILogger HexDataLogger => _hexDataLoggerLazy.Value;
    public string TextLogFilePath { get; }
    public string HexLogFilePath { get; }
    /// <summary>
    /// Realtime share session; while null, DisplayDataAsync adds no participant-name prefix.
    /// </summary>
    protected IRealtime? share;

    public PortVM PortVM { get; protected set; }
    public bool MacroEnabled { get; protected set; }

    [ObservableProperty]
    private bool showShareInfoBar;

    [ObservableProperty]
    private string shareInfoBarSeverity = "Success";

    [ObservableProperty]
    private DateTime? shareStartTime;

    [ObservableProperty]
    private string shareInfoMessage = string.Empty;


    [ObservableProperty]
    private bool switchTextHexView;

    [ObservableProperty]
    private bool displayInputData = true;

    [ObservableProperty]
    private bool createInputMarker = true;

    /// <summary>
    /// Kept as a string; IncrementTotalReceivedBytes parses and rewrites it.
    /// </summary>
    [ObservableProperty]
    private string totalReceivedBytes = "0";

    [ObservableProperty]
    private bool hostMode;

    [ObservableProperty]
    private string settlementSummary = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string overlayMessage = string.Empty;

    [ObservableProperty]
    private string overlayTitle = string.Empty;

    /// <summary>
    /// Text received for macro matching that has not yet been consumed by a complete line.
    /// </summary>
    private string _lineData = string.Empty;
    public virtual bool IsPortConnected => PortVM.IsPortOpen;


    /// <summary>
    /// Resolves AppConfiguration and ILoggerService from Ioc.Default; without a configuration both
    /// log paths are empty. This constructor leaves the three decoders null.
    /// </summary>
    protected SerialDataDocumentVM(PortVM comPort) : base(comPort.PortName, comPort.PortName, comPort.PortName)
    {
        PortVM = comPort;
        IsActive = true;

        var config = Ioc.Default.GetService<AppConfiguration>();
        var headTime = DateTime.Now;
        var sanitizedName = FileNameSanitizer.ReplaceInvalidCharacters(PortVM.PortName);
        // Both names share one timestamp taken at construction, formatted yyyy-MM-dd HH-mm-ss,
        // with hyphens in the time so it is usable in a file name.
        var textBaseName = $"[{headTime:yyyy-MM-dd HH-mm-ss}] {sanitizedName} [UTF8]";
        var hexBaseName = $"[{headTime:yyyy-MM-dd HH-mm-ss}] {sanitizedName} [Hex]";

        if (config is not null)
        {
            TextLogFilePath = Path.Combine(config.COMPortLogDir, textBaseName + ".log");
            HexLogFilePath = Path.Combine(config.COMPortLogDir, hexBaseName + ".log");
        }
        else
        {
            TextLogFilePath = string.Empty;
            HexLogFilePath = string.Empty;
        }

        _textDataLoggerLazy = new Lazy<ILogger>(() =>
        {
            var loggerService = Ioc.Default.GetService<ILoggerService>();
            // The logger service is looked up on the first log write, not at construction.
            return loggerService?.CreateCOMPortLogger(textBaseName, false)!;
        });

        _hexDataLoggerLazy = new Lazy<ILogger>(() =>
        {
            var loggerService = Ioc.Default.GetService<ILoggerService>();
            return loggerService?.CreateCOMPortLogger(hexBaseName, true)!;
        });

        // Registers for WriteMessage and ParticipantRenamedMessage through the IRecipient
        // interfaces; the messenger holds this instance weakly.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    /// <summary>
    /// Takes services directly, throwing ArgumentNullException for a null config or logger service,
    /// and creates the three stream decoders.
    /// </summary>
    protected SerialDataDocumentVM(PortVM port, AppConfiguration config, ILoggerService loggerService, CustomizingVM customizingVM, MacroDlgVM macroVM)
        : base(port.PortName, port.PortName, port.PortName, customizingVM, macroVM)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(loggerService);

        PortVM = port;
        IsActive = true;

        var headTime = DateTime.Now;
        var sanitizedName = FileNameSanitizer.ReplaceInvalidCharacters(port.PortName);
        var textBaseName = $"[{headTime:yyyy-MM-dd HH-mm-ss}] {sanitizedName} [UTF8]";
        var hexBaseName = $"[{headTime:yyyy-MM-dd HH-mm-ss}] {sanitizedName} [Hex]";
        TextLogFilePath = Path.Combine(config.COMPortLogDir, textBaseName + ".log");
        HexLogFilePath = Path.Combine(config.COMPortLogDir, hexBaseName + ".log");
        _textDataLoggerLazy = new Lazy<ILogger>(() => loggerService.CreateCOMPortLogger(textBaseName, false)!);
        _hexDataLoggerLazy = new Lazy<ILogger>(() => loggerService.CreateCOMPortLogger(hexBaseName, true)!);
        _receivedLogDecoder = Encoding.UTF8.GetDecoder();
        _sentLogDecoder = Encoding.UTF8.GetDecoder();
        _macroDecoder = Encoding.UTF8.GetDecoder();

        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    protected void StartOverlay(string title, string message)
    {
        IsLoading = true;
        OverlayTitle = title;
        OverlayMessage = message;
    }

    protected void ResetOverlay()
    {
        IsLoading = false;
        OverlayTitle = string.Empty;
        OverlayMessage = string.Empty;
    }

    protected void IncrementTotalReceivedBytes(int length)
    {
        // Non-positive lengths leave the counter unchanged.
        if (length <= 0) return;
        // An unparsable or negative stored value restarts the count from zero.
        if (!long.TryParse(TotalReceivedBytes, out var current) || current < 0) current = 0;
        // Saturates instead of overflowing: with current = long.MaxValue - 5 and length 10 the
        // result stays long.MaxValue, while "100" plus 28 gives "128".
        var newTotal = current > long.MaxValue - length ? long.MaxValue : current + length;
        TotalReceivedBytes = newTotal.ToString();
    }

    /// <summary>
    /// Hook for derived classes, called after each chunk has been logged and sent to the view and
    /// before macros run.
    /// </summary>
    protected virtual Task OnAfterPassBytesToViewAsync(ParticipantItem? user, ReadOnlyMemory<byte> bytes, DataProperty dataProperty)
    {
        return Task.CompletedTask;
    }
    public abstract Task WriteToPortAsync(ReadOnlyMemory<byte> data);
    public abstract Task InputDataToPortAsync(ReadOnlyMemory<byte> data);


    [LoggingOnExceptionAspect]
    protected async Task ProcessWriteMessageAsync(WriteMessage message)
    {
        try
        {
            // Messages are broadcast to every open document; only the one whose port name matches
            // the target handles it, and a null target is ignored.
            if (message.Target is null || PortVM.PortName != message.Target.PortName)
            {
                return;
            }

            // Data for a closed port is dropped without notice.
            if (!IsPortConnected)
            {
                return;
            }


            await InputDataToPortAsync(message.WriteData);
        }
        catch (Exception ex)
        {
            // A failure while logging is swallowed, so the method never throws.
            try
            {
                var logger = Ioc.Default.GetService<ILoggerService>();
                logger?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, nameof(SerialDataDocumentVM), nameof(ProcessWriteMessageAsync), ex.Message));
            }
            catch { }
        }
    }

    /// <summary>
    /// async void handler required by IRecipient; ProcessWriteMessageAsync catches its own
    /// exceptions, so none escape here.
    /// </summary>
    public async void Receive(WriteMessage message)
    {
        await ProcessWriteMessageAsync(message);
    }

    public void Receive(ParticipantRenamedMessage message)
    {
    }

    /// <summary>
    /// Registers the active share session for this document.
    /// </summary>
    protected void RegisterShareSession(IRealtime realtime, string sid, string title)
    {
        // Overwrites whatever session ShareSessionState held before; the most recent registration
        // wins.
        ShareSessionState.CurrentRealtime = realtime;
        ShareSessionState.CurrentSid = sid;
        ShareSessionState.CurrentTitle = title;
    }

    /// <summary>
    /// Clears the share session pointer when it belongs to the given session id.
    /// </summary>
    protected void ClearShareSessionIfMatches(string sid)
    {
        // Comparing the id keeps a document from clearing a session that another document
        // registered later.
        if (ShareSessionState.CurrentSid == sid)
        {
            ShareSessionState.CurrentRealtime = null;
            ShareSessionState.CurrentSid = null;
            ShareSessionState.CurrentTitle = null;
        }
    }

    /// <summary>
    /// Resolves a remote participant's display name from the realtime roster.
    /// Returns an empty string when the participant cannot be located.
    /// When <paramref name="fallbackToId"/> is true and the id is not blank, the participant id
    /// is returned instead of an empty string.
    /// </summary>
    protected string ResolveParticipantDisplayName(string? sid, string? id, string? role, bool fallbackToId = false)
    {
        // With neither id nor role the lookup is skipped and no fallback is applied, even when
        // fallbackToId is true.
        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(role))
        {
            return string.Empty;
        }

        try
        {
            var request = new GetParticipant(sid!, id ?? string.Empty, role ?? string.Empty);
            // Synchronous request and reply: a registered recipient fills Response during Send.
            // Any exception from the request leads to the same fallback as an unnamed participant.
            WeakReferenceMessenger.Default.Send(request);
            var item = request.Response;
            if (item is not null && !string.IsNullOrWhiteSpace(item.Name))
            {
                return item.Name;
            }
            return fallbackToId && !string.IsNullOrWhiteSpace(id) ? id : string.Empty;
        }
        catch
        {
            return fallbackToId && !string.IsNullOrWhiteSpace(id) ? id : string.Empty;
        }
    }
    /// <summary>
    /// The prefix is the participant's display name only when both a user and a share session are
    /// present; an unknown participant gives an empty prefix.
    /// </summary>
    protected async Task DisplayDataAsync(ReadOnlyMemory<byte> buffer, DataProperty dataProperty = DataProperty.Received, ParticipantItem? user = null)
    {
        var prefix = string.Empty;
        if (user is not null && share is not null)
        {
            prefix = ResolveParticipantDisplayName(share.Sid, user.Id, user.Role);
        }
        var participantId = user?.Id;
        var participantRole = user?.Role;

        await PassBytesToViewAsync(prefix, buffer, dataProperty, participantId, participantRole);
        await OnAfterPassBytesToViewAsync(user, buffer, dataProperty);

        // With decoders present, only Received data reaches the macros; without them, every data
        // property does. Macro replies never loop back, because WriteToPortAndPassToViewAsync
        // calls PassBytesToViewAsync, not this method.
        if (_macroDecoder is not null && dataProperty != DataProperty.Received)
        {
            return;
        }

        // The stateful decoder holds a trailing partial character until the next chunk completes
        // it.
        var curData = _macroDecoder is null ? Encoding.UTF8.GetString(buffer.Span) : DecodeUtf8(_macroDecoder, buffer.Span);
        await ExecuteMacroAsync(curData);
    }

    /// <summary>
    /// Wraps the worker so any failure is logged through the system logger and swallowed; callers
    /// never see an exception.
    /// </summary>
    [LoggingOnExceptionAspect]
    protected async Task PassBytesToViewAsync(string prefix, ReadOnlyMemory<byte> buffer, DataProperty dataProperty, string? participantId = null, string? participantRole = null)
    {
        try
        {
            await PassBytesToViewAsync_Source(prefix, buffer, dataProperty, participantId, participantRole);
            return;
        }
        catch (Exception static_ex)
        {
            try
            {
                var static_logger = Ioc.Default.GetService<ILoggerService>();
                static_logger?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(static_ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, nameof(SerialDataDocumentVM), nameof(PassBytesToViewAsync), static_ex.Message));
            }
            catch { }
        }
    }

    private async Task PassBytesToViewAsync_Source(string prefix, ReadOnlyMemory<byte> buffer, DataProperty dataProperty, string? participantId = null, string? participantRole = null)
    {
        // Empty chunks produce no view message and no log lines.
        if (buffer.Length == 0)
        {
            return;
        }

        // Materialize once; log decoders run independently so Sent can remain partial.
        var bytes = buffer.ToArray();
        // ToSend and Macro share the sent decoder; every other property, including Received, uses
        // the received decoder, so partial characters from the two directions never mix.
        var logDecoder = dataProperty == DataProperty.ToSend || dataProperty == DataProperty.Macro ? _sentLogDecoder : _receivedLogDecoder;
        // For bytes "OK\r\n", the CR LF pair becomes one space and TrimEnd drops it, so "OK" is
        // logged.
        var curData = (logDecoder is null
            ? bytes.ToUTF8String()
            : DecodeUtf8(logDecoder, bytes)).ReplaceLineEndings(" ").TrimEnd();

        // Send data to the view via messaging
        SendBinaryMessage(bytes, dataProperty, prefix, participantId, participantRole);

        // With a decoder, a chunk that yields no text (for example only the first byte of a
        // multi-byte character, or only line endings) skips the text log; the hex log below still
        // records it.
        if (logDecoder is null || curData.Length != 0)
        {
            TextDataLogger.LogInformation(curData);
        }

        HexDataLogger.LogInformation(HexByteFormatter.Format(buffer));
    }

    protected void ResetLocalStreamDecoders()
    {
        // Drops leftover partial bytes and buffered macro text, so data from a previous stream is
        // not joined to the next.
        _receivedLogDecoder?.Reset();
        _sentLogDecoder?.Reset();
        _macroDecoder?.Reset();
        _lineData = string.Empty;
    }

    private static string DecodeUtf8(Decoder decoder, ReadOnlySpan<byte> bytes)
    {
        // For UTF-8, GetMaxCharCount(n) is n + 1, enough to hold a character completed from bytes
        // the decoder carried over.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        // flush: false keeps an incomplete trailing sequence inside the decoder instead of
        // emitting a replacement character.
        return new string(chars, 0, decoder.GetChars(bytes, chars, flush: false));
    }

    [UIThread]
    protected void SendBinaryMessage(byte[] bytes, DataProperty dataProperty, string prefix, string? participantId, string? participantRole)
    {
        // Sends inline when already on the UI thread; otherwise the send is marshalled through
        // Invoke.
        var ui = UiContextProvider.Current;
        if (ui.CheckAccess())
        {
            SendBinaryMessage_Source(bytes, dataProperty, prefix, participantId, participantRole);
            return;
        }
        ui.Invoke(() => SendBinaryMessage_Source(bytes, dataProperty, prefix, participantId, participantRole));
    }

    private void SendBinaryMessage_Source(byte[] bytes, DataProperty dataProperty, string prefix, string? participantId, string? participantRole)
    {
        WeakReferenceMessenger.Default.Send(new DocumentBinaryMessage(this, bytes, dataProperty, prefix, participantId, participantRole));
    }

    public async Task ExecuteMacroAsync(string curData)
    {
        // While disabled, incoming text is not buffered, so nothing received then can trigger a
        // macro later.
        if (!MacroEnabled)
        {
            return;
        }

        _lineData += curData;

        if (_macroDecoder is not null)
        {
            // Decoder path: each complete line, including its '\n', is matched on its own. For
            // "ab\ncd", the line "ab\n" is processed and "cd" waits for the next chunk.
            while (_lineData.IndexOf('\n') is var newlineIndex and >= 0)
            {
                string line = _lineData[..(newlineIndex + 1)];
                _lineData = _lineData[(newlineIndex + 1)..];

                // A snapshot, so the list can change during the awaited writes; each macro fires
                // at most once per line.
                foreach (var item in MacroVM.MacroList.ToArray())
                {
                    if (item.MonitoringText.Length == 0 || item.ToSendTextOnFound.Length == 0 || !line.Contains(item.MonitoringText)) continue;
                    var text = item.ToSendTextOnFound + (item.AddNewLine ? "\r\n" : string.Empty);
                    await WriteToPortAndPassToViewAsync(text.ToUTF8Array(), DataProperty.Macro);
                }
            }
            // Keeps an unterminated tail bounded.
            TrimPendingMacroLine();
            return;
        }

        // Decoderless path: nothing is matched until the buffer holds a newline somewhere. Then
        // the whole buffer is matched at once, each macro fires at most once, and everything is
        // discarded, including text after the last newline.
        if (!_lineData.Contains("\n"))
        {
            TrimPendingMacroLine();
            return;
        }

        foreach (var item in MacroVM.MacroList)
        {
            if (!_lineData.Contains(item.MonitoringText))
            {
                continue;
            }

            if (item.ToSendTextOnFound.Length == 0 || item.MonitoringText.Length == 0)
            {
                continue;
            }

            var targetStr = item.ToSendTextOnFound;

            if (item.AddNewLine)
            {
                // Appends Environment.NewLine here, while the decoder path appends "\r\n".
                targetStr += Environment.NewLine;
            }

            await WriteToPortAndPassToViewAsync(targetStr.ToUTF8Array(), DataProperty.Macro);
        }

        _lineData = string.Empty;
    }

    private void TrimPendingMacroLine()
    {
        if (_lineData.Length <= MaximumPendingMacroCharacters) return;
        // Keeps the last 65536 characters; a 70000-character buffer loses its first 4464.
        _lineData = _lineData[^MaximumPendingMacroCharacters..];
    }

    /// <summary>
    /// Writes first and only then shows the bytes under the given property, bypassing macro
    /// matching.
    /// </summary>
    private async Task WriteToPortAndPassToViewAsync(byte[] data, DataProperty dataProperty)
    {
        await WriteToPortAsync(data);
        await PassBytesToViewAsync(string.Empty, data, dataProperty);
    }

    /// <summary>
    /// Same log-and-swallow wrapper as PassBytesToViewAsync.
    /// </summary>
    [LoggingOnExceptionAspect]
    protected async Task PassMessageToViewAsync(string data, DataProperty dataProperty, params string[] removeStringList)
    {
        try
        {
            await PassMessageToViewAsync_Source(data, dataProperty, removeStringList);
            return;
        }
        catch (Exception static_ex)
        {
            try
            {
                var static_logger = Ioc.Default.GetService<ILoggerService>();
                static_logger?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(static_ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, nameof(SerialDataDocumentVM), nameof(PassMessageToViewAsync), static_ex.Message));
            }
            catch { }
        }
    }

    private async Task PassMessageToViewAsync_Source(string data, DataProperty dataProperty, params string[] removeStringList)
    {
        // Removals apply in order, each to the result of the previous one. An empty entry makes
        // string.Replace throw, which the wrapper logs, and nothing is displayed.
        if (removeStringList is not null && removeStringList.Length > 0)
        {
            foreach (var removeString in removeStringList)
            {
                data = data.Replace(removeString, "");
            }
        }

        await DisplayMessageAsync(data, dataProperty);
    }

    [LoggingOnExceptionAspect]
    protected async Task DisplayMessageAsync(string data, DataProperty dataProperty = DataProperty.Received)
    {
        try
        {
            await DisplayMessageAsync_Source(data, dataProperty);
            return;
        }
        catch (Exception static_ex)
        {
            try
            {
                var static_logger = Ioc.Default.GetService<ILoggerService>();
                static_logger?.CreateSystemLogger<LoggingOnExceptionAspect>().LogError(static_ex, "{Message}", string.Format(CultureInfo.CurrentCulture, Resource.ExceptionLog_MethodFailed, nameof(SerialDataDocumentVM), nameof(DisplayMessageAsync), static_ex.Message));
            }
            catch { }
        }
    }

    private async Task DisplayMessageAsync_Source(string data, DataProperty dataProperty = DataProperty.Received)
    {
        // Unlike PassBytesToViewAsync, the text goes to the log as is, without line-ending
        // replacement or trimming.
        TextDataLogger.LogInformation(data);

        // Only Received messages reach the hex log, and they are written as the text itself, not
        // as hex-formatted bytes.
        if (dataProperty == DataProperty.Received)
        {
            HexDataLogger.LogInformation(data);
        }

        // Sent as a DocumentMessage directly on the calling thread, without the UI-thread
        // marshalling used for binary data.
        WeakReferenceMessenger.Default.Send(new DocumentMessage(this, data, dataProperty));
    }


}
