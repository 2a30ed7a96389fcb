using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// Base of the nodes shown in the log and binary-difference trees.
    /// </summary>
    public abstract partial class TreeNodeModel : ObservableObject
    {
        /// <summary>
        /// Child list the subclasses fill and empty; views see it through <see cref="Children"/>.
        /// </summary>
        protected readonly ObservableCollection<TreeNodeModel> _children = new();

        [ObservableProperty]
        private bool isExpanded;

        [ObservableProperty]
        private bool isEditable = true;

        protected TreeNodeModel()
        {
            Children = new ReadOnlyObservableCollection<TreeNodeModel>(_children);
        }

        public ReadOnlyObservableCollection<TreeNodeModel> Children { get; }

        /// <summary>
        /// The node this one was added to; null for a root.
        /// </summary>
        public TreeNodeModel? Parent { get; set; }

        public abstract string DisplayName { get; set; }

        public abstract void RemoveChild(TreeNodeModel nodeToRemove);

        /// <summary>
        /// Adds a child under this node. With <paramref name="isExpendFocused"/> this node is
        /// expanded, so the new child is in view.
        /// </summary>
        public void AddChildren(TreeNodeModel child, bool isExpendFocused = false)
        {
            child.Parent = this;
            _children.Add(child);
            if (isExpendFocused)
            {
                IsExpanded = true;
            }
        }

        /// <summary>
        /// Removes every child, e.g. before a category is filled again.
        /// </summary>
        public void Clear()
        {
            _children.Clear();
        }
    }
}
