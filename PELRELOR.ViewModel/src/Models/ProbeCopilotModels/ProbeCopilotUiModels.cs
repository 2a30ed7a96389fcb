/*
 * Holds view-side data for the Copilot chat panel: entries for the model picker, chat messages,
 * and tool-call rows. ChatMessageItem gets change notification for each field from the toolkit's
 * ObservableProperty source generator. ProbeToolCallItem raises its own notifications from Update,
 * which is the only place its three state flags change, and Update also refreshes the derived
 * StatusText.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.ViewModel.AI;

namespace PELRELOR.ViewModel.Models.ProbeCopilotModels
{
    public class AIModelItem
    {
        public string Tag { get; set; }

        public string TagColor { get; set; }

        /// <summary>
        /// Returning DisplayName means any control that renders items through ToString lists the
        /// display name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }

        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 모델 option value.
        /// </summary>
        public string ModelValue { get; set; } = string.Empty;

        /// <summary>
        /// 모델 id (e.g. ollama/phi).
        /// </summary>
        public string Model { get; set; } = string.Empty;
    }

    public partial class ChatMessageItem : ObservableObject
    {
        /// <summary>
        /// Each message gets a fresh GUID string as its id when it is created.
        /// </summary>
        [ObservableProperty] private string _id = Guid.NewGuid().ToString();
        [ObservableProperty] private string _message = string.Empty;
        [ObservableProperty] private MessageAlignment _alignment;
        [ObservableProperty] private string _background = "#2d2d2d";
        [ObservableProperty] private bool _isStreaming;
    }

    public sealed class ProbeToolCallItem : ObservableObject
    {
        public ProbeToolCallItem(string id, string functionName, bool isRunning, bool isFunctionName = false)
        {
            Id = id;
            FunctionName = functionName;
            IsFunctionName = isFunctionName;
            IsRunning = isRunning;
        }

        public string Id { get; }
        public string FunctionName { get; }

        /// <summary>
        /// True when <see cref="FunctionName"/> is a tool id and the UI
        /// should show the localized display name instead.
        /// </summary>
        public bool IsFunctionName { get; }

        /// <summary>
        /// The name goes through ProbeChatLocalization only when IsFunctionName is set; otherwise
        /// the raw FunctionName is shown as is.
        /// </summary>
        public string DisplayName => IsFunctionName
            ? ProbeChatLocalization.ToolDisplayName(FunctionName)
            : FunctionName;

        public bool IsRunning { get; private set; }
        public bool IsCancelled { get; private set; }
        public bool HasError { get; private set; }

        /// <summary>
        /// Running wins over cancelled, which wins over error, and with no flag set the status
        /// reads completed. Example: running false, cancelled true, error true gives the cancelled
        /// text.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsRunning)
                {
                    return ProbeChatLocalization.ToolStatusRunning;
                }

                if (IsCancelled)
                {
                    return ProbeChatLocalization.ToolStatusCancelled;
                }

                return HasError ? ProbeChatLocalization.ToolStatusError : ProbeChatLocalization.ToolStatusCompleted;
            }
        }

        internal void Update(bool running, bool cancelled, bool error)
        {
            // Differences are captured before assignment, because afterward the old and new values
            // would match and no change could be detected.
            var runningChanged = IsRunning != running;
            var cancelledChanged = IsCancelled != cancelled;
            var errorChanged = HasError != error;

            IsRunning = running;
            IsCancelled = cancelled;
            HasError = error;

            if (runningChanged)
            {
                OnPropertyChanged(nameof(IsRunning));
            }

            if (cancelledChanged)
            {
                OnPropertyChanged(nameof(IsCancelled));
            }

            if (errorChanged)
            {
                OnPropertyChanged(nameof(HasError));
            }

            // StatusText depends on all three flags, so it is raised once if any of them changed;
            // a call with unchanged values raises nothing.
            if (runningChanged || cancelledChanged || errorChanged)
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }
}
