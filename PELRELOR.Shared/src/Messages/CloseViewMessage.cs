/*
 * Holds a view model reference that, through the public setter, can be replaced after
 * construction.
 */
namespace PELRELOR.Shared.Messages;

public class CloseViewMessage
{
    public CloseViewMessage(object viewModel)
    {
        ViewModel = viewModel;
    }

    public object ViewModel { get; set; }
}
