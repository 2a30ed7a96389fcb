namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>
/// Document that shows the log lines of a script run.
/// </summary>
public partial class ScriptLogVM : TextDocumentVM
{
    public ScriptLogVM(string title) : base(title)
    {
        IsActive = true;
    }

    /// <summary>
    /// The log owns nothing to release.
    /// </summary>
    protected override void Close()
    {
    }
}
