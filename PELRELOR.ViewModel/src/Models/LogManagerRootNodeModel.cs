/*
 * Builds the top of the log tree: an expanded, non-editable root labelled with a localized title.
 * By default it gets four category children, in the order Today, Yesterday, This Week, This Month,
 * each with a localized label. Children are attached through the base class's AddChildren, and
 * RemoveChild takes them out of the same child list.
 */
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// Root node for log tree.
    /// </summary>
    public class LogManagerRootNodeModel : TreeNodeModel
    {
        public override string DisplayName { get; set; } =
            Resource.Vm_LogManagerTitle;

        /// <summary>
        /// Passing false yields a root with no children, so callers can attach their own categories
        /// instead of the four defaults.
        /// </summary>
        public LogManagerRootNodeModel(bool addDefaultCategories = true)
        {
            if (addDefaultCategories)
            {
                AddChildren(
                    new LogManagerCategoryNodeModel(
                        LogCategory.Today,
                        Resource.Conn_LogToday),
                    isExpendFocused: true);

                AddChildren(
                    new LogManagerCategoryNodeModel(
                        LogCategory.Yesterday,
                        Resource.Conn_LogYesterday),
                    isExpendFocused: true);

                AddChildren(
                    new LogManagerCategoryNodeModel(
                        LogCategory.ThisWeek,
                        Resource.Conn_LogThisWeek),
                    isExpendFocused: true);

                AddChildren(
                    new LogManagerCategoryNodeModel(
                        LogCategory.ThisMonth,
                        Resource.Conn_LogThisMonth),
                    isExpendFocused: true);
            }

            IsExpanded = true;
            IsEditable = false;
        }

        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
            _children.Remove(nodeToRemove);
        }
    }
}
