namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// 许可证类型常量。
/// </summary>
public static class LicenseType
{
    /// <summary>
    /// 有期限许可，到期后无法继续使用。
    /// </summary>
    public const string Term = "term";

    /// <summary>
    /// 一次性许可，无过期时间。
    /// </summary>
    public const string Perpetual = "perpetual";

    /// <summary>
    /// 试用许可，通常包含开始/结束时间并受过期策略控制。
    /// </summary>
    public const string Trial = "trial";

    /// <summary>
    /// NFR (Not For Resale) 许可，通常用于测试或展示。
    /// </summary>
    public const string Nfr = "nfr";

    /// <summary>
    /// Beta 测试许可。
    /// </summary>
    public const string Beta = "beta";

    /// <summary>
    /// 体积/批量授权许可。
    /// </summary>
    public const string Volume = "volume";
}
