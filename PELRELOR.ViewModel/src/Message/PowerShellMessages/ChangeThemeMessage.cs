/*
 * Carries a theme name as a read-only string, stored exactly as given.
 */
namespace PELRELOR.ViewModel.Message.PowerShellMessages;

// 테마 변경 요청
public class ChangeThemeMessage
{
    public string ThemeName { get; }

    public ChangeThemeMessage(string themeName)
    {
        ThemeName = themeName;
    }
}
