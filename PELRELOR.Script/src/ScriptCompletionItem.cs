namespace PELRELOR.Script
{
    /// <summary>Represents one member available at a caret position.</summary>
    public sealed class ScriptCompletionItem
    {
        /// <summary>Gets the text shown in the list.</summary>
        public string DisplayText { get; }

        /// <summary>Gets the text inserted after acceptance.</summary>
        public string InsertionText { get; }

        /// <summary>Gets bounded symbol documentation when Roslyn supplies it.</summary>
        public string Description { get; }

        /// <summary>Gets the localized completion kind.</summary>
        public string Kind { get; }

        /// <summary>Initializes a new instance of the <see cref="ScriptCompletionItem"/> class.</summary>
        public ScriptCompletionItem(string displayText, string insertionText, string description, string kind)
        {
            // The values are stored as given. None of the four strings is checked for null or
            // empty.
            DisplayText = displayText;
            InsertionText = insertionText;
            Description = description;
            Kind = kind;
        }
    }
}
