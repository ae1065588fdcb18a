/*
 * Carries the outcome of an update check as immutable, init-only objects. ApplicationUpdateInfo
 * describes one available release: its installer location and the ways to verify it, the main
 * executable's name and MD5, release notes and a critical flag. ApplicationUpdateCheckResult wraps
 * a status, the running version and, when there is one, that info. The Disabled and Failed
 * factories copy the current version into LatestVersion and LatestVersionNumber, so code that
 * shows or compares those fields always gets a value.
 */
using System;

namespace SytaRio.Core.Models
{
    /// <summary>
    /// 已经通过版本比较和必要校验的可用更新信息。
    /// </summary>
    public sealed class ApplicationUpdateInfo
    {
        public string CurrentVersion { get; init; } = string.Empty;

        public int CurrentVersionNumber { get; init; }

        public long CurrentBuildStamp { get; init; }

        public string LatestVersion { get; init; } = string.Empty;

        public int LatestVersionNumber { get; init; }

        public long LatestBuildStamp { get; init; }

        public string Channel { get; init; } = "stable";

        public DateTimeOffset? PublishedUtc { get; init; }

        public string InstallerUrl { get; init; }

        /// <summary>
        /// This is an alternative to an inline InstallerSha256, and either one is enough for
        /// CanDownloadInstaller.
        /// </summary>
        public string InstallerChecksumUrl { get; init; }

        public string InstallerSha256 { get; init; }

        public string InstallerFileName { get; init; }

        public string MainExecutableFileName { get; init; }

        public string MainExecutableMd5 { get; init; }

        public string ReleaseNotes { get; init; }

        public string ReleaseNotesUrl { get; init; }

        public bool IsCritical { get; init; }

        /// <summary>
        /// This is true only when an installer URL is set and there is some way to check the
        /// download, either an inline SHA-256 or a checksum URL. For example, a URL with only
        /// InstallerChecksumUrl set still qualifies, while a URL with neither hash source does not.
        /// Null, empty and whitespace-only strings all count as missing.
        /// </summary>
        public bool CanDownloadInstaller =>
            !string.IsNullOrWhiteSpace(InstallerUrl)
            && (
                !string.IsNullOrWhiteSpace(InstallerSha256)
                || !string.IsNullOrWhiteSpace(InstallerChecksumUrl));
    }

    /// <summary>
    /// 一次更新检查的结果，不包含安装动作。
    /// </summary>
    public sealed class ApplicationUpdateCheckResult
    {
        public ApplicationUpdateCheckStatus Status { get; init; }

        public string CurrentVersion { get; init; } = string.Empty;

        public int CurrentVersionNumber { get; init; }

        public long CurrentBuildStamp { get; init; }

        /// <summary>
        /// Both factories below leave this null.
        /// </summary>
        public ApplicationUpdateInfo Update { get; init; }

        /// <summary>
        /// The newest version the check saw; without a feed answer it repeats the current version.
        /// </summary>
        public string LatestVersion { get; init; } = string.Empty;

        public int LatestVersionNumber { get; init; }

        public string Message { get; init; }

        /// <summary>
        /// This takes the time the object is built, so results made by the factories are stamped
        /// without passing a time.
        /// </summary>
        public DateTimeOffset CheckedAtUtc { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// This reports a check that did not run. Message and Update stay null, and the latest
        /// fields mirror the current ones.
        /// </summary>
        public static ApplicationUpdateCheckResult Disabled(string currentVersion, int currentVersionNumber, long currentBuildStamp) => new()
        {
            Status = ApplicationUpdateCheckStatus.Disabled,
            CurrentVersion = currentVersion,
            CurrentVersionNumber = currentVersionNumber,
            CurrentBuildStamp = currentBuildStamp,
            LatestVersion = currentVersion,
            LatestVersionNumber = currentVersionNumber,
        };

        /// <summary>
        /// A failed check. With bestEffortUnsupportedInDebug (debug builds) the failure is reported
        /// as Unavailable, so no error is put in front of the user.
        /// </summary>
        public static ApplicationUpdateCheckResult Failed(
            string currentVersion,
            string message,
            bool bestEffortUnsupportedInDebug = false,
            int currentVersionNumber = 0,
            long currentBuildStamp = 0) => new()
        {
            Status = bestEffortUnsupportedInDebug ? ApplicationUpdateCheckStatus.Unavailable : ApplicationUpdateCheckStatus.Failed,
            CurrentVersion = currentVersion,
            CurrentVersionNumber = currentVersionNumber,
            CurrentBuildStamp = currentBuildStamp,
            LatestVersion = currentVersion,
            LatestVersionNumber = currentVersionNumber,
            Message = message,
        };
    }
}
