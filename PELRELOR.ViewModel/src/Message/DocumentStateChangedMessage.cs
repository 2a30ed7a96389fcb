/*
 * Reports a DocumentVM as opened or not, with an optional asynchronous delegate that stays null
 * when the caller omits it; all three values are set only at construction.
 */
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel.Message;

internal class DocumentStateChangedMessage(DocumentVM document, bool isOpen, Func<Task>? func = null)
{
    public DocumentVM Document { get; private set; } = document;
    public bool IsOpen { get; private set; } = isOpen;
    public Func<Task>? Func { get; private set; } = func;
}
