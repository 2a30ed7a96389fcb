/*
 * Defines the three severity levels a script diagnostic can carry.
 */
namespace PELRELOR.Script;

public enum ScriptDiagnosticSeverity
{
    Info,
    Warning,
    Error,
}
