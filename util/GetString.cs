/*
 * Turns any object into text with a default and an optional cut.
 */
namespace GarsaNex.Util;

/// 取对象的文本
public static class GetString
{
    /// 值为空时取默认值；length 大于 0 时截到该长度
    public static string FromObject(object? value, string defaultValue, int length)
    {
        var text = value?.ToString() ?? defaultValue;
        // With length 3, "abcdef" becomes "abc"; a length of 0 or below leaves the text whole.
        return length > 0 && text.Length > length ? text[..length] : text;
    }
}
