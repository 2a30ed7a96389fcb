/*
 * Declares monitor presentation for a workspace document: an availability check, a hex or text
 * range selection that reports success, and annotation that returns a SerialMonitorSelection.
 * Annotate takes an optional offset and length, unlike TrySelect.
 */
using PELRELOR.Avalonia.ViewModels;
using PELRELOR.Contracts.Control;

namespace PELRELOR.Avalonia.Services;

internal interface IWorkspaceMonitorPresentation
{
    bool IsAvailable(WorkspaceDocumentVM document);
    bool TrySelect(WorkspaceDocumentVM document, bool hex, int offset, int length, string expectedSnapshot);
    SerialMonitorSelection Annotate(WorkspaceDocumentVM document, string kind, string action, bool hex, int? offset, int? length);
}
