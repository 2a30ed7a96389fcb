/*
 * Holds display and behaviour preferences for the transcript and monitoring views, each with a
 * default. It also tracks whether TranscriptFontSize was chosen by the user or only carried over
 * from stored data. The serialization callbacks mark the span in which stored values are being
 * restored. During that span the font-size setter records only that a value was provided.
 */
using System.Runtime.Serialization;

namespace PELRELOR.ViewModel.DialogViewModel
{
    public sealed class CustomizingSettings
    {
        public string? Foreground { get; set; }
        public string? SelectedTextBackground { get; set; }
        public bool DisplayTimeInfo { get; set; } = true;
        public bool MarkingInputData { get; set; } = true;
        public bool ComHistoryWordHighlight { get; set; } = true;

        /// <summary>
        /// The default is written to the backing field, not through the setter, so a fresh instance
        /// reports the size as neither provided nor explicit.
        /// </summary>
        private double _transcriptFontSize = 12;

        public double TranscriptFontSize
        {
            get => _transcriptFontSize;
            set
            {
                _transcriptFontSize = value;

                _transcriptFontSizeWasProvided = true;
                // While deserializing, only the provided flag changes, so a stored explicit flag
                // is kept, including false. Outside deserialization, any assignment counts as a
                // user choice.
                if (!_deserializing)
                    _transcriptFontSizeIsExplicit = true;
            }
        }
        /// <summary>
        /// Whether the transcript font size was chosen by the user. Older settings do not have this field;
        /// a stored TranscriptFontSize is then treated as explicit.
        /// </summary>
        public bool? TranscriptFontSizeIsExplicit
        {
            // Worked cases: stored data with a size but no flag gives null ?? true = true; a fresh
            // instance gives null ?? false = false. The getter never yields null.
            get => _transcriptFontSizeIsExplicit ?? _transcriptFontSizeWasProvided;
            // Assigning null restores the fallback to whether a size was provided.
            set => _transcriptFontSizeIsExplicit = value;
        }
        public bool SmokeEffect { get; set; } = true;
        public bool DataSenderWordHighlight { get; set; } = true;
        public bool IsForegroundUseDefault { get; set; } = true;
        public bool IsBackgroundUseDefault { get; set; } = true;
        public bool UseDefaultMonitoringFG { get; set; } = true;
        public bool UseDefaultMonitoringBG { get; set; } = true;
        public bool AutoSelectFocusedDocument { get; set; } = true;
        public string TimeFormat { get; set; } = "HH:mm:ss.fff";
        public bool ShowComPortCaption { get; set; } = true;
        public bool EchoSentData { get; set; } = true;
        public bool DefaultAppendNewLine { get; set; } = true;
        public bool DefaultFollowOutput { get; set; } = true;
        private bool? _transcriptFontSizeIsExplicit;
        private bool _transcriptFontSizeWasProvided;
        private bool _deserializing;

        [OnDeserializing]
        internal void BeginDeserialization(StreamingContext _)
        {
            // Set before members are restored so the font-size setter can tell stored data from
            // user input; EndDeserialization clears it.
            _deserializing = true;
        }

        [OnDeserialized]
        internal void EndDeserialization(StreamingContext _)
        {
            _deserializing = false;
        }
    }
}
