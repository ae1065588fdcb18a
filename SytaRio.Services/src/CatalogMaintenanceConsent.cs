namespace SytaRio.Services;

/// <summary>Reads and saves the explicit previous-media cleanup choice for one user annotation root.</summary>
public static class CatalogMaintenanceConsent
{
    private const string FileName = "catalog-maintenance-choice";

    /// <summary>Returns the saved choice, or null when the user has not made one yet.</summary>
    public static bool? Read(string userDataPath)
    {
        try
        {
            // Only the exact saved tokens count; any other content, a missing file or an
            // unreadable file reads as "no choice yet".
            return File.ReadAllText(Path.Combine(userDataPath, FileName)) switch
            {
                "enabled" or "enabled\n" => true,
                "declined" or "declined\n" => false,
                _ => null
            };
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Atomically saves the user's choice in the profile-scoped annotation directory.</summary>
    public static void Save(string userDataPath, bool enabled)
    {
        Directory.CreateDirectory(userDataPath);
        var path = Path.Combine(userDataPath, FileName);
        // Writing to a sibling temp file and then moving it over the target means a reader never
        // sees a half-written choice.
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, enabled ? "enabled\n" : "declined\n");
        File.Move(temporaryPath, path, overwrite: true);
    }
}
