/*
 * Holds a view model reference that only the class itself can reassign.
 */
namespace PELRELOR.Shared.Messages;

public class ViewClosedMessage
{
    public object ViewModel { get; private set; }

    public ViewClosedMessage(object viewModel)
    {
        ViewModel = viewModel;
    }
}
