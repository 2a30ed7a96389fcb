/*
 * Script state values in messages: Update or Delete.
 */
namespace PELRELOR.ViewModel.Message
{
    public enum ScriptState
    {
        Update,
        Delete
    }
}
