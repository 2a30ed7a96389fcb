namespace PELRELOR.ViewModel.Message;

/// <summary>
/// Asks the shell to show a dialog for the given view model.
/// </summary>
public class OpenDialogMessage
{
    public OpenDialogMessage(object viewModel, string title, string description = "")
    {
        ViewModel = viewModel;
        Title = title;
        Description = description;
    }

    public object ViewModel { get; private set; }
    public string Title { get; private set; }

    /// <summary>
    /// Extra text shown with the title; empty for none.
    /// </summary>
    public string Description { get; private set; }
}
