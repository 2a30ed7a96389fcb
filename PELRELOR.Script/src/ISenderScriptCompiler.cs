/*
 * Declares compiling script source asynchronously into a compiled sender stage, with optional
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Script;

public interface ISenderScriptCompiler
{
    Task<CompiledSenderScriptStage> CompileAsync(
        string source,
        CancellationToken cancellationToken = default);
}
