namespace SytaRio.Services
{
    internal static partial class UnixFileFacts
    {
        /// <summary>
        /// Fills <paramref name="buffer"/> with the stat of an open descriptor through the first
        /// entry point this libc has: the 64-bit-inode variant on macOS, plain fstat, else the old
        /// glibc versioned wrapper. The entry point that answered is remembered.
        /// </summary>
        private static bool TheKernelAnsweredAboutTheDescriptor(int descriptor, byte[] buffer)
        {
            if (_fstatIsTheOne != false)
            {
                if (OperatingSystem.IsMacOS() && _fstatNeedsTheInode64Suffix != false)
                {
                    try
                    {
                        var answered = fstat_INODE64(descriptor, buffer) == 0;
                        _fstatNeedsTheInode64Suffix = true;
                        _fstatIsTheOne = true;
                        return answered;
                    }
                    catch (EntryPointNotFoundException) { _fstatNeedsTheInode64Suffix = false; }
                }
                try
                {
                    var answered = fstat(descriptor, buffer) == 0;
                    _fstatIsTheOne = true;
                    return answered;
                }
                catch (EntryPointNotFoundException) { _fstatIsTheOne = false; }
            }
            return TheOldGlibcAnswered(version => __fxstat(version, descriptor, buffer));
        }

        /// <summary>The same as <see cref="TheKernelAnsweredAboutTheDescriptor"/> for a path.</summary>
        private static bool TheKernelAnsweredAboutThePath(string path, byte[] buffer)
        {
            if (_statIsTheOne != false)
            {
                if (OperatingSystem.IsMacOS() && _statNeedsTheInode64Suffix != false)
                {
                    try
                    {
                        var answered = stat_INODE64(path, buffer) == 0;
                        _statNeedsTheInode64Suffix = true;
                        _statIsTheOne = true;
                        return answered;
                    }
                    catch (EntryPointNotFoundException) { _statNeedsTheInode64Suffix = false; }
                }
                try
                {
                    var answered = stat(path, buffer) == 0;
                    _statIsTheOne = true;
                    return answered;
                }
                catch (EntryPointNotFoundException) { _statIsTheOne = false; }
            }
            return TheOldGlibcAnswered(version => __xstat(version, path, buffer));
        }
    }
}
