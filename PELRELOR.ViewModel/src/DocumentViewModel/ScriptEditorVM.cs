/*
 * A script editor document bound to one file path. Unless isFileCreate is false, construction
 * loads the file's text, or writes GenerateScript's template to a new file, creating its folder if
 * needed. The editor closes itself when an UpdateScriptMessage reports that its path was deleted.
 * BuildAll saves the text, builds it and posts the result to the error list, with IsBuilding true
 * for the duration. Subclasses supply the template, the class and method names, and RunAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Script;
using PELRELOR.Shared.Messages;
using PELRELOR.ViewModel.Message;
using PELRELOR.ViewModel.Messaging;
using PELRELOR.ViewModel.Properties;
using Lantevel;
using Lantevel.IO;
using System.IO;
using System.Threading.Tasks;

namespace PELRELOR.ViewModel.DocumentViewModel;

public abstract partial class ScriptEditorVM : TextDocumentVM
{
    private readonly string _fullPath;
    protected string FullPath => _fullPath;
    public abstract string ScriptClassName { get; }
    public abstract string ScriptMethodName { get;}
    [ObservableProperty]
    private bool isBuilding;
    [ObservableProperty]
    public partial string BuildActionName { get; set; } = string.Empty;
    /// <summary>
    /// The document title is the file name taken from the path.
    /// </summary>
    public ScriptEditorVM(string fullPath, bool isFileCreate = true) : base(Path.GetFileName(fullPath) ?? string.Empty)
    {
        IsActive = true;

        _fullPath = fullPath;

        WeakReferenceMessenger.Default.Register<UpdateScriptMessage>(this, OnUpdateScript);

        // With isFileCreate false, no file is read or written and Text keeps the base default.
        if (!isFileCreate)
            return;

        if (File.Exists(fullPath))
        {
            Text = File.ReadAllText(fullPath);
        }
        else
        {
            // This virtual call runs the subclass override before the subclass constructor body,
            // so the override must not depend on fields set there.
            Text = GenerateScript();
            var dirPath = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            File.WriteAllText(fullPath, Text);
        }
    } 
    private void OnUpdateScript(object recipient, UpdateScriptMessage message)
    {
        if (message.FullPath != FullPath)
            return;

        if (message.State == ScriptState.Delete)
        {
            CloseCommand.Execute(null);
        }
    }

    /// <summary>
    /// Performs no cleanup; the UpdateScriptMessage registration is held weakly by the messenger.
    /// </summary>
    protected override void Close()
    {
    }
    public abstract string GenerateScript();
    public async Task<BuildResult> BuildAll()
    {
        IsBuilding = true;
        try
        {
            // Saves first so the file on disk matches the text being built; finally resets
            // IsBuilding even if saving or building throws.
            await _fullPath.WriteTextAsync(Text);
            var result = await Text.BuildAsync();
            WeakReferenceMessenger.Default.Send(new AddErrorListMessage(result));
            return result;
        }
        finally
        {
            IsBuilding = false;
        }
    }
    public abstract Task<MethodExecuteResult> RunAsync(BuildResult buildResult, params object[] parameters);
}
