namespace SytaRio.Core.Models
{
    /// <summary>
    /// 磁盘版本库正在保留了多少旧版本、占多少磁盘。
    ///
    /// 确认是否需要「清除历史」时，只凭「已有 N 个旧版本」是读不出分量的：
    /// 十个一百字节的小图、十个几百 MB 的原图占的磁盘差着几个量级，而「清除」
    /// 删掉的正是这部分。把账单摆出来，「清除」按钮本身也有了依据。
    /// </summary>
    public sealed record ArchiveVersionSpace
    {
        /// <summary>有旧版本写入过的源文件夹；<c>null</c> 表示没有工作文件夹。</summary>
        public required string? CatalogFolderPath { get; init; }

        /// <summary>这次查询是否开着开关。</summary>
        public required bool VersioningEnabled { get; init; }

        /// <summary>一共还保着的旧版本份数。</summary>
        public required int VersionsKept { get; init; }

        /// <summary>带着旧版本的文件有几个。</summary>
        public required int FilesCovered { get; init; }

        /// <summary>旧版本本体占的磁盘。</summary>
        public required long VersionBytes { get; init; }

        /// <summary>
        /// 改分辨率的撤销记录占的磁盘。它们同样是「历史」，
        /// 对这块盘的占用一并报出来才对得上账。
        /// </summary>
        public required long UndoHistoryBytes { get; init; }

        /// <summary>历史一共占的磁盘：旧版本 + 撤销记录。</summary>
        public long TotalBytes => VersionBytes + UndoHistoryBytes;
    }
}
