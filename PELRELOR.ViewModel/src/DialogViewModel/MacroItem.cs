/*
 * Holds one macro's settings as observable properties: its name, the text to watch for, the colour
 * for found text, the text to send when it is found, and flags for the newline, the default colour
 * and editing.
 */
using System.Drawing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public partial class MacroItem : ObservableObject
    {
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _monitoringText = string.Empty;

        [ObservableProperty]
        private Color _foundTextForeground = Color.CadetBlue;

        [ObservableProperty]
        private string _toSendTextOnFound = string.Empty;

        [ObservableProperty]
        private bool _addNewLine = true;

        [ObservableProperty]
        private bool _useDefaultMonitoringFG = true;

        [ObservableProperty]
        private bool _isEditing;

        /// <summary>
        /// Returns only Name, so anything that formats the item as text shows its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
