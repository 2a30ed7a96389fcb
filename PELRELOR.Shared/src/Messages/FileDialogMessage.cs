/*
 * Describes an open or save file dialog by its type, title and filter, all fixed at construction.
 */
namespace PELRELOR.Shared.Messages;

public enum FileDialogType { Open, Save }

public class FileDialogMessage
{
    public FileDialogType FileDialogType { get; private set; }
    public string Title { get; private set; } = string.Empty;
    public string Filter { get; private set; } = string.Empty;
    /// <summary>
    /// The public setter and empty starting value let the chosen path be written back into this
    /// same object.
    /// </summary>
    public string FileFullPath { get; set; } = string.Empty;

    public FileDialogMessage(FileDialogType fileDialogType, string title, string filter)
    {
        FileDialogType = fileDialogType;
        Title = title;
        Filter = filter;
    }
}
