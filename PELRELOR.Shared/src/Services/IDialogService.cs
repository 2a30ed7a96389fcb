/*
 * Declares the dialog operations an implementation must supply: generic view-model dialogs sized
 * by width and height, yes/no questions returning bool, prompts, text input returning a string,
 * and error, warning and information notices.
 */
namespace PELRELOR.Shared.Services;

public interface IDialogService
{
    /// <summary>
    /// In both view-model dialog methods the title may be omitted and then is an empty string.
    /// </summary>
    void ShowDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "");
    void ShowPseudoModalDialog<TViewModel>(TViewModel viewModel, int width, int height, string title = "");

    bool ShowWarningQuestion(string message);
    bool ShowInfoQuestion(string message);
    bool ShowQuesion(string message);

    void ShowWarningPrompt(string title, string message);
    void ShowPrompt(string title, string message);
    string ShowInput(string title, string message, string defaultValue = "");

    void ShowError(string message);
    void ShowWarning(string title, string message);
    void ShowInformation(string title, string message);
}
