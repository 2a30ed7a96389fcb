namespace PELRELOR.ViewModel.Message.PowerShellMessages;

/// <summary>
/// Terminal 크기 변경 (App → ViewModel → Model)
/// </summary>
public class TerminalResizeMessage
{
    public string Title { get; }
    public int Cols { get; }
    public int Rows { get; }

    /// <summary>
    /// Cols and Rows are terminal cells, not pixels.
    /// </summary>
    public TerminalResizeMessage(string title, int cols, int rows)
    {
        Title = title;
        Cols = cols;
        Rows = rows;
    }
}
