namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// 硬件绑定模式。
/// </summary>
public static class HwBindingMode
{
    /// <summary>
    /// 模糊绑定：Machine GUID 为权威，尺寸/MAC/主板后备指纹容差匹配。
    /// </summary>
    public const string Fuzzy = "fuzzy";

    /// <summary>
    /// 严格绑定：任一组件指纹不匹配即视为不匹配。
    /// </summary>
    public const string Strict = "strict";

    /// <summary>
    /// 不绑定：仅校验签名/有效期/策略，任何机器可用。
    /// </summary>
    public const string None = "none";
}
