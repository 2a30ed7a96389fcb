/*
 * Defines an asynchronous request to run a multi-command script in a titled terminal, with results
 * per command and in total. The 5000 default limits each command on its own, not the whole script,
 * so a script of three commands may run up to about three times that. The token defaults to
 * CancellationToken.None, which never signals cancellation.
 */
using PELRELOR.ViewModel.Messaging;
using System.Threading;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 스크립트 실행 Request-Response (다중 명령어)
public class ExecutePowerShellScriptRequest : AsyncRequestBase<PowerShellScriptResult>
{
    public string? TerminalTitle { get; set; }
    public string? Script { get; set; }
    public int TimeoutPerCommand { get; set; } = 5000;  // 각 명령어마다 타임아웃
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;  // 중단 토큰
}

public class PowerShellScriptResult
{
    public bool Success { get; set; } = true;
    /// <summary>
    /// Starts as an empty list, so a fresh result reports zero commands rather than null.
    /// </summary>
    public List<CommandExecutionResult> Results { get; set; } = new();
    public double TotalExecutionTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CommandExecutionResult
{
    public string? Command { get; set; }
    public string? Output { get; set; }
    public bool Success { get; set; }
    public double ExecutionTimeMs { get; set; }
}
