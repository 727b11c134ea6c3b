/*
 * Formats and parses timestamps in one fixed text form with the invariant culture, so the result
 * does not depend on the machine's locale.
 */
using System.Globalization;

namespace GarsaNex.Util;

/// 时间戳的文本格式：yyyy-MM-dd HH:mm:ss
public static class DateHelper
{
    private const string Format = "yyyy-MM-dd HH:mm:ss";

    public static string GetDateString(DateTime value) => value.ToString(Format, CultureInfo.InvariantCulture);

    /// 文本为空或无法解析时返回 fallback
    public static DateTime GetDateTime(string text, DateTime fallback) =>
        DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : fallback;
}
