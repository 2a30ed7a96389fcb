using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.Script
{
    /// <summary>Contains an IntelliSense result produced by Roslyn.</summary>
    public sealed class ScriptCompletionResult
    {
        /// <summary>Gets the zero-based UTF-16 offset where insertion begins.</summary>
        public int ReplacementOffset { get; }

        /// <summary>Gets the number of UTF-16 code units replaced by insertion.</summary>
        public int ReplacementLength { get; }

        /// <summary>Gets the presentation-ready candidates.</summary>
        public IReadOnlyList<ScriptCompletionItem> Items { get; }

        /// <summary>Initializes a new instance of the <see cref="ScriptCompletionResult"/> class.</summary>
        public ScriptCompletionResult(int replacementOffset, int replacementLength,
            IReadOnlyList<ScriptCompletionItem> items)
        {
            // The replacement range is stored as given and is not checked against any text length.
            ReplacementOffset = replacementOffset;
            ReplacementLength = replacementLength;
            // The items are copied into a new array, so later changes to the caller's list don't
            // show here. A null items argument throws.
            Items = System.Array.AsReadOnly(items.ToArray());
        }
    }
}
