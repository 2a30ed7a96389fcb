namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// 터미널 클리어 요청
public class ClearTerminalMessage
{
}
