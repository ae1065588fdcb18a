using SytaRio.Core.Interfaces;
using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Resolves the data folders. A profile directory given on the command line (<c>--profile</c>)
/// holds both folders; otherwise the user folder is the per-user local application data folder
/// and the shared folder is the machine-wide one on Windows, a subfolder of the user folder
/// elsewhere.
/// </summary>
public sealed class ApplicationStoragePathResolver : IApplicationStoragePathResolver
{
    private const string ApplicationFolder = "SytaRio";

    /// <summary>Set once at startup from <c>--profile</c>; null for the default profile.</summary>
    public static string? ProfileDirectory { get; set; }

    public ApplicationStoragePaths ResolvePaths()
    {
        if (ProfileDirectory is { Length: > 0 } profile)
        {
            var root = Path.GetFullPath(profile);
            return new ApplicationStoragePaths(Path.Combine(root, "shared"), root);
        }

        var user = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            ApplicationFolder);
        var shared = OperatingSystem.IsWindows()
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                ApplicationFolder)
            : Path.Combine(user, "shared");
        return new ApplicationStoragePaths(shared, user);
    }
}
