/*
 * Holds a script's name and build state as observable properties that raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Shared.Messages;

namespace PELRELOR.ViewModel;

public partial class ScriptItem(string name, BuildState buildState) : ObservableObject
{
    [ObservableProperty] string _name = name;
    [ObservableProperty] BuildState _buildState = buildState;
}
