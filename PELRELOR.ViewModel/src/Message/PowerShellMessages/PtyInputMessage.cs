namespace PELRELOR.ViewModel.Message.PowerShellMessages;

/// <summary>
/// 사용자가 Terminal에서 입력 (App → ViewModel → Model)
/// 키 입력이 1글자씩 개별 전달됨
/// </summary>
public class PtyInputMessage
{
    public string Title { get; }
    public string Data { get; }

    /// <summary>
    /// Data is usually a single character, so many messages arrive per typed word.
    /// </summary>
    public PtyInputMessage(string title, string data)
    {
        Title = title;
        Data = data;
    }
}
