/*
 * Carries output text with its terminal title; the constructor replaces the empty Title default,
 * and both values are read-only.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// PowerShell 출력 결과
public class PowerShellOutputMessage
{
    public string Title { get; } = string.Empty;
    public string Output { get; }

    public PowerShellOutputMessage(string title, string output)
    {
        Title = title;
        Output = output;
    }
}
