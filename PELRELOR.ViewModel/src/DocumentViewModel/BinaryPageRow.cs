namespace PELRELOR.ViewModel.DocumentViewModel;

/// <summary>Grid 展示行。UI 只读取 Offset/Hex/Ascii，避免 View 同步扫描二进制数据。</summary>
public sealed record BinaryPageRow(long Offset, string Hex, string Ascii)
{
    /// <summary>
    /// 单文本绑定用的完整行文本。
    /// 保留 Offset/Hex/Ascii 三个属性以兼容其他调用方；
    /// 当前二进制页 GridView 使用该文本绑定，以避免嵌套滚动容器里的
    /// TextBlock 测量异常和异步重排导致的布局负反馈。
    /// </summary>
    public string DisplayText => $"{Offset:X16}   {Hex,-47}   {Ascii}";

    /// <summary>
    /// Shorter debug form with an eight-digit offset. Unlike DisplayText, the hex is not padded to
    /// 47 characters, which is sixteen "XX" pairs joined by spaces, so these lines do not stay
    /// aligned.
    /// </summary>
    public override string ToString() =>
        $"0x{Offset:X8}   {Hex}   {Ascii}";
}
