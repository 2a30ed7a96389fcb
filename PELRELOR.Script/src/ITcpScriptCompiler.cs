/*
 * Declares compiling TCP script source into the same compiled sender stage type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PELRELOR.Script;

public interface ITcpScriptCompiler
{
    Task<CompiledSenderScriptStage> CompileAsync(
        string source,
        CancellationToken cancellationToken = default);
}
