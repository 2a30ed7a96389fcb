using System.Collections.Generic;
using System.Linq;

namespace PELRELOR.ViewModel.DocumentViewModel
{
    /// <summary>
    /// 窗口二进制/差异专用 Grid 行模型。
    ///
    /// 设计目标：
    /// 1. 保留当前通用 BinaryPageRow 和 BinaryView.axaml 不动；
    /// 2. 窗口里用自定义 DifferenceByteGrid 覆盖渲染，避免 AvaloniaEdit/
    /// SelectableTextBlock 在嵌套 ListBox 中出现水平滚动异常；
    /// 3. 每个字节都带 Left/Right 和差异状态，方便窗口里精确染色。
    /// </summary>
    public sealed record DifferenceByteCell(
        long Offset,
        byte? Left,
        byte? Right)
    {
        /// <summary>
        /// 当前字节是否与另一侧不同。
        /// 这里不是只看某一边是否有值，而是比较原始数据字节；
        /// 这样差异只发生在 Left 或 Right 任一边都会被染色。
        /// </summary>
        public bool IsDifferent => Left != Right;
    }

    /// <summary>
    /// 窗口二进制/差异专用 Grid 行。
    ///
    /// 这不是调试版，而是后续性能优化基础：
    /// - View 直接绑定 Cells；
    /// - 不再使用 SelectableTextBlock 作为容器；
    /// - 每行只承载一个 Offset 和固定数量的 byte cell。
    /// </summary>
    public sealed record DifferencePageRow(
        long Offset,
        IReadOnlyList<DifferenceByteCell> Cells)
    {
        /// <summary>左侧完整 hex 文本。方便排查，也便于以后保留复制能力。</summary>
        public string LeftHex =>
            string.Join(" ", Cells.Select(cell => cell.Left?.ToString("X2") ?? "--"));

        /// <summary>右侧完整 hex 文本。</summary>
        public string RightHex =>
            string.Join(" ", Cells.Select(cell => cell.Right?.ToString("X2") ?? "--"));

        /// <summary>左侧聚合 ASCII 文本。</summary>
        public string LeftAscii =>
            new(Cells.Select(cell => Printable(cell.Left)).ToArray());

        /// <summary>右侧聚合 ASCII 文本。</summary>
        public string RightAscii =>
            new(Cells.Select(cell => Printable(cell.Right)).ToArray());

        /// <summary>当前行内与目标侧不同的字节数。</summary>
        public int DifferenceCount =>
            Cells.Count(cell => cell.IsDifferent);

        /// <summary>
        /// 与 BinaryPageRow 保持一致：只生成显示文本，不做字符编码转换。
        /// </summary>
        private static char Printable(byte? value) =>
            value is >= 0x20 and <= 0x7E
                ? (char)value.Value
                : value is null
                    ? ' '
                    : '.';

        /// <summary>
        /// Debug and log text only, not used for display. Offsets above 0xFFFFFFFF simply print
        /// more than eight hex digits, so columns stop lining up in that case. An absent byte shows
        /// as "--" in the hex text and as a space in the ASCII text, while a non-printable byte
        /// shows as a dot. This keeps padding apart from real data, and it also keeps the ASCII
        /// column the same width as the cell count.
        /// </summary>
        public override string ToString() =>
            $"0x{Offset:X8}   {LeftHex}   {RightHex}";
    }
}
