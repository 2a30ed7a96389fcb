using PELRELOR.Script;
using PELRELOR.ViewModel.ToolWindowViewModel;

namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>
/// Editor of a sender script: the <c>SendSerialData.BeforeSendSerialData</c> hook a data sender
/// runs on each packet before writing it.
/// </summary>
public partial class SendSerialDataScriptVM : ScriptEditorVM
{
    public override string ScriptClassName => "SendSerialData";

    public override string ScriptMethodName => "BeforeSendSerialData";

    /// <param name="fullPath">Script file; a missing one is created from the template.</param>
    public SendSerialDataScriptVM(string fullPath) : base(fullPath)
    {
    }

    /// <summary>
    /// The same pass-through hook the sender script workspace starts from.
    /// </summary>
    public override string GenerateScript() => LocalSenderScriptWorkspaceVM.DefaultSource;

    /// <summary>
    /// Runs the hook of a successful build; the parameter is the packet to send.
    /// </summary>
    public override Task<MethodExecuteResult> RunAsync(BuildResult buildResult, params object[] parameters)
        => CSharpScriptExt.ExecuteUserMethod(buildResult, ScriptClassName, ScriptMethodName, parameters);
}
