/*
 * Defines an asynchronous request for a PowerShell terminal, optionally titled, and the result it
 * resolves with. The result starts as a success with empty strings and both initialization flags
 * false, so a handler must fill in failure, title and marker itself.
 */
using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 터미널 생성 Request-Response (Model 책임으로 이동)
public class CreatePowerShellTerminalRequest : AsyncRequestBase<CreatePowerShellTerminalResult>
{
    public string? Title { get; set; }
}

public class CreatePowerShellTerminalResult
{
    public bool Success { get; set; } = true;
    public string? Title { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; } = string.Empty;
    public bool IsInitialized { get; set; } = false;
    public bool IsMarkerInitialized { get; set; } = false;
    public string Marker { get; set; } = string.Empty;
}
