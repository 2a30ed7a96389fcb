/*
 * Hosts a PowerShell session inside a terminal document: keystrokes, resize and execute requests
 * arrive over the weak-reference messenger and go to an ITerminalSession, and the session's output
 * goes back to the view as PowerShellOutputMessage. When the view reports it is ready, a session
 * is created and started. After a one-second delay, a prompt wrapper is installed that puts a
 * per-instance marker in front of every prompt, so a command counts as finished once that marker
 * appears in captured output. The capture state (outputTempBuffer and isCapturingOutput) is
 * guarded by bufferLock and shared by the output handler, the execute path and the readers.
 * Restart and Close tear the session down through CleanupResources, which also cancels any pending
 * marker setup.
 */
namespace PELRELOR.ViewModel.DocumentViewModel
{
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.DependencyInjection;
    using CommunityToolkit.Mvvm.Input;
    using CommunityToolkit.Mvvm.Messaging;
    using PELRELOR.Contracts.Terminal;
    using PELRELOR.ViewModel.Message.PowerShellMessages;
    using PELRELOR.ViewModel.Messaging;
    using PELRELOR.ViewModel.Properties;
    using PELRELOR.ViewModel.ToolWindowViewModel;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using Lantevel;
    using System;
    using System.Collections.ObjectModel;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Contracts.Logging;
    public partial class PowerShellTerminalVM : DocumentVM, IHasPort
    {
        /// <summary>
        /// Used to create a fresh session on the first start and on every restart.
        /// </summary>
        private readonly ITerminalSessionFactory _terminalSessions;
        /// <summary>
        /// The current session. Handlers compare against it so that events or writes from a
        /// replaced or disposed session are ignored. Cleanup swaps it out with Interlocked.
        /// </summary>
        private ITerminalSession? _terminalSession;
        /// <summary>
        /// Cancels the delayed marker setup. It is replaced on each schedule and cancelled and
        /// cleared by CleanupResources.
        /// </summary>
        private CancellationTokenSource? _markerInitializationCancellation;
        public ILogger Logger => loggerLazy.Value;
        /// <summary>
        /// Resolved on first use: the passed logger, else a terminal logger from ILoggerService
        /// named with a timestamp and the title, else NullLogger.
        /// </summary>
        private readonly Lazy<ILogger> loggerLazy;
        /// <summary>
        /// Set only by Close. Once true, handlers return early and restart is refused.
        /// </summary>
        private volatile bool _isClosed;
        /// <summary>
        /// Built in the constructor from the time of day, e.g. 14:05:09.27 gives "[PSM14050927]";
        /// it is injected into the prompt and searched for in output.
        /// </summary>
        private readonly string sessionMarker;
        /// <summary>
        /// True while shell output is appended to outputTempBuffer. It is set when a command is
        /// sent and cleared when the marker is seen, when marker setup times out, or on cleanup.
        /// </summary>
        private volatile bool isCapturingOutput;
        /// <summary>
        /// Becomes true only after InitializeMarkerAsync sees capture end; it is reset on cleanup.
        /// </summary>
        private volatile bool isMarkerInitialized;
        [ObservableProperty]
        private bool _isInitialized;

        [ObservableProperty]
        private bool _isSearchVisible;

        [ObservableProperty]
        public partial string SelectedTheme { get; set; } = "vs-dark";

        /// <summary>
        /// Theme names offered to the view; the chosen one is broadcast by OnSelectedThemeChanged.
        /// </summary>
        public ObservableCollection<string> ThemeOptions { get; } = new()
        {
            "vs-dark",
            "powershell",
            "monokai"
        };

        /// <summary>
        /// Messages are registered here, so this instance receives them from construction until
        /// Close unregisters it.
        /// </summary>
        public PowerShellTerminalVM(string title, ITerminalSessionFactory terminalSessions, ILogger? logger = null) : base(title, title, title)
        {
            _terminalSessions = terminalSessions
                ?? throw new ArgumentNullException(nameof(terminalSessions));
            loggerLazy = new Lazy<ILogger>(() => logger
                ?? Ioc.Default.GetService<ILoggerService>()?
                    .CreateTerminalLogger($"{DateTime.Now:yyyy-MM-dd HH-mm-ss} [{title}]") ?? NullLogger.Instance);
            sessionMarker = $"[PSM{DateTime.Now:HHmmssff}]";
            RegisterMessages();
        }

        /// <summary>
        /// Created once on first access, with the title as Host and an empty Command.
        /// </summary>
        public PELRELOR.ViewModel.ToolWindowViewModel.PortVM PortVM => _portVM ??= new ProcessPortVM
        {
            Host = Title,
            Command = string.Empty
        };
        private PortVM? _portVM;
        /// <summary>
        /// Reports false until the marker is installed. It reports true when no capture is running
        /// or the captured text already holds the marker. Otherwise it asks the view for its last
        /// line and reports true only if that line starts with "&gt;&gt; ".
        /// </summary>
        public async Task<bool> IsReadyAsync()
        {
            // 마커 초기화 전이면 준비 안 됨
            if (!isMarkerInitialized)
                return false;

            // 1. 작업 중이면 - 지연 없이 판단
            lock (bufferLock)
            {
                // 명령 실행 중이 아니면(버퍼 캡처 종료) - true
                if (!isCapturingOutput)
                {
                    return true;
                }
                if (outputTempBuffer.ToString().Contains(sessionMarker))
                {
                    return true;
                }
            }
            // Awaited outside the lock. A failed request returns an empty string, which leads to
            // false.
            var lastLine = await GetTerminalLastLineAsync();

            // Math.Min keeps Substring in range for short lines; e.g. ">" is compared as ">" and
            // yields false.
            return lastLine.Substring(0, Math.Min(3, lastLine.Length)) == ">> ";
        }
        // 프로퍼티
        public string SessionMarker => sessionMarker;

        public bool IsMarkerInitialized => isMarkerInitialized;

        // 출력 버퍼 읽기 (명령 실행 중)
        public string GetCapturedOutput()
        {
            lock (bufferLock)
            {
                var output = outputTempBuffer.ToString();
                // 마커 제거
                if (!string.IsNullOrEmpty(sessionMarker))
                {
                    output = output.Replace(sessionMarker, "");
                }
                return output.Trim();
            }
        }

        /// <summary>
        /// Returns the text before the last marker, which drops the prompt printed after it; e.g.
        /// "out\r\n[PSM1]PS C:\&gt; " gives "out". With no marker, the whole buffer is trimmed.
        /// </summary>
        public string GetLastCommandOutput()
        {
            lock (bufferLock)
            {
                var output = outputTempBuffer.ToString();

                var prevMarkerIndex = output.LastIndexOf(sessionMarker);
                if (prevMarkerIndex >= 0) // 마커의 마지막 위치에서 시작
                {
                    return output.Substring(0, prevMarkerIndex).Trim();
                }
                return output.Trim();
            }
        }

        /// <summary>
        /// Replaced with a new builder for each command rather than cleared; bufferLock guards both
        /// this reference and isCapturingOutput.
        /// </summary>
        private StringBuilder outputTempBuffer = new StringBuilder();
        private readonly object bufferLock = new object();

        partial void OnSelectedThemeChanged(string value)
        {
            WeakReferenceMessenger.Default.Send(new ChangeThemeMessage(value));
        }

        partial void OnIsSearchVisibleChanged(bool value)
        {
            WeakReferenceMessenger.Default.Send(new ToggleSearchMessage(value));
        }

        /// <summary>
        /// The execute, input, resize and debug handlers each drop messages whose Title differs
        /// from this document's.
        /// </summary>
        private void RegisterMessages()
        {
            WeakReferenceMessenger.Default.Register<ExecutePowerShellMessage>(this, OnExecuteCommand);
            WeakReferenceMessenger.Default.Register<TerminalReadyMessage>(this, OnTerminalReady);
            WeakReferenceMessenger.Default.Register<PtyInputMessage>(this, OnPtyInput);
            WeakReferenceMessenger.Default.Register<TerminalResizeMessage>(this, OnTerminalResize);
            WeakReferenceMessenger.Default.Register<TerminalDebugMessage>(this, OnTerminalDebug);
        }

        private void OnExecuteCommand(object recipient, ExecutePowerShellMessage message)
        {
            if (message.Title != Title)
                return;

            ExecuteCommand(message.Command);
        }

        /// <summary>
        /// 외부에서 PowerShell 명령 실행
        /// </summary>
        public void ExecuteCommand(string command)
        {
            TryExecuteCommand(command, out _);
        }

        /// <summary>
        /// Starts a fresh capture and sends the command followed by a carriage return. It returns
        /// false with a message if the session is not running or the write throws.
        /// </summary>
        public bool TryExecuteCommand(string command, out string? error)
        {
            error = null;
            // A local copy, so the check and the write target the same session even if a restart
            // swaps the field.
            var session = _terminalSession;
            if (_isClosed || session is not { IsRunning: true })
            {
                error = "PowerShell process is not running.";
                return false;
            }
            try
            {
                // 명령 실행 중 출력만 캡처 시작
                lock (bufferLock)
                {
                    // Kept so a rejected write leaves the capture exactly as it was.
                    var previousBuffer = outputTempBuffer;
                    var wasCapturing = isCapturingOutput;
                    outputTempBuffer = new StringBuilder();
                    isCapturingOutput = true;
                    // 명령 전송 (엔터키 추가)
                    try
                    {
                        // Writing under the lock means the output handler, which also takes
                        // bufferLock, cannot append until the new buffer and flag are in place and
                        // the write has returned.
                        session.Write(command + "\r");
                    }
                    catch
                    {
                        // The write was NOT accepted: restore the capture state on the same lock hold.
                        outputTempBuffer = previousBuffer;
                        isCapturingOutput = wasCapturing;
                        throw;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Only ArgumentException or InvalidOperationException from the still-current,
                // running session is shown in the terminal. Other failures are only returned
                // through error.
                if (IsLiveAdmissionRejection(session, ex))
                    ReportRejectedInput(ex);
                return false;
            }
        }

        private bool IsLiveAdmissionRejection(ITerminalSession? session, Exception error)
            => ReferenceEquals(session, _terminalSession) && session.IsRunning
                && error is ArgumentException or InvalidOperationException;

        private void ReportRejectedInput(Exception error)
        {
            // ArgumentException selects the too-large text and anything else the busy text,
            // wrapped in the ANSI red colour and reset codes.
            SendOutputImmediate("\x1b[31m" + (error is ArgumentException
                ? Resource.PowerShellInputTooLarge
                : Resource.PowerShellInputBusy) + "\x1b[0m\r\n");
        }
        /// <summary>
        /// 마커 초기화 (스크립트 컨텍스트에서 비동기 실행)
        /// </summary>
        public async Task<bool> InitializeMarkerAsync(CancellationToken cancellationToken = default)
        {
            if (isMarkerInitialized)
                return true;

            var session = _terminalSession;
            if (_isClosed || session?.IsRunning != true)
                return false;

            //1) PSReadLine 히스토리 저장 비활성화
            string command = "Set-PSReadLineOption -HistorySaveStyle SaveNothing -AddToHistoryHandler { $false }";
            ExecuteCommandInternal(command);

            await Task.Delay(200, cancellationToken);
            // A restart during the delay swaps _terminalSession, so this run abandons the old
            // session.
            if (_isClosed || !ReferenceEquals(session, _terminalSession))
                return false;
            //2) 마커 설정
            command = $" if (Test-Path Function:\\prompt) {{ " +
                "$global:OriginalPromptBackup = (Get-Command prompt).ScriptBlock " +
                "} else { $global:OriginalPromptBackup = { 'PS ' + $pwd.Path + '> ' } }; " +
                "function global:prompt { " +
                "$original = & $global:OriginalPromptBackup; " +
                "return '" + sessionMarker + "' + $original }";

            // 버퍼 초기화하고 캡처 시작
            lock (bufferLock)
            {
                // Capture starts before the command is sent, so the marker's first appearance ends
                // it in OnTerminalOutput.
                outputTempBuffer.Clear();
                isCapturingOutput = true; // OutputReceived에서 버퍼에 추가함
            }

            ExecuteCommandInternal(command);

            // 최대 7초 대기 (마커 명령 실행 완료 확인)
            var startTime = DateTime.Now;
            // Polls every 100 ms for about 70 rounds, measured by wall-clock time.
            while ((DateTime.Now - startTime).TotalSeconds < 7)
            {
                await Task.Delay(100, cancellationToken);
                if (_isClosed || !ReferenceEquals(session, _terminalSession))
                    return false;

                // 마커 명령 실행 완료 (OutputReceived에서 확인됨)
                if (!isCapturingOutput)
                {
                    // 쉘이 마커를 완전히 적용할 시간 제공 (1.5초 대기)
                    await Task.Delay(1500, cancellationToken);
                    if (_isClosed || !ReferenceEquals(session, _terminalSession))
                        return false;
                    isMarkerInitialized = true;
                    return true;
                }
            }

            // On timeout, capture is stopped so later output is not accumulated;
            // isMarkerInitialized stays false.
            lock (bufferLock)
            {
                isCapturingOutput = false;
            }
            return false;
        }

        /// <summary>
        /// Terminal의 마지막 줄 읽기 (실행 완료 확인용)
        /// </summary>
        public async Task<string> GetTerminalLastLineAsync()
        {
            // A response without Success, or any exception including cancellation, yields an empty
            // string, which callers treat as not ready.
            try
            {
                var response = await WeakReferenceMessenger.Default.SendAsync<
                    GetTerminalLastLineRequest,
                    TerminalLastLineResult>(
                    new GetTerminalLastLineRequest(Title),
                    1000);

                if (response.Success)
                {
                    return response.LastLine;
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Used only during marker setup. It writes without touching the capture state and swallows
        /// write failures.
        /// </summary>
        private void ExecuteCommandInternal(string command)
        {
            if (_terminalSession?.IsRunning != true)
                return;
            try
            {
                _terminalSession.Write(command + "\r");
            }
            catch (Exception)
            {
            }
        }

        private void OnTerminalDebug(object recipient, TerminalDebugMessage message)
        {
            if (message.Title != Title) return;
        }
        /// <summary>
        /// Guarded by IsInitialized so that repeated ready messages do not start a second shell.
        /// </summary>
        private void OnTerminalReady(object recipient, TerminalReadyMessage message)
        {
            if (_isClosed || IsInitialized)
                return;
            if (InitializePowerShell())
            {
                ScheduleMarkerInitialization();
            }
        }

        /// <summary>
        /// Cancels and disposes the previous token source so only the newest setup proceeds. The
        /// task waits one second and then runs the setup on the thread pool, and every exception is
        /// caught so the discarded task does not fault.
        /// </summary>
        private void ScheduleMarkerInitialization()
        {
            _markerInitializationCancellation?.Cancel();
            _markerInitializationCancellation?.Dispose();
            _markerInitializationCancellation = new CancellationTokenSource();
            var cancellationToken = _markerInitializationCancellation.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000, cancellationToken);
                    await InitializeMarkerAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                }
            });
        }
        /// <summary>
        /// Removes CSI sequences (ESC [ … final byte @–~) and BEL-terminated OSC sequences, then
        /// drops control characters except CR, LF and tab, turning tabs into spaces. For example,
        /// "\x1b[32mOK\x1b[0m\r\n" becomes "OK".
        /// </summary>
        private string ExtractVisibleText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            string result = Regex.Replace(text, @"\x1B\[[^@-~]*[@-~]", "");
            result = Regex.Replace(result, @"\x1B\][^\x07]*\x07", "");

            var finalResult = new StringBuilder();
            foreach (char ch in result)
            {
                // 출력 가능한 문자만 추출
                if (ch >= 32 || ch == '\n' || ch == '\r' || ch == '\t')
                {
                    if (ch == '\t')
                        finalResult.Append(' ');
                    else
                        finalResult.Append(ch);
                }
            }

            return finalResult.ToString().Trim();
        }

        /// <summary>
        /// Each output chunk is logged as visible text; a chunk with nothing visible, such as pure
        /// escape codes, is logged as a special-key placeholder.
        /// </summary>
        private void LoggingData(string message)
        {
            var visibleText = ExtractVisibleText(message);
            if (string.IsNullOrWhiteSpace(visibleText))
            {
                Logger.LogInformation("[{Marker}]", Resource.TerminalLog_SpecialKeyOrControl);
            }
            else
            {
                Logger.LogInformation(visibleText ?? "");
            }
        }

        /// <summary>
        /// Raw keystrokes go straight to the session with no carriage return added and no capture.
        /// Admission rejections are reported; any other write failure, or a dead session, prints a
        /// notice and restarts the shell.
        /// </summary>
        private void OnPtyInput(object recipient, PtyInputMessage message)
        {
            if (message.Title != Title || _isClosed)
                return;

            var session = _terminalSession;
            if (session is { IsRunning: true })
            {
                try
                {
                    session.Write(message.Data);
                }
                catch (Exception ex) when (IsLiveAdmissionRejection(session, ex))
                {
                    ReportRejectedInput(ex);
                }
                catch (Exception)
                {
                    SendOutputImmediate("\x1b[31m" + Resource.PowerShellProcessErrorRestarting + "\x1b[0m\r\n");
                    RestartPowerShell();
                }
            }
            else
            {
                SendOutputImmediate("\x1b[31m" + Resource.PowerShellNotRunningRestarting + "\x1b[0m\r\n");
                RestartPowerShell();
            }
        }

        private void OnTerminalResize(object recipient, TerminalResizeMessage message)
        {
            if (message.Title != Title || _isClosed)
                return;

            try
            {
                // Resize failures are ignored so a bad size never breaks the document.
                _terminalSession?.Resize(message.Cols, message.Rows);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Subscribes before Start so early output is not lost, and starts at 120 columns by 30
        /// rows. On failure it unsubscribes, clears the field only if it still holds this session,
        /// disposes it and prints the error.
        /// </summary>
        private bool InitializePowerShell()
        {
            if (_isClosed)
                return false;

            ITerminalSession? session = null;
            try
            {
                session = _terminalSessions.CreatePowerShellSession();
                _terminalSession = session;
                session.OutputReceived += OnTerminalOutput;
                session.Start(120, 30);
                IsInitialized = true;
                return true;
            }
            catch (Exception ex)
            {
                if (session is not null)
                {
                    session.OutputReceived -= OnTerminalOutput;
                    Interlocked.CompareExchange(ref _terminalSession, null, session);
                    session.Dispose();
                }

                IsInitialized = false;
                SendOutputImmediate("\x1b[31m" + string.Format(Resource.PowerShellStartError, ex.Message) + "\x1b[0m\r\n");
                return false;
            }
        }

        private void OnTerminalOutput(object? sender, TerminalOutputEventArgs message)
        {
            // Late events from a replaced or disposed session are dropped here.
            if (_isClosed || !ReferenceEquals(sender, _terminalSession))
                return;

            var output = message.Output;

            // 임시 버퍼에 출력 저장 — bufferLock을 잡은 동안에는 메신저 Send를 호출하면 안 된다.
            lock (bufferLock)
            {
                if (isCapturingOutput)
                {
                    outputTempBuffer.Append(output);

                    // 마커가 있으면 출력 완료 → 즉시 캡처 종료
                    if (outputTempBuffer.ToString().Contains(sessionMarker))
                    {
                        isCapturingOutput = false;
                    }
                }
            }

            // Logging and forwarding happen for every chunk, whether or not a capture is running.
            LoggingData(output);
            // UI로 출력 전송 — lock 밖에서 호출해 동기 핸들러 재진입이 교착/재귀되지 않도록 한다.
            WeakReferenceMessenger.Default.Send(new PowerShellOutputMessage(Title, output));
        }

        /// <summary>
        /// Sends locally generated text to the view through the same message as shell output,
        /// bypassing capture and logging.
        /// </summary>
        private void SendOutputImmediate(string output)
        {
            WeakReferenceMessenger.Default.Send(new PowerShellOutputMessage(Title, output));
        }

        [RelayCommand]
        private void Clear()
        {
            // UI 버퍼 클리어
            WeakReferenceMessenger.Default.Send(new ClearTerminalMessage());

            var session = _terminalSession;
            if (session is { IsRunning: true })
            {
                try
                {
                    session.Write("Clear-Host\r");
                }
                catch (Exception ex) when (IsLiveAdmissionRejection(session, ex))
                {
                    ReportRejectedInput(ex);
                }
            }
        }

        [RelayCommand]
        private void Restart()
        {
            RestartPowerShell();
        }

        /// <summary>
        /// Does nothing after Close. Otherwise it tears down the old session, clears the view,
        /// starts a new session and reschedules marker setup.
        /// </summary>
        private void RestartPowerShell()
        {
            if (_isClosed)
                return;

            CleanupResources();

            WeakReferenceMessenger.Default.Send(new ClearTerminalMessage());
            if (InitializePowerShell())
            {
                ScheduleMarkerInitialization();
            }
        }

        [LoggingOnExceptionAspect]
        protected override void Close()
        {
            // Set before cleanup so handlers racing with Close return early instead of touching
            // the session being disposed.
            _isClosed = true;
            CleanupResources();
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        private void CleanupResources()
        {
            _markerInitializationCancellation?.Cancel();
            _markerInitializationCancellation?.Dispose();
            _markerInitializationCancellation = null;

            // Exchange hands the session to only one caller, so concurrent cleanups cannot dispose
            // it twice; the handler is detached before disposal.
            var terminalSession = Interlocked.Exchange(ref _terminalSession, null);
            if (terminalSession is not null)
            {
                terminalSession.OutputReceived -= OnTerminalOutput;
                terminalSession.Dispose();
            }
            IsInitialized = false;
            isMarkerInitialized = false;
            lock (bufferLock)
            {
                isCapturingOutput = false;
            }
        }
    }
}
