namespace SytaRio.Services.Trial;

/// <summary>
/// Builds the store the program's trial runs on: the platform's secret store (Keychain on macOS,
/// Secret Service through secret-tool on Linux) plus a file slot. Both sit outside any
/// <c>--profile</c> folder, so a new profile does not start a new trial.
/// </summary>
public static class TrialStoreFactory
{
    public static ITrialStore Create()
    {
        var slots = new List<ITrialSlot>();
        if (OperatingSystem.IsMacOS())
            slots.Add(new KeychainTrialSlot());
        else if (!OperatingSystem.IsWindows())
            slots.Add(new SecretToolTrialSlot());
        slots.Add(new FileTrialSlot(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "SytaRio",
            "ic-state.bin")));
        return new ReconcilingTrialStore(slots);
    }
}
