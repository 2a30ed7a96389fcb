namespace PELRELOR.ViewModel.Message;

/// <summary>
/// Carries no data; the type alone signals a UART list update.
/// </summary>
public class UartListMessage
{
    // Not used. Only to state the message interests.
}
