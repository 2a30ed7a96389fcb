/*
 * Describes a dialog to show and carries the user's answer back through the settable Result. One
 * of three constructors fixes type, text and caption, and the four-argument one chains to the
 * three-argument one before adding Details.
 */
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.Message;

public class ShowDialogMessage
{
    /// <summary>
    /// OK and Yes count as accepted; Cancel, No and the untouched default of Cancel all give false.
    /// </summary>
    public bool IsOk => Result is DialogResponse.OK or DialogResponse.Yes;

    public enum DialogType
    {
        Error,
        Information,
        Warning,
        Question
    }

    public enum DialogResponse
    {
        OK,
        Cancel,
        Yes,
        No
    }

    public DialogType Type { get; private set; } = DialogType.Information;
    public string Message { get; private set; } = string.Empty;
    public string Caption { get; private set; } = string.Empty;
    public string Details { get; private set; } = string.Empty;
    public DialogResponse Result { get; set; } = DialogResponse.Cancel;

    /// <summary>
    /// Builds an error dialog from the exception's Message with the localized Error caption,
    /// leaving Details empty.
    /// </summary>
    public ShowDialogMessage(Exception ex)
    {
        Type = DialogType.Error;
        Message = ex.Message;
        Caption = Resource.Error;
    }

    public ShowDialogMessage(DialogType type, string message, string caption)
    {
        Type = type;
        Message = message;
        Caption = caption;
    }

    public ShowDialogMessage(DialogType type, string message, string caption, string details)
        : this(type, message, caption)
    {
        Details = details;
    }
}
