/*
 * Builds the human-readable version label by adding a formatted build stamp after the trimmed
 * version text. Describe calls FormatBuildStamp, which returns null for any stamp that is not a
 * valid 14-digit yyyyMMddHHmmss value, and in that case the label falls back to the version alone.
 */
using System;
using System.Globalization;

namespace SytaRio.Core.Models
{
    /// <summary>
    /// 人可读的版本标识，两个客户端共用同一种形式。
    ///
    /// 版本显示为「1.3.0.6 b240801-120000」—— 版本号之后跟着构建时间戳，
    /// 同一个版本号的不同构建也因此能区分开。
    /// </summary>
    public static class ApplicationUpdateVersionText
    {
        /// <summary>
        /// 完整的版本标识，例如「1.3.0.6 b240801-120000」。
        /// 构建时间戳缺失或格式不对时退化为纯版本号。
        /// </summary>
        public static string Describe(string version, long buildStamp)
        {
            var v = (version ?? string.Empty).Trim();
            var stamp = FormatBuildStamp(buildStamp, withSeconds: true);
            return stamp == null ? v : $"{v} b{stamp}";
        }

        /// <summary>
        /// SytaRio 的构建时间戳是 <c>yyyyMMddHHmmss</c>（14 位整数），
        /// 写成 <c>240801-120000</c> 或不带秒的 <c>240801-1200</c>。
        ///
        /// 解析失败返回 <c>null</c>，而不是抛异常 —— 时间戳是展示用的附加信息，
        /// 不能因为它格式异常就让整个版本标识显示不出来。
        /// </summary>
        public static string FormatBuildStamp(long buildStamp, bool withSeconds)
        {
            // Zero and negative stamps count as absent.
            if (buildStamp <= 0)
            {
                return null;
            }

            var text = buildStamp.ToString(CultureInfo.InvariantCulture);

            // The length check rejects values such as 2408011200 (10 digits) before parsing.
            // TryParseExact then rejects impossible dates such as month 13 or hour 25.
            if (text.Length == 14
                && DateTime.TryParseExact(
                    text,
                    "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed))
            {
                // The two-digit year drops the century, so 20240801120000 and 21240801120000 print
                // the same.
                return parsed.ToString(withSeconds ? "yyMMdd-HHmmss" : "yyMMdd-HHmm", CultureInfo.InvariantCulture);
            }

            return null;
        }
    }
}
