/*
 * Holds a read-only snapshot of diagnostics; the constructor rejects a null list and copies the
 * entries it is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PELRELOR.Script;

public sealed class ScriptDiagnosticsResult
{
    public IReadOnlyList<ScriptDiagnostic> Diagnostics { get; }

    public ScriptDiagnosticsResult(IReadOnlyList<ScriptDiagnostic> diagnostics)
    {
        if (diagnostics is null)
        {
            throw new ArgumentNullException(nameof(diagnostics));
        }

        // Copying into an array first means later changes to the caller's list never appear here.
        Diagnostics = new ReadOnlyCollection<ScriptDiagnostic>(diagnostics.ToArray());
    }
}
