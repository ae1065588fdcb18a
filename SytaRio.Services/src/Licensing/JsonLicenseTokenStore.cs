/*
 * Persists the license token and the client-side verification state in the user data directory.
 * The token is stored as trimmed plain text. The state record (product id, highest observed UTC
 * time, revoked license ids) is serialized to JSON and protected by SecretProtector before
 * writing. Readers return null instead of throwing on missing, unreadable or unusable data, while
 * SaveState throws on bad input. Both writes go through a temporary file that is then moved or
 * replaced over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SytaRio.Services.Licensing;

/// <summary>
/// 客户端验签状态：记录 maxSeenUtc / 已处理吊销事件游标，防回拨与重放。
/// </summary>
public sealed record LicenseClientState(
    string ProductId,
    DateTimeOffset MaxSeenUtc,
    IReadOnlyList<Guid> RevokedLicenseIds);

/// <summary>
/// Stores without state persistence can rely on the default members: LoadState yields null and
/// SaveState does nothing.
/// </summary>
public interface ILicenseTokenStore
{
    string? Load();
    void Save(string token);
    void Clear();

    /// <summary>验签状态（maxSeenUtc / 吊销游标）；不支持持久化状态的 store
    /// 返回 null。</summary>
    LicenseClientState? LoadState() => null;

    /// <summary>持久化验签状态；不支持的 store 静默跳过。</summary>
    void SaveState(LicenseClientState state)
    {
    }
}

/// <summary>
/// 许可 token 与验签状态的文件存储：token 以文本落盘，
/// 验签状态经 SecretProtector 保护后写入。
/// </summary>
public sealed class FileLicenseTokenStore : ILicenseTokenStore
{
    private const string FileName = "sytario.lic";
    private const string StateFileName = "sytario.lic.state";

    private readonly string _path;
    private readonly string _statePath;

    public FileLicenseTokenStore(string userDataPath)
    {
        Directory.CreateDirectory(userDataPath);
        _path = Path.Combine(userDataPath, FileName);
        _statePath = Path.Combine(userDataPath, StateFileName);
    }

    public string? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var text = File.ReadAllText(_path).Trim();
            // A file holding only whitespace counts as no token.
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    public void Save(string token)
    {
        // Writing to a side file first leaves the existing token intact if the write fails.
        // File.Replace needs the destination to exist, hence the Move branch for a first save.
        var tmp = _path + ".tmp";

        File.WriteAllText(tmp, token.Trim());
        if (File.Exists(_path))
        {
            File.Replace(tmp, _path, null);
        }
        else
        {
            File.Move(tmp, _path);
        }
    }

    // 状态文件（maxSeenUtc + 吊销游标）经 SecretProtector 保护后写入；
    // 未受保护或无法解密的状态文件不予采信。
    public LicenseClientState? LoadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return null;
            }

            var protectedState = File.ReadAllText(_statePath);
            // Only values carrying a dpapi: or enc: prefix are accepted, so plain JSON in the
            // state file is ignored.
            if (!IsProtected(protectedState))
            {
                return null;
            }

            var json = SecretProtector.Unprotect(protectedState, StateProtectionContext);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<LicenseClientState>(json);
            return state is not null && IsUsable(state) ? state : null;
        }
        catch
        {
            return null;
        }
    }

    public void SaveState(LicenseClientState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!IsUsable(state))
        {
            throw new ArgumentException("License client state is incomplete.", nameof(state));
        }

        var protectedState = SecretProtector.Protect(
            JsonSerializer.Serialize(state),
            StateProtectionContext);
        if (protectedState is null || !IsProtected(protectedState))
        {
            throw new CryptographicException("License client state could not be protected.");
        }

        // A unique temp name per call keeps concurrent saves from sharing one temp file. The
        // finally block removes any leftover when the move did not happen.
        var tmp = _statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, protectedState);
            File.Move(tmp, _statePath, overwrite: true);
        }
        finally
        {
            try
            {
                File.Delete(tmp);
            }
            catch
            {
            }
        }
    }

    private static bool IsProtected(string? value)
        => value is not null
           && (value.StartsWith("dpapi:", StringComparison.Ordinal)
               || value.StartsWith("enc:", StringComparison.Ordinal));

    /// <summary>
    /// Checked on both load and save, so a state with a blank product id, a default MaxSeenUtc or a
    /// null revocation list is never written and never returned.
    /// </summary>
    private static bool IsUsable(LicenseClientState state)
        => !string.IsNullOrWhiteSpace(state.ProductId)
           && state.MaxSeenUtc != default
           && state.RevokedLicenseIds is not null;

    /// <summary>
    /// Only the token file is removed; the state file stays in place.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Passed to both Protect and Unprotect. Changing it makes previously saved state unreadable,
    /// which LoadState reports as null.
    /// </summary>
    private static readonly byte[] StateProtectionContext =
        Encoding.UTF8.GetBytes("SytaRio.License.State.v1");
}
