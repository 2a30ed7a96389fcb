/*
 * Carries a script state and a full path; ScriptName is derived from FullPath on each read, so it
 * follows any later change to the path.
 */
namespace PELRELOR.ViewModel.Message;

public class UpdateScriptMessage
{
    public ScriptState State { get; set; }

    public string ScriptName
    {
        get
        {
            // Keeps only the last path segment, for example scripts/run.ps1 gives run.ps1.
            return Path.GetFileName(FullPath);
        }
    }

    public string FullPath { get; set; } = string.Empty;

    public UpdateScriptMessage(ScriptState state, string fullPath)
    {
        State = state;
        FullPath = fullPath;
    }
}
