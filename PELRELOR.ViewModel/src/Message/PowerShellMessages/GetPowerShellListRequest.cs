/*
 * Defines a parameterless asynchronous request for terminal listings; its result starts as a
 * success with an empty Terminals list.
 */
using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 터미널 목록 조회 Request-Response
public class GetPowerShellListRequest : AsyncRequestBase<PowerShellListResult>
{
}

public class PowerShellListResult
{
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    public List<PowerShellTerminalInfo> Terminals { get; set; } = new();
}
