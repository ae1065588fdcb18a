namespace SytaRio.Services.Trial;

/// <summary>
/// Persists trial state in the macOS login Keychain via <c>security</c>. Payload arrives already
/// protected; Base64 encoding is only to make the blob a valid UTF-8 password argument.
/// </summary>
public sealed class KeychainTrialSlot : ITrialSlot
{
    private const string Service = "com.apple.security.ic-sync";
    private const string Account = "ic";

    public string Name => "mac-keychain";

    public byte[]? TryRead()
    {
        // On other platforms the call returns null without spawning a process.
        if (!OperatingSystem.IsMacOS())
            return null;

        // `find-generic-password -w` prints the stored password to stdout.
        string? b64 = SecretCli.Run(
            "security",
            new[] { "find-generic-password", "-a", Account, "-s", Service, "-w" });
        return Decode(b64);
    }

    public void TryWrite(byte[] payload)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        // The password is passed on argv, unlike the Linux slot, which uses stdin.
        string b64 = Convert.ToBase64String(payload);
        // -U updates existing items; secret is still base64 (opaque to the OS as text).
        SecretCli.Run(
            "security",
            new[] { "add-generic-password", "-a", Account, "-s", Service, "-w", b64, "-U" });
    }

    private static byte[]? Decode(string? b64)
    {
        if (string.IsNullOrWhiteSpace(b64))
            return null;
        try
        {
            // Trim drops the trailing newline that the tool prints after the password.
            return Convert.FromBase64String(b64.Trim());
        }
        catch
        {
            return null;
        }
    }
}
