/*
 * Builds the LicensingConfig used to reach the license service and verify signed tokens. It starts
 * from built-in production values and one embedded public key, then overlays a JSON file beside
 * the executable, then environment variables, so later sources win field by field. Public keys
 * live in one dictionary that the file step may add to or overwrite, and that dictionary is
 * attached to the result at the end. Environment variables cannot change keys, product code or key
 * id.
 */
using System.Text.Json;

namespace SytaRio.Services.Licensing;

/// <summary>
/// 许可服务接入配置加载：许可服务基础地址与验签公钥（多 key 形态，预留密钥轮换）。
/// <para>来源优先级：环境变量 &gt; 本地 sytario.licensing.json &gt; 下方内置默认值。</para>
/// 内置默认值本身就是上线可用的；想指向别处，用环境变量或本地配置（含
/// allowInsecureTls）。
/// </summary>
public static class LicensingConfigLoader
{
    /// <summary>本地配置文件名，存放于应用可执行文件同目录。</summary>
    public const string ConfigFileName = "sytario.licensing.json";

    private const string EnvBaseUrl = "SYTARIO_LICENSE_BASEURL";
    private const string EnvProductId = "SYTARIO_LICENSE_PRODUCT_ID";
    private const string EnvInsecureTls = "SYTARIO_LICENSE_INSECURE_TLS";
    private const string EnvPurchaseUrl = "SYTARIO_LICENSE_PURCHASE_URL";

    // 内置默认值 = 生产验签公钥 + 生产许可服务坐标。
    // 公钥公开安全（验签非保密）。
    private static readonly IReadOnlyDictionary<string, string> EmbeddedProductionKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["pk-2026-01"] = "4O0kFNfYUa/zMJRor0DShRc3lBUt8kQcU2M28hCBKcE=",
        };

    /// <summary>
    /// Reads the real base directory and process environment. The overload takes both as inputs so
    /// they can be substituted.
    /// </summary>
    public static LicensingConfig Load() =>
        Load(AppContext.BaseDirectory, Environment.GetEnvironmentVariable);

    public static LicensingConfig Load(string baseDirectory, Func<string, string?> env)
    {
        // A fresh copy per call, so file-supplied keys never alter the shared embedded dictionary.
        var keys = new Dictionary<string, string>(
            EmbeddedProductionKeys,
            StringComparer.Ordinal);

        var config = new LicensingConfig
        {
            ProductCode = "sytario",
            ProductId = "3284a412-04a1-4133-bd97-ad96f74eab1e",
            BaseUrl = "https://lic.vendor.example",
            KeyId = "pk-2026-01",
            AllowInsecureTls = false,
            PublicKeys = keys,
        };

        config = ApplyFile(config, keys, Path.Combine(baseDirectory, ConfigFileName));
        config = ApplyEnv(config, env);
        // Reattaches the merged dictionary, because ApplyFile mutates it in place rather than
        // returning it.
        config = config with { PublicKeys = keys };
        return config;
    }

    private static LicensingConfig ApplyFile(
        LicensingConfig config,
        Dictionary<string, string> keys,
        string path)
    {
        // A missing file, a non-object root or malformed JSON leaves the config unchanged. Only
        // JsonException is caught, so I/O errors from opening the file propagate.
        if (!File.Exists(path))
        {
            return config;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return config;
            }

            var root = doc.RootElement;
            // 兼容两种结构：顶层平铺，或包在 "licensing" 对象里。
            var section = root.TryGetProperty("licensing", out var nested)
                       && nested.ValueKind == JsonValueKind.Object
                ? nested
                : root;

            // 坐标/安全项：本地文件可改（便于排障/自托管）。
            var productCode = GetString(section, "productCode") ?? config.ProductCode;
            // Each field keeps its current value unless the file supplies a non-blank string, or a
            // real JSON boolean for allowInsecureTls. For example, "baseUrl": "  " or
            // "allowInsecureTls": "true" is ignored.
            var productId = GetString(section, "productId") ?? config.ProductId;
            var baseUrl = GetString(section, "baseUrl") ?? config.BaseUrl;
            var keyId = GetString(section, "keyId") ?? config.KeyId;
            var allowInsecureTls = GetBool(section, "allowInsecureTls") ?? config.AllowInsecureTls;
            var purchaseUrl = GetString(section, "purchaseUrl") ?? config.PurchaseUrl;

            // 公钥：追加/覆盖，合并进内置公钥集。
            if (section.TryGetProperty("publicKeys", out var publicKeys)
                && publicKeys.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in publicKeys.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(prop.Value.GetString()))
                    {
                        // Values are trimmed. A file key with the same id as an embedded key
                        // replaces it, and a repeated name in the same object lets the last one
                        // win.
                        keys[prop.Name] = prop.Value.GetString()!.Trim();
                    }
                }
            }

            return config with
            {
                ProductCode = productCode,
                ProductId = productId,
                BaseUrl = baseUrl,
                KeyId = keyId,
                AllowInsecureTls = allowInsecureTls,
                PurchaseUrl = purchaseUrl,
            };
        }
        catch (JsonException)
        {
            return config;
        }
    }

    /// <summary>
    /// Only base URL, product id, the insecure-TLS flag and purchase URL come from the environment.
    /// Blank values keep the file or built-in value, and an unparseable flag such as "maybe" is
    /// ignored.
    /// </summary>
    private static LicensingConfig ApplyEnv(LicensingConfig config, Func<string, string?> env)
    {
        var baseUrl = env(EnvBaseUrl);
        var productId = env(EnvProductId);
        var insecure = env(EnvInsecureTls);
        var purchase = env(EnvPurchaseUrl);

        return config with
        {
            BaseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? config.BaseUrl
                : baseUrl.Trim(),
            ProductId = string.IsNullOrWhiteSpace(productId) ? config.ProductId : productId.Trim(),
            AllowInsecureTls = TryParseBool(insecure, out var flag) ? flag : config.AllowInsecureTls,
            PurchaseUrl = string.IsNullOrWhiteSpace(purchase) ? config.PurchaseUrl : purchase.Trim(),
        };
    }

    /// <summary>
    /// Returns the trimmed string, or null for absent, non-string or blank values, so callers fall
    /// back with ??.
    /// </summary>
    private static string? GetString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;

    private static bool? GetBool(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out var v)
            && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False))
        {
            return v.GetBoolean();
        }

        return null;
    }

    // 宽松解析：true/false（大小写不敏感）、1/0、yes/no、on/off
    private static bool TryParseBool(string? raw, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Trim();
        // bool.TryParse accepts true/false in any case. The extra words are matched
        // case-sensitively after trimming, so "YES" returns false and the caller keeps its current
        // setting.
        if (bool.TryParse(raw, out value))
        {
            return true;
        }

        if (raw is "1" or "yes" or "on")
        {
            value = true;
            return true;
        }

        if (raw is "0" or "no" or "off")
        {
            value = false;
            return true;
        }

        return false;
    }
}
