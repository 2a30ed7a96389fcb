/*
 * Read-only record of one script diagnostic, giving its location both as an offset with length and
 * as a line and column, plus its severity, code and message.
 */
namespace PELRELOR.Script;

public sealed class ScriptDiagnostic
{
    public int Offset { get; }

    public int Length { get; }

    public ScriptDiagnosticSeverity Severity { get; }

    public string Code { get; }

    public string Message { get; }

    public int Line { get; }

    public int Column { get; }

    /// <summary>
    /// Stores each argument exactly as given, with no range, consistency or null checks.
    /// </summary>
    public ScriptDiagnostic(
        int offset,
        int length,
        ScriptDiagnosticSeverity severity,
        string code,
        string message,
        int line,
        int column)
    {
        Offset = offset;
        Length = length;
        Severity = severity;
        Code = code;
        Message = message;
        Line = line;
        Column = column;
    }
}
