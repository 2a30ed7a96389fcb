/*
 * Has no properties, so its type alone is the information it carries.
 */
namespace PELRELOR.Shared.Messages;
public class ShowFileDialogMessage
{
    public ShowFileDialogMessage()
    {
    }
}
