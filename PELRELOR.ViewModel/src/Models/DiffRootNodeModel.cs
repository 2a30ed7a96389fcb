using System.Globalization;
using PELRELOR.ViewModel.Properties;
using Lantevel;

namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// 바이너리 비교 결과의 루트 TreeNodeModel.
    /// 변경된 총 블록 개수 등 비교 결과의 전체 요약을 표시합니다.
    /// </summary>
    public class DiffRootNodeModel : TreeNodeModel
    {
        public override string DisplayName
        {
            get
            {
                var displayName = string.Empty;

                // An empty tree gets the plain root label instead of a count of zero.
                if (Children.Count > 0)
                {
                    displayName =
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Resource.App_DiffTreeRootWithCount,
                            Children.Count);
                }
                else
                {
                    displayName = Resource.App_DiffTreeRoot;
                }

                return displayName;
            }
            // The label follows Children.Count, so assigning it throws.
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// 비교 블록 자식 제거.
        /// </summary>
        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
            _children.Remove(nodeToRemove);
        }

        /// <summary>
        /// Diff 블록 노드 추가.
        /// </summary>
        public void AddBlock(DiffBlockNodeModel newBlockNode)
        {
            // AddBlock sets Parent itself. Adding a block straight to _children would leave its
            // Parent unset.
            newBlockNode.Parent = this;
            _children.Add(newBlockNode);
        }
    }
}
