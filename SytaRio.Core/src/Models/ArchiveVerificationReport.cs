/*
 * Records the result of one verification pass as immutable records. The counts cover files
 * checked, files intact and files not yet hashed, and a list of findings holds the files that
 * disagree with their recorded entry. IsClean looks only at Findings, so files counted under
 * NotYetHashed never make a report unclean.
 */
using System.Collections.Generic;

namespace SytaRio.Core.Models
{
    /// <summary>
    /// 校验一次的结果。
    ///
    /// 只记一次扫描里值得回头认真看的事实：实际校验了多少文件，其中有多少文件
    /// 和记录一致，多少文件还没有登记过标识、因而本次无从对照。
    /// </summary>
    public sealed record ArchiveVerificationReport
    {
        public required string CatalogFolderPath { get; init; }

        /// <summary>实际计算过标识的文件数。</summary>
        public required int FilesChecked { get; init; }

        /// <summary>计算出的标识与记录里的完全一致。</summary>
        public required int Intact { get; init; }

        /// <summary>
        /// 从未登记过标识的文件。
        /// 这类文件不是损坏，但这一轮校验对它们无能为力。
        /// </summary>
        public required int NotYetHashed { get; init; }

        public required IReadOnlyList<ArchiveVerificationFinding> Findings { get; init; }

        /// <summary>
        /// An empty Findings list reads as clean, even when FilesChecked is zero.
        /// </summary>
        public bool IsClean => Findings.Count == 0;
    }

    /// <summary>
    /// 一条与登记记录对不上的事实。
    /// </summary>
    public sealed record ArchiveVerificationFinding
    {
        /// <summary><see cref="CatalogImageEntry.RelativePath"/>，与存储 JSON 一致。</summary>
        public required string RelativePath { get; init; }

        public required ArchiveVerificationFindingKind Kind { get; init; }

        /// <summary>
        /// 登记时记下的文件修改时间，对比时一并列出，方便和当前的修改时间一眼对照。
        /// </summary>
        public System.DateTime? ReferenceTakenAtUtc { get; init; }

        /// <summary>当前计算出的内容标识。</summary>
        public string ObservedSha256 { get; init; }
    }
}
