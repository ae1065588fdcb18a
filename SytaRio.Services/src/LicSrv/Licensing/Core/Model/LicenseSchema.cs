namespace LicSrv.Licensing.Core.Model;

/// <summary>
/// 许可证协议版本常量。
/// </summary>
public static class LicenseSchema
{
    /// <summary>
    /// 本次许可证协议的当前版本。
    /// </summary>
    public const int Current = 1;
}
