/*
 * Left or Right alignment for a message.
 */
namespace PELRELOR.ViewModel.Models.ProbeCopilotModels
{
    public enum MessageAlignment
    {
        Left,
        Right
    }
}
