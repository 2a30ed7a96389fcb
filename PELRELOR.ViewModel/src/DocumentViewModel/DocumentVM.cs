using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>
/// Base view model of every document shown in the document area of the docking layout.
/// </summary>
public abstract partial class DocumentVM : DockingItemViewModelBase
{
    /// <summary>
    /// Raised after the document has released its resources, so the owner removes the tab.
    /// </summary>
    public event EventHandler? CloseRequest;

    /// <summary>
    /// Raised when every other document should be closed and this one kept.
    /// </summary>
    public event EventHandler? AllCloseExceptThisRequest;

    public override bool IsTool => false;

    /// <summary>
    /// Whether the document's connection is open; serial and network documents keep it current.
    /// </summary>
    [ObservableProperty]
    private bool connected;

    /// <summary>
    /// Last failure of the document's connection, shown in its info bar; empty when none.
    /// </summary>
    [ObservableProperty]
    private string exceptionMessage = string.Empty;

    /// <summary>
    /// Whether the user may edit the document or type into it.
    /// </summary>
    [ObservableProperty]
    private bool isReadOnly;

    /// <summary>
    /// Path of the file the document shows, when it shows one.
    /// </summary>
    [ObservableProperty]
    private string fileName = string.Empty;

    protected DocumentVM(string title) : this(title, title, title)
    {
    }

    /// <param name="toolstrip">Tooltip of the tab, kept as the description.</param>
    protected DocumentVM(string title, string toolstrip) : this(title, toolstrip, title)
    {
    }

    protected DocumentVM(string title, string toolstrip, string serializationId)
    {
        Title = title;
        Description = toolstrip;
        SerializationId = serializationId;
    }

    /// <summary>
    /// Releases what the document owns; called once the user closes it.
    /// </summary>
    protected abstract void Close();

    /// <summary>
    /// Backs <c>CloseCommand</c>: the document cleans up first, then its owner is asked to remove it.
    /// </summary>
    [RelayCommand]
    private void OnClose()
    {
        Close();
        CloseRequest?.Invoke(this, EventArgs.Empty);
    }
}
