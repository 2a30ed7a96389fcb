/*
 * Carries one command string, read-only and set only by the constructor.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// 외부에서 명령 실행 요청
public class ExternalCommandMessage
{
    public string Command { get; }

    public ExternalCommandMessage(string command)
    {
        Command = command;
    }
}
