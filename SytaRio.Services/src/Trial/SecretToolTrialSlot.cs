namespace SytaRio.Services.Trial;

/// <summary>
/// Linux Secret Service via <c>secret-tool</c> (GNOME Keyring / KWallet compat). Same Base64
/// payload convention as the Keychain slot — values are opaque to the keyring itself.
/// </summary>
public sealed class SecretToolTrialSlot : ITrialSlot
{
    /// <summary>
    /// These are attribute key/value pairs: application=ic-sync, kind=state. Reads and writes must
    /// use the same set to hit the same item.
    /// </summary>
    private static readonly string[] Attributes = { "application", "ic-sync", "kind", "state" };

    public string Name => "linux-secret";

    public byte[]? TryRead()
    {
        // Any platform that is not Windows or macOS is assumed to have secret-tool. If it is
        // absent, the start failure returns null.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            return null;

        var args = new List<string> { "lookup" };
        args.AddRange(Attributes);
        string? b64 = SecretCli.Run("secret-tool", args.ToArray());
        if (string.IsNullOrWhiteSpace(b64))
            return null;
        try
        {
            // Output ends with a newline, or whitespace, which is trimmed before decoding.
            return Convert.FromBase64String(b64.Trim());
        }
        catch
        {
            return null;
        }
    }

    public void TryWrite(byte[] payload)
    {
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            return;

        string b64 = Convert.ToBase64String(payload);
        var args = new List<string> { "store", "--label", "ic-sync" };
        args.AddRange(Attributes);
        // secret value goes through stdin, not argv.
        SecretCli.Run("secret-tool", args.ToArray(), stdin: b64);
    }
}
