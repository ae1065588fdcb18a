namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// 吊销检查策略常量。
/// </summary>
public static class RevocationCheck
{
    /// <summary>
    /// 可选：优先检查吊销状态，但不可达时不阻断。
    /// </summary>
    public const string Optional = "optional";

    /// <summary>
    /// 强制：必须检查吊销状态，不可达时拒绝授权（不推荐给普通用户）。
    /// </summary>
    public const string Required = "required";
}
