using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Script;

/// <summary>Identifies a syntax-aware editing command.</summary>
public enum ScriptEditorEditCommand
{
    /// <summary>Inserts one soft tab at a caret or indents selected lines by one soft tab.</summary>
    Indent,
    /// <summary>Removes one leading indentation unit from selected lines.</summary>
    Unindent,
    /// <summary>Inserts a comment marker after leading whitespace in selected lines.</summary>
    CommentLines,
    /// <summary>Removes a comment marker after leading whitespace from selected lines.</summary>
    UncommentLines,
    /// <summary>Inserts a line break with automatic indentation.</summary>
    InsertNewLine,
    /// <summary>Applies token-aware whitespace formatting to the complete document.</summary>
    FormatDocument
}

/// <summary>Represents a replacement in the pre-edit source coordinate system.</summary>
public sealed class ScriptEditorTextEdit
{
    /// <summary>Gets the zero-based pre-edit replacement offset.</summary>
    public int Offset { get; }

    /// <summary>Gets the replaced length.</summary>
    public int Length { get; }

    /// <summary>Gets the replacement text.</summary>
    public string Text { get; }

    /// <summary>Creates an edit.</summary>
    public ScriptEditorTextEdit(
        int offset,
        int length,
        string text)
    {
        Offset = offset;
        Length = length;
        Text = text ?? throw new System.ArgumentNullException(nameof(text));
    }
}

/// <summary>Represents a complete source edit and the resulting UTF-16 selection.</summary>
public sealed class ScriptEditorEditPlan
{
    /// <summary>Gets non-overlapping replacements in ascending pre-edit order.</summary>
    public IReadOnlyList<ScriptEditorTextEdit> Edits { get; }

    /// <summary>Gets the post-edit selection start.</summary>
    public int SelectionStart { get; }

    /// <summary>Gets the post-edit selection length.</summary>
    public int SelectionLength { get; }

    /// <summary>Gets the post-edit caret offset.</summary>
    public int CaretOffset { get; }

    internal ScriptEditorEditPlan(
        IEnumerable<ScriptEditorTextEdit> edits,
        int start,
        int length,
        int caret)
    {
        // The edits are copied into a read-only array, so changing the caller's sequence later
        // does not affect the plan.
        Edits = System.Array.AsReadOnly(edits.ToArray());
        SelectionStart = start;
        SelectionLength = length;
        CaretOffset = caret;
    }
}
