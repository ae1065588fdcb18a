/*
 * Models the JSON update manifest and its nested records as init-only targets for deserialization.
 * ApplicationUpdateManifest holds the product, channel, several version strings and numbers, build
 * and publish times, installer location and hashes, and release notes.
 * ApplicationUpdateExecutableInfo describes the main executable by name, MD5, size and write time.
 * ApplicationUpdateInstallerChecksum pairs a file id, an original name and a version number with a
 * SHA-256.
 */
using System;

namespace SytaRio.Core.Models
{
    /// <summary>
    /// 更新检查脚本生成的 JSON 中最小可用模型。
    /// </summary>
    public sealed class ApplicationUpdateManifest
    {
        public int ManifestVersion { get; init; }

        public string Product { get; init; }

        /// <summary>
        /// This keeps "stable" when the JSON leaves it out, the same default as
        /// ApplicationUpdateInfo.Channel.
        /// </summary>
        public string Channel { get; init; } = "stable";

        public string Version { get; init; }

        public string InformationalVersion { get; init; }

        public string FileVersion { get; init; }

        public string AssemblyVersion { get; init; }

        public int UpdateVersionNumber { get; init; }

        public string LatestVersion { get; init; } = string.Empty;

        /// <summary>
        /// The build stamp is text here, while ApplicationUpdateInfo holds its build stamps as long
        /// values.
        /// </summary>
        public string BuildStamp { get; init; }

        public DateTimeOffset? BuildDateUtc { get; init; }

        public DateTimeOffset? GeneratedUtc { get; init; }

        public ApplicationUpdateExecutableInfo MainExecutable { get; init; }

        public string FileId { get; init; }

        public string OriginalName { get; init; }

        public int VersionNumber { get; init; }

        public string MinSupportedVersion { get; init; }

        public DateTimeOffset? PublishedUtc { get; init; }

        public string InstallerUrl { get; init; }

        public string InstallerChecksumUrl { get; init; }

        public string InstallerSha256 { get; init; }

        /// <summary>
        /// This is a separate hash field from InstallerSha256 above, and each is read on its own.
        /// </summary>
        public string Sha256 { get; init; }

        public string ReleaseNotes { get; init; }

        public string ReleaseNotesUrl { get; init; }

        public bool IsCritical { get; init; }
    }

    public sealed class ApplicationUpdateExecutableInfo
    {
        public string FileName { get; init; }

        public string Md5 { get; init; }

        public long SizeBytes { get; init; }

        public DateTimeOffset? LastWriteTimeUtc { get; init; }
    }

    public sealed class ApplicationUpdateInstallerChecksum
    {
        public string FileId { get; init; }

        public string OriginalName { get; init; }

        public int VersionNumber { get; init; }

        public string Sha256 { get; init; }
    }
}
