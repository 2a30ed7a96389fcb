/*
 * Carries one folder path string, stored unchanged and read-only.
 */
namespace PELRELOR.ViewModel.Message;

public class OpenFolderMessage(string folderPathBelowRoot)
{
    public string FolderPath { get; } = folderPathBelowRoot;
}
