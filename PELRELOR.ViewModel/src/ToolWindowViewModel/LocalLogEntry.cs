using System;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    /// <summary>
    /// Local Log Explorer에서 사용하는 로컬 로그 항목.
    /// </summary>
    public sealed record LocalLogEntry(
        string Name,
        string FullPath,
        long Length,
        DateTimeOffset Modified,
        LocalLogCategory Category);
}
