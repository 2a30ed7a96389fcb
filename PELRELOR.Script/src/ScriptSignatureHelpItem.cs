/*
 * Holds one signature-help entry: its signature text, its documentation, the index of the active
 * parameter, and a read-only snapshot of its parameters, all fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Script;

public sealed class ScriptSignatureHelpItem
{
    public string Signature { get; }

    public string Documentation { get; }

    public int ActiveParameterIndex { get; }

    public IReadOnlyList<ScriptSignatureHelpParameter> Parameters { get; }

    public ScriptSignatureHelpItem(
        string signature,
        string documentation,
        int activeParameterIndex,
        IEnumerable<ScriptSignatureHelpParameter> parameters)
    {
        Signature = signature;
        Documentation = documentation;
        ActiveParameterIndex = activeParameterIndex;
        // ToArray copies the sequence once, so later changes to the caller's collection do not
        // show here; a null sequence throws.
        Parameters = Array.AsReadOnly(parameters.ToArray());
    }
}
