/*
 * A Metalama method-override aspect whose template body throws NotSupportedException whenever it
 * runs.
 */
using Metalama.Framework.Aspects;

namespace PELRELOR.Common;

public class SimpleMethodBoundaryAspect : OverrideMethodAspect
{
    public override object? OverrideMethod() =>
        throw new NotSupportedException("Compile-time-only code cannot be called at run-time.");
}
