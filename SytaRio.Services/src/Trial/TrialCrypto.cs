/*
 * Turns a serialized trial record into a blob and back, with a leading format byte in front of the
 * sealed bytes. On Windows the rest is a DPAPI blob for the current user. Elsewhere it is nonce,
 * tag and ciphertext from AES-GCM under a key re-derived on every call from the machine id.
 * Protect and Unprotect share Context and the platform branch, so a blob from another user,
 * machine or platform, or one changed in any byte, opens to null.
 */
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Services.Trial;

/// <summary>
/// Seals trial records before they reach a slot, so a slot holds an opaque blob bound to this
/// user (Windows, DPAPI) or this machine (elsewhere, AES-GCM under a key derived from the machine
/// id). A blob that does not open reads as no record.
/// </summary>
internal static class TrialCrypto
{
    /// <summary>
    /// Unprotect rejects a blob with any other leading byte before any decryption is tried.
    /// </summary>
    private const byte Version = 1;
    private const int NonceBytes = 12;
    /// <summary>
    /// The same tag length goes to the AesGcm constructor on both sides, so changing it makes every
    /// stored blob unreadable.
    /// </summary>
    private const int TagBytes = 16;
    /// <summary>
    /// Used as DPAPI entropy, GCM associated data, and HKDF salt and info alike.
    /// </summary>
    private static readonly byte[] Context = Encoding.UTF8.GetBytes("SytaRio.Trial.v1");

    public static byte[] Protect(byte[] payload)
    {
        if (OperatingSystem.IsWindows())
            return [Version, .. ProtectedData.Protect(payload, Context, DataProtectionScope.CurrentUser)];

        // A fresh random nonce per seal, so sealing the same record twice yields different blobs
        // under the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var cipher = new byte[payload.Length];
        var tag = new byte[TagBytes];
        using (var aes = new AesGcm(MachineKey(), TagBytes))
            aes.Encrypt(nonce, payload, cipher, tag, Context);
        // Layout is version, nonce, tag, ciphertext: a 40-byte payload gives 1 + 12 + 16 + 40 = 69
        // bytes.
        return [Version, .. nonce, .. tag, .. cipher];
    }

    public static byte[]? Unprotect(byte[]? blob)
    {
        if (blob is null || blob.Length < 2 || blob[0] != Version)
            return null;
        try
        {
            if (OperatingSystem.IsWindows())
                return ProtectedData.Unprotect(blob[1..], Context, DataProtectionScope.CurrentUser);

            // Fewer than 29 bytes cannot hold nonce and tag; exactly 29 opens to an empty payload.
            if (blob.Length < 1 + NonceBytes + TagBytes)
                return null;
            var nonce = blob.AsSpan(1, NonceBytes);
            var tag = blob.AsSpan(1 + NonceBytes, TagBytes);
            var cipher = blob.AsSpan(1 + NonceBytes + TagBytes);
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(MachineKey(), TagBytes);
            aes.Decrypt(nonce, cipher, tag, plain, Context);
            return plain;
        }
        catch (CryptographicException)
        {
            // A tag mismatch or wrong key reads exactly like a missing record.
            return null;
        }
    }

    /// <summary>
    /// The first machine-id file with non-blank trimmed text wins, else the machine name. The key
    /// is never stored, so changing that id makes all sealed blobs unopenable.
    /// </summary>
    private static byte[] MachineKey()
    {
        string machine = Environment.MachineName;
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                {
                    machine = id;
                    break;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(machine), 32, Context, Context);
    }
}
