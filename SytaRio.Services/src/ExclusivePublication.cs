using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Serilog;
using SytaRio.Core.Exceptions;

namespace SytaRio.Services;

/// <summary>
/// Publishes a file onto a name without replacing a file that is already there.
///
/// Where the platform has a no-replace rename, the kernel refuses a taken name in the same step as the move.  Where
/// the filesystem refuses that rename, publishing falls back to <see cref="File.Move(string,string)"/>, which is a
/// check followed by a move, so a file arriving between the two can still be replaced.  Whether the kernel's refusal
/// was available is recorded in <see cref="TheKernelRefusalWasAvailable"/>.
/// </summary>
internal static class ExclusivePublication
{
    // HRESULTs, not Win32 error codes — IsNameAlreadyTaken looks at IOException.HResult.
    private const int HResultFileExists = unchecked((int)0x80070050); // 80
    private const int HResultAlreadyExists = unchecked((int)0x800700B7); // 183

    /// <summary>
    /// Set to 1 by the first call to ReportThatTheGuaranteeIsWeakerHere, so the warning is logged
    /// at most once per process until tests reset it.
    /// </summary>
    private static int _theFallbackHasBeenReported;

    /// <summary>
    /// Win32 error codes as returned by Marshal.GetLastWin32Error after MoveFileExW, unlike the
    /// HRESULTs above.
    /// </summary>
    private const int ErrorFileExists = 80;
    private const int ErrorNotSameDevice = 17;
    private const int ErrorAlreadyExists = 183;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string existingFileName, string newFileName, uint flags);

    // The first-use warning below fires once per process; this lets tests see it again.
    internal static void ForgetThatTheFallbackWasReportedForTests() =>
        System.Threading.Interlocked.Exchange(ref _theFallbackHasBeenReported, 0);

    /// <summary>
    /// Moves <paramref name="sourcePath"/> to <paramref name="targetPath"/>, refusing to replace whatever is already
    /// there.
    /// </summary>
    /// <exception cref="FileNotFoundException">Nothing at <paramref name="sourcePath"/>, where the no-replace rename
    /// is used.</exception>
    /// <exception cref="NameAlreadyTakenException">Something else got there first.</exception>
    public static void Publish(string sourcePath, string targetPath)
    {
        // Where there is no no-replace rename, everything goes straight to File.Move below.
        if (NoReplaceRename.ExistsOnThisPlatform)
        {
            // Checked first so a missing source surfaces as FileNotFoundException instead of an
            // errno mapped by ForThisErrorNumber.
            RefuseASourceThatIsNotAFile(sourcePath);

            switch (NoReplaceRename.TryRename(sourcePath, targetPath, out int errorNumber))
            {
                // A rename cannot cross devices, so this falls through to File.Move, which can
                // copy; the refusal flag is left as it was.
                case NoReplaceRename.Outcome.DifferentDevices:
                    break;

                case NoReplaceRename.Outcome.Renamed:
                    TheKernelRefusalWasAvailable = true;
                    return;

                case NoReplaceRename.Outcome.TheNameIsTaken:
                    TheKernelRefusalWasAvailable = true;
                    throw new NameAlreadyTakenException(targetPath);

                // The filesystem lacks the no-replace rename; the move below is then a check
                // followed by a move and can replace a late arrival.
                case NoReplaceRename.Outcome.NotAvailableHere:
                    TheKernelRefusalWasAvailable = false;
                    ReportThatTheGuaranteeIsWeakerHere(targetPath);
                    break;

                default:
                    throw ForThisErrorNumber(targetPath, errorNumber);
            }
        }

        // File.Move without overwrite refuses an existing target, but only as a check before the
        // move, not in the same step.
        try
        {
            File.Move(sourcePath, targetPath);
        }
        catch (IOException ex) when (OperatingSystem.IsWindows()
                                         ? IsNameAlreadyTaken(ex)
                                         : ex is not FileNotFoundException && File.Exists(targetPath))
        {
            throw new NameAlreadyTakenException(targetPath, ex);
        }
    }

    /// <summary>
    /// Publishes <paramref name="sourcePath"/>, replacing <paramref name="targetPath"/> if it is there when
    /// <paramref name="overwriteExisting"/> is set.
    /// </summary>
    public static void Publish(string sourcePath, string targetPath, bool overwriteExisting)
    {
        // With overwrite set, no refusal is attempted and TheKernelRefusalWasAvailable is not
        // updated.
        if (overwriteExisting)
        {
            File.Move(sourcePath, targetPath, overwrite: true);
            return;
        }

        Publish(sourcePath, targetPath);
    }

    private static void RefuseASourceThatIsNotAFile(string sourcePath)
    {
        if (File.Exists(sourcePath))
            return;

        throw new FileNotFoundException($"Could not find file '{sourcePath}'.", sourcePath);
    }

    private static bool IsNameAlreadyTaken(IOException failure) =>
        failure.HResult is HResultFileExists or HResultAlreadyExists;

    /// <summary>
    /// Publishes by a rename on the same device only.  Returns <c>false</c> when the move would have to copy across
    /// devices, or when no no-replace rename is available, leaving the caller to publish another way.
    /// </summary>
    internal static bool TryPublishWithoutCrossingDevices(string sourcePath, string targetPath)
    {
        // On Windows the rename always goes through MoveFileExW, so NoReplaceRename is never
        // consulted there.
        if (OperatingSystem.IsWindows())
            return MoveOnWindowsWithoutCopying(sourcePath, targetPath);

        if (NoReplaceRename.ExistsOnThisPlatform)
        {
            RefuseASourceThatIsNotAFile(sourcePath);

            switch (NoReplaceRename.TryRename(sourcePath, targetPath, out int errorNumber))
            {
                case NoReplaceRename.Outcome.Renamed:
                    TheKernelRefusalWasAvailable = true;
                    return true;

                case NoReplaceRename.Outcome.TheNameIsTaken:
                    TheKernelRefusalWasAvailable = true;
                    throw new NameAlreadyTakenException(targetPath);

                // Unlike Publish, nothing is moved here; the caller gets false and decides how to
                // copy.
                case NoReplaceRename.Outcome.DifferentDevices:
                    return false;

                // Breaks out to the final false, so the caller publishes another way after the
                // warning.
                case NoReplaceRename.Outcome.NotAvailableHere:
                    TheKernelRefusalWasAvailable = false;
                    ReportThatTheGuaranteeIsWeakerHere(targetPath);
                    break;

                default:
                    throw ForThisErrorNumber(targetPath, errorNumber);
            }
        }

        return false;
    }

    // MoveFileEx without MOVEFILE_COPY_ALLOWED or MOVEFILE_REPLACE_EXISTING neither copies nor replaces.
    [SupportedOSPlatform("windows")]
    private static bool MoveOnWindowsWithoutCopying(string sourcePath, string targetPath)
    {
        RefuseASourceThatIsNotAFile(sourcePath);

        // Flags 0 means neither copy nor replace; a target on another volume fails with
        // ErrorNotSameDevice instead of being copied.
        if (MoveFileExW(WindowsPaths.ExtendedIfItHasTo(sourcePath), WindowsPaths.ExtendedIfItHasTo(targetPath), 0u))
            return true;

        int errorCode = Marshal.GetLastWin32Error();
        switch (errorCode)
        {
            case ErrorNotSameDevice:
                return false;

            case ErrorFileExists:
            case ErrorAlreadyExists:
                throw new NameAlreadyTakenException(targetPath);

            default:
                // ORing 0x80070000 turns a Win32 code into the matching HRESULT, e.g. 5 becomes
                // 0x80070005; the IOException only covers a null result.
                throw Marshal.GetExceptionForHR(unchecked((int)0x80070000) | errorCode)
                      ?? new IOException($"'{targetPath}' could not be published: error {errorCode}.");
        }
    }

    /// <summary>
    /// Errno values: 2 means no such file or folder, 1 and 13 mean denied; any other number becomes
    /// a plain IOException.
    /// </summary>
    private static Exception ForThisErrorNumber(string targetPath, int errorNumber) =>
        errorNumber switch
        {
            2 => new FileNotFoundException(
                $"'{targetPath}' could not be published: the file to publish, or the folder it goes in, is not there.",
                targetPath),
            1 or 13 => new UnauthorizedAccessException(
                $"'{targetPath}' could not be published: access to that path was denied (errno {errorNumber})."),
            _ => new IOException($"'{targetPath}' could not be published: the rename failed with errno {errorNumber}."),
        };

    private static void ReportThatTheGuaranteeIsWeakerHere(string targetPath)
    {
        // Exchange returns the previous value, so only the thread that flips 0 to 1 logs.
        if (System.Threading.Interlocked.Exchange(ref _theFallbackHasBeenReported, 1) != 0)
            return;

        Log.Warning(
            "This filesystem has no no-replace rename, so publishing onto a free name is a check followed by a move rather than one step, and a file arriving between them is replaced without an error. First seen publishing '{TargetPath}'.",
            targetPath);
    }

    /// <summary>Whether the last publication could rely on the kernel to refuse a taken name.</summary>
    internal static bool TheKernelRefusalWasAvailable { get; private set; } = true;
}
