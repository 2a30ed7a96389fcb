/*
 * Carries a terminal title, a debug message and optional extra data. The constructor overwrites
 * the empty defaults, and all three values remain publicly settable afterward.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

/// <summary>
/// Terminal 디버그 메시지 (App → Model)
/// </summary>
public class TerminalDebugMessage
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Data { get; set; }

    public TerminalDebugMessage(string title, string message, string? data = null)
    {
        Title = title;
        Message = message;
        Data = data;
    }
}
