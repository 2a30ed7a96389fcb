/*
 * Kinds of document message: adding text or getting text.
 */
namespace PELRELOR.ViewModel.Message
{
    public enum DocumentMessageType
    {
        AddText,
        GetText
    }
}
