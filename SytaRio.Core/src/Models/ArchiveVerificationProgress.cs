namespace SytaRio.Core.Models
{
    /// <summary>
    /// 校验进度快照：已校验的文件数、要校验的文件总数，以及当前文件的相对路径。
    /// </summary>
    public sealed record ArchiveVerificationProgress(
        int Checked,
        int Total,
        string CurrentRelativePath);
}
