/*
 * Wraps the focused DocumentVM in the toolkit's ValueChangedMessage, so receivers read it through
 * Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using PELRELOR.ViewModel.DocumentViewModel;

namespace PELRELOR.ViewModel.Message;

public sealed class DocumentFocusedMessage : ValueChangedMessage<DocumentVM>
{
    public DocumentFocusedMessage(DocumentVM document) : base(document)
    {
    }
}
