/*
 * Exposes PowerShell execution to an AI assistant as callable functions. Each call picks or
 * creates a terminal, sends the command or script as a request over the default
 * WeakReferenceMessenger, and returns a JSON string whose result field is success, error,
 * cancelled or timeout. Progress shows in the chat as a system message that is added at the start,
 * updated at the end and removed one second later. Commands and scripts each keep their own
 * CancellationTokenSource, so a new call of one kind cancels the running call of that kind. The
 * last used terminal and per-terminal use times live in static fields shared by every instance,
 * and they steer later terminal choice and the status report.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts.Terminal;
using PELRELOR.ViewModel.Message.AIChatMessages;
using PELRELOR.ViewModel.Message.PowerShellMessages;
using PELRELOR.ViewModel.Messaging;
using Lantevel.AI.Attributes;

namespace PELRELOR.ViewModel.Toolkit;

public partial class ToolKitPowerShell
{
    private readonly IPowerShellCommandAnalyzer _commandAnalyzer;
    /// <summary>
    /// Each field holds the source for the one command or script now running. A new call of the
    /// same kind cancels it and replaces it, and the Send methods read its token, so it must be set
    /// before they run.
    /// </summary>
    private CancellationTokenSource? _activeCommandCts;
    private CancellationTokenSource? _activeScriptCts;

    /// <summary>
    /// 단일 PowerShell 명령의 최대 허용 시간.
    /// </summary>
    internal int SingleCommandTimeoutMs { get; init; } = 60000;

    /// <summary>
    /// 터미널 생성까지 기다리는 시간.
    /// </summary>
    internal int TerminalCreationTimeoutMs { get; init; } = 15000;

    /// <summary>
    /// 요청 타임아웃에 더하는 여유 시간.
    /// </summary>
    internal int RequestMarginMs { get; init; } = 10000;

    public ToolKitPowerShell(IPowerShellCommandAnalyzer commandAnalyzer)
    {
        // A null analyzer fails construction at once rather than on first use.
        _commandAnalyzer = commandAnalyzer ?? throw new ArgumentNullException(nameof(commandAnalyzer));
    }

    /// <summary>
    /// 스크립트의 요청 타임아웃을 명령 수에 비례해 산정한다. 명령마다 SingleCommandTimeoutMs +
    /// RequestMarginMs짜리 상한이 적용되므로(최악의 경우 전부 타임아웃), 먼저 만료되지 않도록 여유를 둔다.
    /// </summary>
    private int ScriptRequestTimeoutMs(string script)
    {
        // Counts at least one command, so an empty script still gets a bounded wait. With the
        // defaults of 60000 and 10000 ms, that is (1+1)*70000+10000 = 150000 ms.
        var commandCount = Math.Max(CountHandlerCommands(script), 1);
        // The sum is done in long and clamped to int.MaxValue, so a very long script cannot
        // overflow. For example, three lines give (3+1)*70000+10000 = 290000 ms. The extra
        // command's worth of time keeps the request from expiring before the terminal's own
        // per-command timeouts answer.
        return (int)Math.Min((long)int.MaxValue,
            (commandCount + 1L) * ((long)SingleCommandTimeoutMs + RequestMarginMs) + RequestMarginMs);
    }

    /// <summary>비어있지 않은 줄 수.</summary>
    private static int CountHandlerCommands(string script)
    {
        // Lines holding only whitespace, or only a "\r" from CRLF text, trim to nothing and are
        // not counted. For example, "a\n  \nb" counts 2.
        return script.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.Trim().Length > 0);
    }

    /// <summary>
    /// 현재 실행 중인 단일 명령 취소
    /// </summary>
    public void CancelActiveCommand()
    {
        // Does nothing when no command has been started, and it does not clear the field.
        _activeCommandCts?.Cancel();
    }

    /// <summary>
    /// 현재 실행 중인 스크립트 취소
    /// </summary>
    public void CancelActiveScript()
    {
        _activeScriptCts?.Cancel();
    }

    /// <summary>
    /// 모든 PowerShell 작업 취소
    /// </summary>
    public void CancelAllOperations()
    {
        // Cancels both kinds independently; each is skipped if it was never created.
        _activeCommandCts?.Cancel();
        _activeScriptCts?.Cancel();
    }

    // ====== 헬퍼 메서드들 ======

    private string CreateCancelledResponse(string? command = null)
    {
        // Every response helper serializes the same shape, { result, message, command }. A null
        // command is written as a JSON null, not omitted.
        return JsonSerializer.Serialize(new
        {
            result = "cancelled",
            message = "사용자가 실행을 취소했습니다",
            command = command
        });
    }

    /// <summary>
    /// 블로킹 등으로 결정적 응답을 받지 못하고 요청이 끊긴 경우. 사용자 취소와 원인이
    /// 다르므로 재시도해도 같은 문제로 또 타임아웃난다는 것을 LLM이 알 수 있도록 사유를 남긴다.
    /// </summary>
    private string CreateTimeoutResponse(string? command = null)
    {
        // Kept apart from the cancelled response because RequestAsync turns an unanswered request
        // into TimeoutException, and the caller maps that case here.
        return JsonSerializer.Serialize(new
        {
            result = "timeout",
            message = "PowerShell 터미널이 제한 시간 안에 응답하지 않았습니다. 사용자가 취소한 것이 아닙니다.",
            command = command
        });
    }

    private string CreateErrorResponse(string message, string? command = null)
    {
        return JsonSerializer.Serialize(new
        {
            result = "error",
            message = message,
            command = command
        });
    }

    private async Task<string> SendFunctionStartMessage(string functionName, string? description)
    {
        // A fresh GUID ties this start message to the later update and remove messages for the
        // same call.
        var functionCallId = Guid.NewGuid().ToString();
        var showDesc = !string.IsNullOrWhiteSpace(description);

        // When there is no description, the chat shows the function name and elapsed time instead.
        WeakReferenceMessenger.Default.Send(new AIAssistantAddSystemMessage(
            functionCallId,
            showDesc ? description! : functionName,
            true,   // isToolCall
            !showDesc // showElapsedTime
        ));

        return functionCallId;
    }

    private async Task SendFunctionEndMessage(string functionCallId, bool isCancelled = false,
        string? errorMessage = null)
    {
        // Exactly one update is sent, chosen in order: cancelled first, then a non-empty error
        // message, then plain completion. The three flags differ only in which one is set.
        if (isCancelled)
        {
            WeakReferenceMessenger.Default.Send(new AIAssistantUpdateSystemMessage(
                functionCallId, false, true, false));
        }
        else if (!string.IsNullOrEmpty(errorMessage))
        {
            WeakReferenceMessenger.Default.Send(new AIAssistantUpdateSystemMessage(
                functionCallId, false, false, true));
        }
        else
        {
            WeakReferenceMessenger.Default.Send(new AIAssistantUpdateSystemMessage(
                functionCallId, false, false, false));
        }

        // The removal runs as a detached task after a one second delay, so the caller returns
        // without waiting, and the final state stays visible briefly.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            WeakReferenceMessenger.Default.Send(new AIAssistantRemoveSystemMessage(functionCallId));
        });
    }

    /// <summary>
    /// Called before the request is sent, so a terminal counts as last used even when the run then
    /// fails. Time is local DateTime.Now.
    /// </summary>
    private void UpdateTerminalUsage(string terminal)
    {
        _lastUsedTerminal = terminal;
        _terminalLastUsed[terminal] = DateTime.Now;
    }

    private string[] ParseScriptLines(string scriptLinesJson)
    {
        try
        {
            // A JSON literal null deserializes to null and is rejected below together with an
            // empty array.
            var scriptLines = JsonSerializer.Deserialize<string[]>(scriptLinesJson);

            if (scriptLines == null || scriptLines.Length == 0)
            {
                // This ArgumentException is not a JsonException, so it passes through the catch
                // below unchanged.
                throw new ArgumentException("스크립트가 비어있습니다");
            }

            return scriptLines;
        }
        catch (JsonException ex)
        {
            // Malformed JSON is rethrown as ArgumentException. The caller's general catch then
            // returns it as an error response carrying this text.
            throw new ArgumentException($"JSON 파싱 실패: {ex.Message}. 올바른 JSON 배열 형식으로 전달하세요.");
        }
    }

    [AiFunction(
        "PowerShell 명령을 실행합니다.\r\n    터미널이 없으면 자동으로 생성하고, 여러 개면 가장 최근 사용한 터미널을 사용합니다.\r\n    특정 터미널을 지정하려면 title 파라미터를 사용하되 사용자가 명시적으로 터미널 이름을 지정하지 않는 한 터미널을 지정하지마세요\r\n    반드시 현재 어떤 명령을 실행하는지에 대한 간략한 내용을 description 파라메터로 전달하세요\r\n\r\n    ⚠️ 중요: foreach, for, while, if 등 중괄호를 사용하는 명령은 \r\n    ExecutePowerShellScript 함수를 사용하세요.\r\n    이 함수는 단일 명령어 전용입니다.")]
    public async Task<string> ExecutePowerShell(
        [AiParameter("실행할 PowerShell 명령어", true)]
        string command,
        [AiParameter("명령어에 대한 간략한 설명 사용자가 사용 중인 언어로 전달하세요", true)]
        string description,
        [AiParameter("특정 터미널 이름 (선택사항)", false)]
        string? title = null)
    {
        // 기존 명령이 실행 중이면 취소
        _activeCommandCts?.Cancel();
        // The new source must be in place before SendToTerminalVM, which reads its token through
        // the field.
        _activeCommandCts = new CancellationTokenSource();

        // 함수 시작 메시지 - description이 있으면 그것을 표시
        var functionCallId = await SendFunctionStartMessage("ExecutePowerShell", description);

        try
        {
            // 터미널 결정
            var terminal = await DetermineTerminal(title);
            // A null terminal means an explicit title could neither be found nor created, or that
            // creating a default terminal or reading the list back failed.
            if (terminal == null)
            {
                await SendFunctionEndMessage(functionCallId, false, "터미널을 찾을 수 없습니다");
                return CreateErrorResponse("터미널을 찾을 수 없습니다");
            }

            // 명령 실행
            var result = await SendToTerminalVM(command, terminal);

            // A null result is treated like a failure, and its message and cancel checks then all
            // see null.
            if (result != null && result.Success)
            {
                await SendFunctionEndMessage(functionCallId, false, null); // 성공
                return JsonSerializer.Serialize(new
                {
                    result = "success",
                    output = result.Output ?? "",
                    terminal = result.TerminalTitle
                });
            }
            else
            {
                // Only the exact message "Execution cancelled by user" marks the chat entry as
                // cancelled, and that entry then carries no error text.
                await SendFunctionEndMessage(functionCallId,
                    result?.ErrorMessage == "Execution cancelled by user",
                    result?.ErrorMessage == "Execution cancelled by user" ? null : result?.ErrorMessage);
                // The JSON result is "cancelled" only for the exact message "User Cancelled"; any
                // other failure is "error". The requested terminal title is echoed back.
                return JsonSerializer.Serialize(new
                {
                    result = result?.ErrorMessage == "User Cancelled" ? "cancelled" : "error",
                    message = result?.ErrorMessage,
                    terminal = terminal
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when RequestAsync sees this call's token cancelled, either by
            // CancelActiveCommand, CancelAllOperations or a newer ExecutePowerShell call.
            await SendFunctionEndMessage(functionCallId, true);
            return CreateCancelledResponse(command);
        }
        catch (TimeoutException)
        {
            await SendFunctionEndMessage(functionCallId, false, "요청 시간 초과");
            return CreateTimeoutResponse(command);
        }
        catch (Exception ex)
        {
            await SendFunctionEndMessage(functionCallId, false, ex.Message);
            return CreateErrorResponse(ex.Message, command);
        }
    }


    [AiFunction(
        "여러 줄의 PowerShell 스크립트를 실행합니다.\r\n    scriptLinesJson 파라미터에 JSON 배열 형식으로 스크립트의 각 줄을 전달하세요.\r\n\r\n    사용 예시:\r\n    - 단일 명령: [\"Get-Process\"]\r\n    - 여러 줄 명령: [\"$list = 1..5\", \"foreach ($item in $list) {\", \"    Write-Host $item\", \"}\"]\r\n    - 파이프라인: [\"Get-Process |\", \"    Where-Object {$_.CPU -gt 10} |\", \"    Select-Object Name, CPU\"]\r\n\r\n    중요: \r\n    - PowerShell의 블록 구조(foreach, if, while 등)는 여는 중괄호와 닫는 중괄호를 별도 줄로 전달\r\n    - 들여쓰기는 공백 4개 사용\r\n    - 각 줄은 JSON 문자열이므로 큰따옴표는 \\\" 형태로 이스케이프")]
    public async Task<string> ExecutePowerShellScript(
        [AiParameter("PowerShell 스크립트 줄들의 JSON 배열 문자열. \r\n   예: [\"$a = 1\", \"Write-Host $a\"]", true)]
        string scriptLinesJson,
        [AiParameter("실행할 터미널 이름. 비어있으면 기본 터미널 사용", false)]
        string? title = null)
    {
        // 기존 스크립트가 실행 중이면 취소
        _activeScriptCts?.Cancel();
        // Replaced before parsing, so even a call with bad JSON cancels the script that was
        // running.
        _activeScriptCts = new CancellationTokenSource();

        // 함수 시작 메시지
        var functionCallId = await SendFunctionStartMessage("ExecutePowerShellScript", $"실행 중...");

        try
        {
            // JSON에서 스크립트 라인들 파싱
            var lines = ParseScriptLines(scriptLinesJson);

            // 스크립트 조합
            var script = string.Join("\n", lines);

            // 터미널 결정
            var terminal = await DetermineTerminal(title);
            // Parsing runs before any terminal is chosen or created, so bad input never creates a
            // terminal.
            if (terminal == null)
            {
                await SendFunctionEndMessage(functionCallId, false, "터미널을 찾을 수 없습니다");
                return CreateErrorResponse("터미널을 찾을 수 없습니다");
            }

            // 스크립트 실행
            var result = await SendScriptToTerminalVM(script, terminal);

            // The output is every command's output joined by SendScriptToTerminalVM.
            if (result != null && result.Success)
            {
                await SendFunctionEndMessage(functionCallId, false, null); // 성공
                return JsonSerializer.Serialize(new
                {
                    result = "success",
                    output = result.Output ?? "",
                    terminal = result.TerminalTitle,
                });
            }
            else
            {
                // Only the exact message "Script execution cancelled by user" marks the chat entry
                // as cancelled.
                await SendFunctionEndMessage(functionCallId,
                    result?.ErrorMessage == "Script execution cancelled by user",
                    result?.ErrorMessage == "Script execution cancelled by user" ? null : result?.ErrorMessage);
                return JsonSerializer.Serialize(new
                {
                    result = result?.ErrorMessage == "User Cancelled" ? "cancelled" : "error",
                    message = result?.ErrorMessage,
                    terminal = terminal
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Unlike the single-command path, the cancelled and timeout responses here carry no
            // command.
            await SendFunctionEndMessage(functionCallId, true);
            return CreateCancelledResponse();
        }
        catch (TimeoutException)
        {
            await SendFunctionEndMessage(functionCallId, false, "요청 시간 초과");
            return CreateTimeoutResponse();
        }
        catch (Exception ex)
        {
            await SendFunctionEndMessage(functionCallId, false, ex.Message);
            return CreateErrorResponse(ex.Message);
        }
    }


    [AiFunction("현재 열려있는 PowerShell 터미널 목록을 보여줍니다")]
    public async Task<string> GetPowerShellStatus()
    {
        var functionCallId = await SendFunctionStartMessage("GetPowerShellStatus", null);

        try
        {
            // Waits at most 5000 ms for the terminal list. A failure of that request falls to the
            // catch below as an error response.
            var result =
                await WeakReferenceMessenger.Default.SendAsync<GetPowerShellListRequest, PowerShellListResult>(new(), 5000);

            await SendFunctionEndMessage(functionCallId, false, null);

            // lastUsed reflects the static fields, so it includes terminals chosen by any
            // instance.
            return JsonSerializer.Serialize(new
            {
                result = "success",
                count = result.Terminals.Count,
                lastUsed = _lastUsedTerminal,
                terminals = result.Terminals.Select(t => new
                {
                    title = t.Title,
                    isReady = t.IsReady,
                    lastUsed = _terminalLastUsed.ContainsKey(t.Title) ? _terminalLastUsed[t.Title].ToString("HH:mm:ss") : "Never"
                })
            });
        }
        catch (Exception ex)
        {
            await SendFunctionEndMessage(functionCallId, false, ex.Message);
            return CreateErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Resolves a terminal title in a fixed order: explicit title, then an existing list, then a
    /// new default terminal. Each step may send its own list request with a 5000 ms wait.
    /// </summary>
    private async Task<string?> DetermineTerminal(string? preferredTitle)
    {
        // 1. 명시적으로 지정된 터미널
        if (!string.IsNullOrEmpty(preferredTitle))
        {
            // 지정된 터미널이 있는지 확인
            if (await CheckTerminalExists(preferredTitle))
            {
                // An existing terminal is returned whether or not it is ready.
                return preferredTitle;
            }

            // 없으면 새로 생성
            if (await CreateTerminal(preferredTitle))
            {
                return preferredTitle;
            }

            // With an explicit title there is no fallback to other terminals; a failed creation
            // gives null.
            return null;
        }

        // 2. 기존 터미널 목록에서 선택
        var result = await WeakReferenceMessenger.Default.SendAsync<GetPowerShellListRequest, PowerShellListResult>(new(), 5000);

        // A failed list request is handled like an empty list, so a new untitled terminal is
        // created.
        if (!result.Success || result.Terminals.Count == 0)
        {
            // 터미널이 없으면 새로 생성
            if (await CreateTerminal(null))
            {
                // The title of the new terminal is not returned by creation, so the list is read
                // again and its first entry is used.
                return await GetFirstTerminal();
            }

            return null;
        }

        // 3. 터미널이 하나만 있으면 그것 사용
        if (result.Terminals.Count == 1)
        {
            return result.Terminals[0].Title;
        }

        // 4. 여러 개면 가장 최근 사용한 것 선택
        if (!string.IsNullOrEmpty(_lastUsedTerminal))
        {
            // The last used terminal is chosen only if it is still listed and ready; otherwise the
            // choice falls through.
            var lastUsedExists = result.Terminals.Any(t => t.Title == _lastUsedTerminal && t.IsReady);
            if (lastUsedExists)
            {
                return _lastUsedTerminal;
            }
        }

        // 5. 마지막 사용 터미널이 없으면 준비된 첫 번째 터미널
        var readyTerminal = result.Terminals.FirstOrDefault(t => t.IsReady);
        // Falls back to the first listed terminal even when none is ready.
        return readyTerminal?.Title ?? result.Terminals[0].Title;
    }

    private async Task<bool> CheckTerminalExists(string title)
    {
        var result = await WeakReferenceMessenger.Default.SendAsync<GetPowerShellListRequest, PowerShellListResult>(new(), 5000);
        // A failed list request reads as "does not exist", which leads DetermineTerminal to try
        // creating the terminal.
        return result.Success && result.Terminals.Any(t => t.Title == title);
    }

    private async Task<bool> CreateTerminal(string? title)
    {
        var request = new CreatePowerShellTerminalRequest { Title = title };
        // Creation gets its own longer wait, TerminalCreationTimeoutMs, instead of the 5000 ms
        // used for list requests.
        var result =
            await WeakReferenceMessenger.Default.SendAsync<CreatePowerShellTerminalRequest,
                CreatePowerShellTerminalResult>(request, TerminalCreationTimeoutMs);

        return result.Success;
    }

    private async Task<string?> GetFirstTerminal()
    {
        var result = await WeakReferenceMessenger.Default.SendAsync<GetPowerShellListRequest, PowerShellListResult>(new(), 5000);
        // Returns null when the list request fails or comes back empty.
        return result.Success && result.Terminals.Count > 0 ? result.Terminals[0].Title : null;
    }

    /// <summary>
    /// Static, so the last used terminal and the use times are shared by every instance of this
    /// class and persist across calls.
    /// </summary>
    private static string? _lastUsedTerminal = null;
    private static readonly Dictionary<string, DateTime> _terminalLastUsed = new();

    /// <summary>What one command or script run in a terminal gave back, and in which terminal.</summary>
    private sealed record TerminalRunResult(bool Success, string? Output, string? ErrorMessage, string TerminalTitle);

    /// <summary>
    /// Runs one command in the terminal. Each command may take SingleCommandTimeoutMs; the
    /// request waits RequestMarginMs longer, so the terminal's own timeout answers first.
    /// </summary>
    private async Task<TerminalRunResult> SendToTerminalVM(string command, string terminal)
    {
        UpdateTerminalUsage(terminal);
        // The terminal is given SingleCommandTimeoutMs, while the wait here is that plus
        // RequestMarginMs. For example, 60000 vs 70000 ms, so the terminal's own timeout should
        // answer first.
        var request = new ExecutePowerShellCommandRequest(terminal, command, SingleCommandTimeoutMs);
        // The token is read from _activeCommandCts, which ExecutePowerShell sets just before this
        // call.
        var result = await RequestAsync<ExecutePowerShellCommandRequest, PowerShellCommandResult>(
            request, SingleCommandTimeoutMs + RequestMarginMs, _activeCommandCts!.Token);
        return new(result.Success, result.Output, result.ErrorMessage, terminal);
    }

    /// <summary>
    /// Runs a multi-line script in the terminal; the outputs of its commands are joined line by line.
    /// </summary>
    private async Task<TerminalRunResult> SendScriptToTerminalVM(string script, string terminal)
    {
        UpdateTerminalUsage(terminal);
        // The token is read once into a local variable, so the request and the wait share the same
        // token even if a later script call replaces _activeScriptCts.
        var cancellation = _activeScriptCts!.Token;
        var request = new ExecutePowerShellScriptRequest
        {
            TerminalTitle = terminal,
            Script = script,
            TimeoutPerCommand = SingleCommandTimeoutMs,
            CancellationToken = cancellation
        };
        // The wait grows with the number of non-empty lines, through ScriptRequestTimeoutMs.
        var result = await RequestAsync<ExecutePowerShellScriptRequest, PowerShellScriptResult>(
            request, ScriptRequestTimeoutMs(script), cancellation);
        // Null outputs join as empty strings, so each command still takes its own line.
        return new(result.Success, string.Join("\n", result.Results.Select(r => r.Output)), result.ErrorMessage, terminal);
    }

    /// <summary>
    /// A user cancel ends the wait as OperationCanceledException; a request left unanswered
    /// until its time runs out ends as TimeoutException, so the two are told apart.
    /// </summary>
    private static async Task<TResponse> RequestAsync<TRequest, TResponse>(TRequest request, int timeoutMs, CancellationToken cancellation)
        where TRequest : class, IAsyncRequest<TResponse>
        where TResponse : class, new()
    {
        try
        {
            // WaitAsync ends the wait as soon as the caller's token is cancelled, without waiting
            // for the messenger's timeout.
            return await WeakReferenceMessenger.Default.SendAsync<TRequest, TResponse>(request, timeoutMs).WaitAsync(cancellation);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The filter lets cancellations of the caller's token pass through unchanged. Any
            // other OperationCanceledException becomes TimeoutException, which callers report as
            // the timeout response instead of a user cancel.
            throw new TimeoutException();
        }
    }
}
