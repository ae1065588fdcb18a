namespace SytaRio.Core.Models
{
    /// <summary>
    /// 一次「清除历史」实际清掉了什么。
    /// </summary>
    public sealed record ArchiveVersionClearResult
    {
        /// <summary>实际回收的磁盘字节数。</summary>
        public required long BytesReclaimed { get; init; }

        /// <summary>实际删掉的旧版本份数。</summary>
        public required int VersionsRemoved { get; init; }

        /// <summary>整轮清完了没有。</summary>
        public required bool Complete { get; init; }

        /// <summary>附带的说明；没有时为 <c>null</c>。</summary>
        public string? Message { get; init; }
    }
}
