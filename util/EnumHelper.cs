namespace GarsaNex.Util;

/// 按成员名取枚举值
public static class EnumHelper
{
    /// 文本为空或不是成员名（数字不算）时返回 null
    public static TEnum? GetEnum<TEnum>(string text, bool ignoreCase) where TEnum : struct, Enum =>
        Enum.GetNames<TEnum>().Any(name => string.Equals(name, text, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            ? Enum.Parse<TEnum>(text, ignoreCase)
            : null;
}
