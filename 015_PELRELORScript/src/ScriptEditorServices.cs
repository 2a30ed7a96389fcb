namespace PELRELOR.Script;

/// <summary>
/// Ordered from least to most severe.
/// </summary>
public enum ScriptDiagnosticSeverity
{
    Info,
    Warning,
    Error,
}

public enum ScriptEditorEditCommand
{
    Indent,
    Unindent,
    InsertNewLine,
    CommentLines,
    UncommentLines,
    FormatDocument
}
