/*
 * Declares log categories and stop-bit settings with explicit numeric values.
 */
namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public enum LocalLogCategory
    {
        All,
        System,
        Serial,
        Terminal,
        AI
    }
    public enum NewStopBits
    {
        One = 1,
        Two = 2,
        /// <summary>
        /// Numbered 3 after Two, because enum values must be integers, not 1.5.
        /// </summary>
        OnePointFive = 3
    }
};
