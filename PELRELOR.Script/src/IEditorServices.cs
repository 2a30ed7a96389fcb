/*
 * Declares the asynchronous editor services a host calls with the whole script text. Completion
 * and signature help work at a caret offset, quick info works at an offset, and diagnostics and
 * folding cover the full source. Each call takes an optional cancellation token and returns its
 * own result object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Script;

public interface IScriptCompletionService
{
    Task<ScriptCompletionResult> GetCompletionsAsync(
        string source,
        int caretOffset,
        CancellationToken cancellationToken = default);
}

public interface IScriptDiagnosticsService
{
    Task<ScriptDiagnosticsResult> GetDiagnosticsAsync(
        string source,
        CancellationToken cancellationToken = default);
}

public interface IScriptFoldingService
{
    Task<ScriptFoldingResult> GetFoldingsAsync(
        string source,
        CancellationToken cancellationToken = default);
}

public interface IScriptQuickInfoService
{
    Task<ScriptQuickInfoResult> GetQuickInfoAsync(
        string source,
        int offset,
        CancellationToken cancellationToken = default);
}

public interface IScriptSignatureHelpService
{
    Task<ScriptSignatureHelpResult> GetSignatureHelpAsync(
        string source,
        int caretOffset,
        CancellationToken cancellationToken = default);
}
