/*
 * Carries only a document's title string, not the DocumentVM itself.
 */
namespace PELRELOR.ViewModel.Message;

public sealed class FocusedDocumentActivatedMessage(string title)
{
    public string DocumentTitle { get; } = title;
}
