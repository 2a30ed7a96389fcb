/*
 * Defines an asynchronous request to initialize a terminal by title; the result reports success,
 * an optional marker and any error text.
 */
using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 터미널 초기화 Request-Response
public class InitializePowerShellRequest : AsyncRequestBase<InitializePowerShellResult>
{
    public string? TerminalTitle { get; set; }
}

public class InitializePowerShellResult
{
    public bool Success { get; set; } = true;
    public string? Marker { get; set; }
    public string? ErrorMessage { get; set; }
}
