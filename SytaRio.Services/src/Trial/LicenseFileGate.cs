/*
 * Answers whether a valid signed license file exists, trying candidate paths in order and stopping
 * at the first file that verifies. The answer is computed once per instance and cached, so a file
 * added or removed later is not seen by that instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services.Trial;

/// <summary>
/// Verifies a small signed local license file (<c>license.ickey</c>) when pinned. OSS builds leave
/// <see cref="PublicKeySpkiBase64"/> empty, which short-circuits every call.
/// </summary>
public sealed class LicenseFileGate : ILicenseGate
{
    private const string PublicKeySpkiBase64 = "";

    private readonly IReadOnlyList<string> candidatePaths;
    /// <summary>
    /// Null until the first IsLicensed call, then fixed for the life of the instance.
    /// </summary>
    private bool? cached;

    public LicenseFileGate(IEnumerable<string> candidatePaths)
    {
        this.candidatePaths = candidatePaths.ToList();
    }

    /// <summary>
    /// Default resolution: the per-user application data folder (or <paramref name="perUserDirectory"/>),
    /// then the app base directory.
    /// </summary>
    public static LicenseFileGate CreateDefault(string? perUserDirectory = null)
    {
        var paths = new List<string>();
        // The per-user path is added first, so a license there is checked before one next to the
        // executable.
        string baseDir = perUserDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SytaRio");
        paths.Add(Path.Combine(baseDir, "license.ickey"));
        try
        {
            paths.Add(Path.Combine(AppContext.BaseDirectory, "license.ickey"));
        }
        catch
        {
            // best effort only
        }
        return new LicenseFileGate(paths);
    }

    public bool IsLicensed()
    {
        cached ??= Evaluate();
        return cached.Value;
    }

    private bool Evaluate()
    {
        // With a blank key constant every call returns false without touching the file system.
        if (string.IsNullOrWhiteSpace(PublicKeySpkiBase64))
            return false;

        foreach (string path in candidatePaths)
        {
            try
            {
                // A missing, unreadable or failing file only moves on to the next candidate.
                if (!File.Exists(path))
                    continue;
                if (Verify(File.ReadAllBytes(path)))
                    return true;
            }
            catch
            {
                // treat as unlicensed
            }
        }
        return false;
    }

    private static bool Verify(byte[] fileBytes)
    {
        try
        {
            LicenseDoc? doc = JsonSerializer.Deserialize<LicenseDoc>(fileBytes);
            if (doc is null || string.IsNullOrWhiteSpace(doc.sig))
                return false;
            // A null expiry means the license never expires; a past expiry rejects the file before
            // the signature is checked.
            if (doc.expiresUtc is not null && doc.expiresUtc.Value < DateTime.UtcNow)
                return false;

            // The signature must cover exactly this text: the user, a pipe, then the expiry in
            // round-trip "O" format, or nothing after the pipe when expiry is null.
            byte[] payload = Encoding.UTF8.GetBytes($"{doc.user}|{doc.expiresUtc:O}");
            byte[] sig = Convert.FromBase64String(doc.sig);

            using RSA rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpkiBase64), out _);
            return rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Property names stay lowercase to match the JSON keys, since the default deserializer
    /// compares names case-sensitively.
    /// </summary>
    private sealed class LicenseDoc
    {
        public string? user { get; set; }
        public DateTime? expiresUtc { get; set; }
        public string? sig { get; set; }
    }
}
