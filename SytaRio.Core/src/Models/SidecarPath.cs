namespace SytaRio.Core.Models;

using System.Collections.Generic;
using System.IO;

/// <summary>
/// What a master's sidecar is called, and where it lives.
///
/// The sidecar always lives beside the file it describes.
/// </summary>
/// <remarks>
/// Darktable names its sidecar from the raw's <i>basename</i> — <c>A.ARW.xmp</c> for
/// <c>A.ARW</c> — where the canonical naming uses the file <i>stem</i>: <c>A.xmp</c>.
/// So one master can have two sidecars on disk.
/// </remarks>
public sealed record SidecarPath(string Path, SidecarNaming Naming);

/// <summary>
/// The naming conventions' paths, and only those.
/// </summary>
public static class SidecarPaths
{
    /// <summary>
    /// The extension every sidecar goes by.
    /// </summary>
    public const string Extension = ".xmp";

    /// <summary>
    /// The canonical path of a master's sidecar: beside it, with extension
    /// <c>.xmp</c> in place of whatever extension the master had.
    /// </summary>
    public static string CanonicalFor(string masterPath)
    {
        // For example /p/A.ARW gives /p/A.xmp, and a master with no extension, /p/A, also gives
        // /p/A.xmp.
        return Path.ChangeExtension(masterPath, Extension);
    }

    /// <summary>
    /// The path a master's sidecar has in darktable: beside it, on the master's <i>whole</i>
    /// name.
    /// </summary>
    public static string AppendedFor(string masterPath)
    {
        // For example /p/A.ARW gives /p/A.ARW.xmp, while /p/A gives /p/A.xmp, the same as the
        // canonical path.
        return masterPath + Extension;
    }

    /// <summary>
    /// Where a sidecar saved under the given naming belongs beside
    /// <paramref name="masterPath"/>.
    /// </summary>
    public static string PathFor(string masterPath, SidecarNaming naming)
    {
        // Any naming other than Canonical is spelled the appended way.
        return naming
        == SidecarNaming.Canonical
            ? CanonicalFor(masterPath)
            : AppendedFor(masterPath);
    }

    /// <summary>Every path a master's sidecar can live at, each with its naming.</summary>
    public static IReadOnlyList<SidecarPath> AllFor(string masterPath)
    {
        string canonicalPath = CanonicalFor(masterPath);
        string appendedPath = AppendedFor(masterPath);

        // A master with no extension of its own has both conventions spelling the same
        // path: one sidecar, not two paths pointing at the same file.
        if (string.Equals(canonicalPath, appendedPath, StringComparison.OrdinalIgnoreCase))
        {
            return [new SidecarPath(canonicalPath, SidecarNaming.Canonical)];
        }

        // Canonical comes first. The two paths differ even ignoring case, so at most one of them
        // can match in NamingOf.
        return
        [
            new SidecarPath(canonicalPath, SidecarNaming.Canonical),
            new SidecarPath(appendedPath, SidecarNaming.Appended),
        ];
    }

    /// <summary>
    /// How a path is spelled, if it is one of a master's naming conventions' paths.
    ///
    /// Tried in the order <see cref="AllFor(string)"/> gives them, with the first match
    /// taken.
    /// </summary>
    public static SidecarNaming? NamingOf(string masterPath, string sidecarPath)
    {
        foreach (var candidate in AllFor(masterPath))
        {
            // Case is ignored, so A.XMP beside A.ARW counts as canonical. A path in another folder
            // matches neither and gives null.
            if (string.Equals(candidate.Path, sidecarPath, StringComparison.OrdinalIgnoreCase))
            {
                return candidate.Naming;
            }
        }

        return null;
    }
}
