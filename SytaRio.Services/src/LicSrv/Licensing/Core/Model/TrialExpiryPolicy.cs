namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// 试用期过期策略常量。
/// </summary>
public static class TrialExpiryPolicy
{
    /// <summary>
    /// 核心功能继续可用，付费功能锁定。
    /// </summary>
    public const string Core = "core";

    /// <summary>
    /// 全应用锁定。
    /// </summary>
    public const string Lock = "lock";
}
