/*
 * Names the ToolWindowVM to show; the target is set once, in the constructor.
 */
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.Message;

internal class ShowToolWindowMessage
{
    public ShowToolWindowMessage(ToolWindowVM target)
    {
        Target = target;
    }

    public ToolWindowVM Target { get; private set; }
}
