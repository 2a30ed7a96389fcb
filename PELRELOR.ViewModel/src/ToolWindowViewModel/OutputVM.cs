/*
 * Holds the text and view options of an output pane, with generated change notifications for each
 * observable property and a command that empties the text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public partial class OutputVM : ObservableObject
    {
        private string _outputFilePath = string.Empty;

        /// <summary>
        /// Property for storing output text.
        /// </summary>
        [ObservableProperty]
        public partial string OutputText { get; set; }

        /// <summary>
        /// Word wrap starts on, while ShowErrors starts false.
        /// </summary>
        [ObservableProperty]
        public partial bool IsWordWrapEnabled { get; set; } = true;

        /// <summary>
        /// Whether errors are shown in the output.
        /// </summary>
        [ObservableProperty]
        public partial bool ShowErrors { get; set; }

        /// <summary>
        /// Search text.
        /// </summary>
        [ObservableProperty]
        public partial string SearchText { get; set; }

        public OutputVM()
        {
            OutputText = Resource.App_OutputWelcome;
            SearchText = string.Empty;
        }

        /// <summary>
        /// The generator exposes this as ClearOutputCommand for binding; clearing also removes the
        /// welcome text set in the constructor.
        /// </summary>
        [RelayCommand]
        private void ClearOutput()
        {
            OutputText = string.Empty;
        }

        [RelayCommand]
        private void SaveOutput()
        {
        }
    }
}
