/*
 * Kinds of data in a message: initial, to send, received, or macro.
 */
namespace PELRELOR.ViewModel.Message
{
    public enum DataProperty
    {
        InitMessage,
        ToSend,
        Received,
        Macro
    }
}
