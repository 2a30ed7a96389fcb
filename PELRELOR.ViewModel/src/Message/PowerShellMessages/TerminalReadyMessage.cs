namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// Terminal 준비 완료 알림
public class TerminalReadyMessage
{
}
