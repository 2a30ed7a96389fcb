/*
 * Strips terminal escape and control sequences from text one character at a time, using a small
 * state machine. Ordinary characters, tab, newline and carriage return are kept, and every other
 * control character is dropped. Characters inside an escape, CSI or control-string sequence are
 * consumed without output. The state is kept between calls, so a sequence split across chunks is
 * still removed, and Reset throws away any partial sequence.
 */
using System.Text;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// 터미널 출력에서 네이티브 창에 표시할 일반 문자만 남긴다.
/// 화면 조작, 기기 요청, 창/클립보드 제어 같은 ANSI/CSI·DCS·OSC 순서는
/// 바이트가 도착해도 본문으로 복사하지 않는다. 자료가 순서 중간에서 끊기면 다음 조각으로 상태를 이어간다.
/// </summary>
public sealed class TerminalTextFilter
{
    private enum State
    {
        Text,
        Escape,
        Csi,
        ControlString,
        ControlStringEscape
    }

    /// <summary>
    /// A new instance starts in Text.
    /// </summary>
    private State _state;

    public string Filter(string input)
    {
        var result = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            switch (_state)
            {
                case State.Text:
                    if (ch == '\u001b')
                    {
                        _state = State.Escape;
                    }
                    else if (ch == '\u009b')
                    {
                        _state = State.Csi;
                    }
                    else if (ch == '\u0090' || ch == '\u009d')
                    {
                        // 0x90 and 0x9D open a control string directly, the same way ESC P and ESC
                        // ] do.
                        _state = State.ControlString;
                    }
                    else if (!char.IsControl(ch) ||
                             ch == '\t' || ch == '\n' || ch == '\r')
                    {
                        result.Append(ch);
                    }
                    break;
                case State.Escape:
                    if (ch == '[')
                    {
                        _state = State.Csi;
                    }
                    else if (ch == 'P' || ch == ']' || ch == '^' || ch == '_')
                    {
                        _state = State.ControlString;
                    }
                    else if (ch >= '0' && ch <= '~')
                    {
                        // A final character ends a two-character escape. Intermediates below '0'
                        // leave the state in Escape.
                        _state = State.Text;
                    }
                    break;
                case State.Csi:
                    if (ch >= '@' && ch <= '~')
                    {
                        _state = State.Text;
                    }
                    else if (ch == '\u001b')
                    {
                        // An ESC inside a CSI abandons that sequence and starts a new escape.
                        _state = State.Escape;
                    }
                    break;
                case State.ControlString:
                    // A control string ends at BEL, at ST (0x9C), or at ESC followed by a
                    // backslash.
                    if (ch == '\u0007' || ch == '\u009c')
                    {
                        _state = State.Text;
                    }
                    else if (ch == '\u001b')
                    {
                        _state = State.ControlStringEscape;
                    }
                    break;
                case State.ControlStringEscape:
                    if (ch == '\\')
                    {
                        _state = State.Text;
                    }
                    else if (ch != '\u001b')
                    {
                        // Another ESC keeps waiting for the backslash. Any other character means
                        // the ESC was part of the string content, so scanning continues.
                        _state = State.ControlString;
                    }
                    break;
            }
        }
        return result.ToString();
    }

    public void Reset()
    {
        _state = State.Text;
    }
}
