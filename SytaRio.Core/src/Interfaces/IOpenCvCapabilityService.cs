namespace SytaRio.Core.Interfaces;

/// <summary>
/// Optional native OpenCV predicate-evaluation capability.
/// Implementations detect runtime and package construction failures by name,
/// so metadata-only and local-filesystem builds never load OpenCvSharp.
/// </summary>
public interface IOpenCvCapabilityService
{
    /// <summary>
    /// When false, callers must skip OpenCV-based evaluation rather than load the library.
    /// </summary>
    bool OpenCvAvailable { get; }
}
