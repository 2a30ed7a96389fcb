/*
 * Groups logs under one LogCategory value as a tree node that starts expanded and non-editable.
 * Its label can still be reassigned after construction.
 */
namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// Category node (Today/Yesterday/This Week/This Month).
    /// </summary>
    public class LogManagerCategoryNodeModel : TreeNodeModel
    {
        public LogManagerCategoryNodeModel(LogCategory category, string? displayName = null)
        {
            Category = category;
            // With no display name given, the enum member name becomes the label, e.g.
            // LogCategory.Today shows as "Today".
            DisplayName = displayName ?? category.ToString();
            IsExpanded = true;
            IsEditable = false;
        }

        public LogCategory Category { get; }

        public override string DisplayName { get; set; }

        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
            _children.Remove(nodeToRemove);
        }
    }
}
