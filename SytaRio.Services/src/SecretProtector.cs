using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SytaRio.Services;

/// <summary>
/// Encrypts and decrypts secrets at rest using layered strategies:
/// <list type="bullet">
///   <item><description>
///     <b>Windows</b>: DPAPI via <see cref="ProtectedData"/> — ties ciphertext to the current Windows user.
///   </description></item>
///   <item><description>
///     <b>Linux / macOS</b>: AES-256-GCM with a key stored in a file under the app data directory
///     with 0600 permissions.
///   </description></item>
/// </list>
/// </summary>
internal static class SecretProtector
{
    private const string DpapiPrefix = "dpapi:";
    private const string EncPrefix = "enc:";
    private const string PlainPrefix = "plain:";
    private const string KeyFileName = ".secret.key";
    private const int KeySizeBytes = 32;
    private static readonly Lock KeyLock = new();

    private static byte[]? _cachedKey;

    /// <summary>Encrypts <paramref name="plaintext"/> and returns a prefixed ciphertext string.</summary>
    public static string? Protect(string? plaintext, byte[] context)
    {
        // Null and empty both map to null, so an empty string is never encrypted.
        if (string.IsNullOrEmpty(plaintext))
        {
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            // If encryption fails, a CryptographicException is thrown. Unprotect still reads
            // values already stored under the plain tag.
            return ProtectDpapi(plaintext, context) ?? throw new CryptographicException("The secret could not be encrypted.");
        }

        return ProtectAes(plaintext, context) ?? throw new CryptographicException("The secret could not be encrypted.");
    }

    /// <summary>Decrypts a prefixed ciphertext string. Values without a known prefix are returned unchanged.</summary>
    public static string? Unprotect(string? stored, byte[] context)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return null;
        }

        if (stored.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            if (!OperatingSystem.IsWindows())
            {
                // A DPAPI value can only be opened on Windows. Elsewhere null is returned rather
                // than the raw ciphertext.
                return null;
            }

            return UnprotectDpapi(stored[DpapiPrefix.Length..], context);
        }

        if (stored.StartsWith(EncPrefix, StringComparison.Ordinal))
        {
            return UnprotectAes(stored[EncPrefix.Length..], context);
        }

        if (stored.StartsWith(PlainPrefix, StringComparison.Ordinal))
        {
            return stored[PlainPrefix.Length..];
        }

        // Values with no known tag are passed through as stored.
        return stored;
    }

    // ---------------------------------------------------------------
    // Windows DPAPI
    // ---------------------------------------------------------------

    [SupportedOSPlatform("windows")]
    private static string? ProtectDpapi(string plaintext, byte[] context)
    {
        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            // The context is passed as extra entropy, so Unprotect must supply identical bytes.
            // CurrentUser scope means another Windows account cannot decrypt the value.
            var encrypted = ProtectedData.Protect(plainBytes, context, DataProtectionScope.CurrentUser);
            return DpapiPrefix + Convert.ToBase64String(encrypted);
        }
        catch
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? UnprotectDpapi(string base64, byte[] context)
    {
        try
        {
            var cipherBytes = Convert.FromBase64String(base64);
            var plainBytes = ProtectedData.Unprotect(cipherBytes, context, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // AES-256-GCM
    // ---------------------------------------------------------------

    private static string? ProtectAes(string plaintext, byte[] context)
    {
        try
        {
            var key = GetOrCreateKey();
            if (key is null)
            {
                return null;
            }

            // A fresh random nonce is drawn on every call, so encrypting the same secret twice
            // gives different output.
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var plain = Encoding.UTF8.GetBytes(plaintext);
            var cipher = new byte[plain.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];

            using var aesGcm = new AesGcm(key, tag.Length);
            // The context is bound as associated data. The same context bytes must be passed to
            // Unprotect, or decryption fails and null is returned.
            aesGcm.Encrypt(nonce, plain, cipher, tag, context);

            // Layout is nonce | tag | ciphertext, and UnprotectAes slices in the same order. With
            // a 12-byte nonce and a 16-byte tag, a 5-byte UTF-8 secret gives 33 bytes, which is 44
            // Base64 characters.
            var combined = new byte[nonce.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, combined, nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, combined, nonce.Length + tag.Length, cipher.Length);

            return EncPrefix + Convert.ToBase64String(combined);
        }
        catch
        {
            return null;
        }
    }

    private static string? UnprotectAes(string base64, byte[] context)
    {
        try
        {
            var key = GetOrCreateKey();
            if (key is null)
            {
                return null;
            }

            var combined = Convert.FromBase64String(base64);

            var nonceSize = AesGcm.NonceByteSizes.MaxSize;
            var tagSize = AesGcm.TagByteSizes.MaxSize;

            // At least nonce plus tag (28 bytes) is needed to slice. Anything shorter cannot be a
            // value produced by ProtectAes.
            if (combined.Length < nonceSize + tagSize)
            {
                return null;
            }

            var nonce = combined.AsSpan(0, nonceSize);
            var tag = combined.AsSpan(nonceSize, tagSize);
            var cipher = combined.AsSpan(nonceSize + tagSize);
            var plain = new byte[cipher.Length];

            using var aesGcm = new AesGcm(key, tagSize);
            // A wrong key, wrong context or altered bytes throws here. The catch below turns that
            // into null.
            aesGcm.Decrypt(nonce, cipher, tag, plain, context);

            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the 256-bit AES key stored in the app data directory.
    /// Creates the file with 0600 permissions on first use.
    /// </summary>
    private static byte[]? GetOrCreateKey()
    {
        // This fast path reads the field without the lock. The field is assigned only once a
        // complete key exists, and the lock below makes sure only one caller creates the file.
        var cached = _cachedKey;
        if (cached is not null)
        {
            return cached;
        }

        lock (KeyLock)
        {
            if (_cachedKey is not null)
            {
                return _cachedKey;
            }

            try
            {
                var keyPath = GetKeyFilePath();
                var dir = Path.GetDirectoryName(keyPath)!;
                Directory.CreateDirectory(dir);

                byte[] key;
                if (File.Exists(keyPath))
                {
                    key = File.ReadAllBytes(keyPath);
                    if (key.Length != KeySizeBytes)
                    {
                        key = CreateAndWriteKey(keyPath);
                    }
                }
                else
                {
                    key = CreateAndWriteKey(keyPath);
                }

                // The key is cached only on success. A failure returns null and is retried on the
                // next call.
                _cachedKey = key;
                return key;
            }
            catch
            {
                return null;
            }
        }
    }

    private static byte[] CreateAndWriteKey(string keyPath)
    {
        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);

        // Write via temp file then rename, so a partial write
        // does not leave a corrupt key file.
        var tempPath = keyPath + ".tmp";
        File.WriteAllBytes(tempPath, key);

        // Enforce file permissions on Unix. On Windows icacls would be
        // needed for the same guarantee, but AES fallback is only used
        // on non-Windows OSes.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Permissions are set on the temp file before the rename, so the key never sits at
                // its final path with wider default permissions.
                File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Best effort — some overlayfs/FUSE mounts may not support this.
            }
        }

        // Write is complete; replace any existing key file.
        if (File.Exists(keyPath))
        {
            // The existing file is deleted first because File.Move does not overwrite an existing
            // target in this overload.
            File.Delete(keyPath);
        }

        File.Move(tempPath, keyPath);
        return key;
    }

    private static string GetKeyFilePath()
    {
        var resolver = new ApplicationStoragePathResolver();
        var paths = resolver.ResolvePaths();
        return Path.Combine(paths.UserDataPath, KeyFileName);
    }
}
