/*
 * Serialized shape of the macro file: the list and the selected entry. MacroDlgVM stores it with
 * reference preservation so that the selection stays the same object as its list item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PELRELOR.Contracts;
using PELRELOR.Contracts.Logging;
using PELRELOR.Shared.Services;
using PELRELOR.ViewModel.Messages;
using PELRELOR.ViewModel.Properties;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Collections.Generic;

namespace PELRELOR.ViewModel.DialogViewModel;


internal class MacroDlgState
{
    public List<MacroItem> MacroList { get; set; }
    public MacroItem SelectedMacro { get; set; }
}
