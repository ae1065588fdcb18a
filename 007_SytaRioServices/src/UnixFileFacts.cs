namespace SytaRio.Services;

internal static partial class UnixFileFacts
{
    /// <summary>
    /// Fills <paramref name="buffer"/> with the stat record of the open descriptor. macOS on
    /// Intel needs the <c>$INODE64</c> entry point for 64-bit inodes; glibc before 2.33 exports
    /// only the versioned <c>__fxstat</c>. The entry point that worked is remembered.
    /// </summary>
    private static bool TheKernelAnsweredAboutTheDescriptor(int descriptor, byte[] buffer)
    {
        if (OperatingSystem.IsMacOS() && _fstatNeedsTheInode64Suffix != false)
        {
            try
            {
                var answered = fstat_INODE64(descriptor, buffer) == 0;
                _fstatNeedsTheInode64Suffix = true;
                return answered;
            }
            catch (EntryPointNotFoundException)
            {
                _fstatNeedsTheInode64Suffix = false;
            }
        }

        if (_fstatIsTheOne != false)
        {
            try
            {
                var answered = fstat(descriptor, buffer) == 0;
                _fstatIsTheOne = true;
                return answered;
            }
            catch (EntryPointNotFoundException)
            {
                _fstatIsTheOne = false;
            }
        }

        return TheOldGlibcAnswered(version => __fxstat(version, descriptor, buffer));
    }

    /// <summary>
    /// The path counterpart of <see cref="TheKernelAnsweredAboutTheDescriptor"/>: stat follows
    /// symbolic links, so the answer is about the file the name leads to.
    /// </summary>
    private static bool TheKernelAnsweredAboutThePath(string path, byte[] buffer)
    {
        if (OperatingSystem.IsMacOS() && _statNeedsTheInode64Suffix != false)
        {
            try
            {
                var answered = stat_INODE64(path, buffer) == 0;
                _statNeedsTheInode64Suffix = true;
                return answered;
            }
            catch (EntryPointNotFoundException)
            {
                _statNeedsTheInode64Suffix = false;
            }
        }

        if (_statIsTheOne != false)
        {
            try
            {
                var answered = stat(path, buffer) == 0;
                _statIsTheOne = true;
                return answered;
            }
            catch (EntryPointNotFoundException)
            {
                _statIsTheOne = false;
            }
        }

        return TheOldGlibcAnswered(version => __xstat(version, path, buffer));
    }
}
