namespace PELRELOR.ViewModel.Message;

/// <summary>
/// Carries no data; the type alone signals that the layout should be saved.
/// </summary>
public class SaveLayoutMessage
{
    // Not used. Only to state the message interests.
}
