/*
 * Carries a terminal title and a command; the constructor replaces the empty Title default, and
 * both stay read-only afterward.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 명령 실행 요청
public class ExecutePowerShellMessage
{
    public string Title { get; } = string.Empty;
    public string Command { get; }

    public ExecutePowerShellMessage(string title, string command)
    {
        Title = title;
        Command = command;
    }
}
