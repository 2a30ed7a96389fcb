using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Script;

/// <summary>
/// Represents parameter information and source location for a plugin-controlled callable use.
/// </summary>
/// <remarks>
/// A callable use exposes one or more overloads.
/// </remarks>
public sealed class ScriptSignatureHelpResult
{
    /// <summary>Initializes result metadata.</summary>
    /// <param name="startOffset">Zero-based start offset of the callable use.</param>
    /// <param name="length">The callable use character length.</param>
    /// <param name="argumentIndex">Zero-based argument index.</param>
    /// <param name="argumentName">The selected overload's active parameter name.</param>
    /// <param name="selectedOverload">Zero-based selected overload index.</param>
    /// <param name="overloads">Available overloads.</param>
    public ScriptSignatureHelpResult(
        int startOffset,
        int length,
        int argumentIndex,
        string argumentName,
        int selectedOverload,
        IEnumerable<ScriptSignatureHelpItem> overloads)
    {
        StartOffset = startOffset;
        Length = length;
        ArgumentIndex = argumentIndex;
        ArgumentName = argumentName;
        SelectedOverload = selectedOverload;
        // Overloads are copied into a snapshot when the result is built, so later changes to the
        // caller's sequence do not show through.
        Overloads = Array.AsReadOnly(overloads.ToArray());
    }

    /// <summary>Gets the zero-based start offset of the callable use.</summary>
    public int StartOffset { get; }

    /// <summary>Gets the callable use character length.</summary>
    public int Length { get; }

    /// <summary>Gets the zero-based exclusive end offset of the callable use.</summary>
    public int EndOffset => StartOffset + Length;

    /// <summary>Gets the zero-based argument index.</summary>
    public int ArgumentIndex { get; }

    /// <summary>Gets the selected overload's active parameter name.</summary>
    public string ArgumentName { get; }

    /// <summary>Gets the selected overload's active parameter index.</summary>
    public int ActiveParameterIndex => Overloads.Count == 0
        ? -1
        : Overloads[SelectedOverload].ActiveParameterIndex;

    /// <summary>Gets the zero-based selected overload index.</summary>
    public int SelectedOverload { get; }

    /// <summary>Gets available method overloads.</summary>
    public IReadOnlyList<ScriptSignatureHelpItem> Overloads { get; }
}
