namespace PELRELOR.ViewModel.ToolWindowViewModel;

using PELRELOR.Model.ToolWindowStatus;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>
/// Base view model for tool windows.
/// </summary>
public partial class ToolWindowVM: DockingItemViewModelBase
{
    #region Public Properties
    
    /// <summary>
    /// Gets a value indicating whether the view model is for a tool window.
    /// </summary>
    public override bool IsTool => true;
    
    /// <summary>
    /// Gets or sets the default dock side for the tool window.
    /// </summary>
    [ObservableProperty]
    private ToolItemDockSide defaultDockSide = ToolItemDockSide.RightTop;

    /// <summary>
    /// Gets or sets the state of the tool window.
    /// </summary>
    [ObservableProperty]
    private ToolItemState state;

    #endregion
}
