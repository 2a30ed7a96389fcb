/*
 * Editor copy made by MacroDlgVM.CreateDraft; SaveDraftAsync copies it again before saving.
 */
using System.Collections.Generic;

namespace PELRELOR.ViewModel.DialogViewModel;

/// <summary>
/// Editable macro configuration.
/// </summary>
public sealed class MacroSettingsDraft
{
    public List<MacroItem> MacroList { get; } = [];
    public MacroItem? SelectedMacro { get; set; }
}
