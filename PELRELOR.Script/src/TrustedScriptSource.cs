/*
 * Holds the results of sender script compilation: a positioned diagnostic and a stage that bundles
 * source, image bytes and diagnostics. The stage copies the image array and the diagnostics list
 * when constructed, so the caller's later changes to them do not alter it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PELRELOR.Script.Properties;

namespace PELRELOR.Script;

/// <summary>
/// Immutable diagnostic data suitable for a parser or script UI.
/// </summary>
public sealed class ScriptCompileDiagnostic
{
    public string Code { get; }
    public string Message { get; }
    public int Line { get; }
    public int Column { get; }
    public ScriptCompileDiagnostic(string code, string message, int line, int column)
    { Code = code; Message = message; Line = line; Column = column; }
    public override string ToString() => $"{Code} ({Line},{Column}): {Message}";
}

/// <summary>
/// Portable PE image produced by the sender script compiler.
/// </summary>
public sealed class CompiledSenderScriptStage
{
    private readonly byte[] _peImage;
    public string Source { get; }
    public IReadOnlyList<ScriptCompileDiagnostic> Diagnostics { get; }
    /// <summary>
    /// Both conditions are required: a stage built with bytes but with diagnostics still reports
    /// failure.
    /// </summary>
    public bool IsSuccess => _peImage.Length != 0 && Diagnostics.Count == 0;
    public ReadOnlyMemory<byte> PeImage => _peImage;
    public CompiledSenderScriptStage(string source, byte[] peImage, IReadOnlyList<ScriptCompileDiagnostic> diagnostics)
    { Source = source; _peImage = (byte[])peImage.Clone(); Diagnostics = diagnostics.ToArray(); }
    internal static CompiledSenderScriptStage Failed(string source, ScriptCompileDiagnostic diagnostic) =>
        new(source, Array.Empty<byte>(), new[] { diagnostic });
}
