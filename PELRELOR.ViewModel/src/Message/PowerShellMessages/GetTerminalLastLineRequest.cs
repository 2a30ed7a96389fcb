using PELRELOR.ViewModel.Messaging;

namespace PELRELOR.ViewModel.Message.PowerShellMessages;

/// <summary>
/// Terminal의 마지막 줄을 가져오는 Request
/// App → ViewModel → Model
/// </summary>
public class GetTerminalLastLineRequest : AsyncRequestBase<TerminalLastLineResult>
{
    public string? TerminalTitle { get; set; }

    public GetTerminalLastLineRequest() { }

    /// <summary>
    /// The title picks the terminal whose last line is read.
    /// </summary>
    public GetTerminalLastLineRequest(string? terminalTitle)
    {
        TerminalTitle = terminalTitle;
    }
}

/// <summary>
/// GetTerminalLastLineRequest의 응답
/// </summary>
public class TerminalLastLineResult
{
    /// <summary>
    /// Success defaults to true; on failure set it false with ErrorMessage.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Empty, never null, when the terminal shows no text.
    /// </summary>
    public string LastLine { get; set; } = string.Empty;
}
