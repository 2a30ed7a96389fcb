/*
 * Holds one log file's path, name, last write time and size as a read-only tree node that is not
 * editable and starts collapsed. Its label is the file name, and assigning the label throws.
 */
namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// Represents a single log file (leaf).
    /// </summary>
    public sealed class LogFileNodeModel : TreeNodeModel
    {
        public string FullPath { get; }
        public string Name { get; }
        public DateTime LastWriteTime { get; }
        public long Length { get; }

        public LogFileNodeModel(string fullPath, string name, DateTime lastWriteTime, long length)
        {
            FullPath = fullPath;
            Name = name;
            LastWriteTime = lastWriteTime;
            Length = length;
            IsEditable = false;
            IsExpanded = false;
        }

        public override string DisplayName
        {
            get => Name;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Removing a child does nothing here, so such calls are ignored without error.
        /// </summary>
        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
        }
    }
}
