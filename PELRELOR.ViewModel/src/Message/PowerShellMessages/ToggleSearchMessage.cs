/*
 * Carries the wanted visibility of search as one read-only flag.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// 검색 토글 요청
public class ToggleSearchMessage
{
    public bool IsVisible { get; }

    public ToggleSearchMessage(bool isVisible)
    {
        IsVisible = isVisible;
    }
}
