namespace SytaRio.Services;

/// <summary>
/// Where a named AI content folder (AiContext, AiModels, AiPrompts, ...) lives: the copy shipped
/// beside the application when there is one, else the folder of that name in the user's SytaRio
/// data folder.
/// </summary>
internal static class AiContentDirectory
{
    private const string ApplicationFolder = "SytaRio";

    internal static string Resolve(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var shipped = Path.Combine(AppContext.BaseDirectory, name);
        if (Directory.Exists(shipped))
            return shipped;

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            ApplicationFolder,
            name);
    }
}
