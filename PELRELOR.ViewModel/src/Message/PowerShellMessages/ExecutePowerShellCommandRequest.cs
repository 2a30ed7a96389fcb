/*
 * Defines an asynchronous request to run one command in a terminal picked by title, and the result
 * it resolves with. TimeoutMs is 5000 both after the parameterless constructor and after the
 * three-argument one called without a timeout, so only an explicit value changes it.
 */
using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 명령어 실행 Request-Response
public class ExecutePowerShellCommandRequest : AsyncRequestBase<PowerShellCommandResult>
{
    public string? TerminalTitle { get; set; }
    public string? Command { get; set; }
    public int TimeoutMs { get; set; } = 5000; // 기본값

    public ExecutePowerShellCommandRequest() { }

    public ExecutePowerShellCommandRequest(string? title, string? command, int timeoutMs = 5000)
    {
        TerminalTitle = title;
        Command = command;
        TimeoutMs = timeoutMs;
    }
}

public class PowerShellCommandResult
{
    public bool Success { get; set; } = true;
    public string? Output { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Kept as a double so fractional milliseconds survive, for example 12.5.
    /// </summary>
    public double ExecutionTimeMs { get; set; }
}
