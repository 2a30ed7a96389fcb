using System.Globalization;
using PELRELOR.ViewModel.Properties;
using Lantevel;

namespace PELRELOR.ViewModel.Models
{
    /// <summary>
    /// 바이너리 비교 결과의 단일 블록(Diff Block)을 나타내는 TreeNodeModel입니다.
    /// 각 노드는 변경된 바이트 구간의 시작 오프셋, 길이, 그리고 세부 설명을 포함합니다.
    /// </summary>
    public class DiffBlockNodeModel : TreeNodeModel
    {
        /// <summary>
        /// Diff 블록이 시작하는 바이너리 배열의 인덱스입니다.
        /// </summary>
        public long Start { get; }

        /// <summary>
        /// Diff 블록이 끝나는 바이너리 배열의 인덱스입니다.
        /// </summary>
        public long Stop => Start + Length;

        /// <summary>
        /// Stop is Start + Length, so it points one past the last changed byte. For example, Start
        /// 16 and Length 4 give Stop 20.
        /// </summary>
        public long Length { get; }
        /// <summary>
        /// Diff 블록 변경사항 유형.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Diff 노드를 생성합니다.
        /// </summary>
        /// <param name="start">변경된 구간이 시작되는 바이트 배열 인덱스</param>
        /// <param name="length">변경된 바이트 구간의 길이</param>
        /// <param name="description">Diff 설명</param>
        public DiffBlockNodeModel(long start, long length, string description)
        {
            Start = start;
            Length = length;
            Description = description;
            IsExpanded = false;
        }

        public override string DisplayName
        {
            get
            {
                // Offsets up to uint.MaxValue are formatted through the uint overload, and larger
                // offsets through the long overload.
                var startString =
                    Start <= uint.MaxValue
                        ? ((uint)Start).ToPrefixedHexString()
                        : Start.ToPrefixedHexString();

                // The label format receives the offset text as {0} and Length as {1}.
                return
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resource.App_DiffBlockLabel,
                        startString,
                        Length);
            }
            // The name is derived from Start and Length, so assigning it throws.
            set => throw new NotImplementedException();
        }

        public override void RemoveChild(TreeNodeModel nodeToRemove)
        {
            throw new NotImplementedException();
        }
    }
}
