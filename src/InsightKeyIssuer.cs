/*
 * Extension checks for well-formed insight or step keys. Null input, a wrong length, a wrong
 * prefix, or any lowercase or symbol character after the prefix all fail.
 */
namespace GarsaNex.Utility.Insight;

/// 键格式解析：洞察标识以 IKr 开头、步骤标识以 IKs 开头，共 28 位，前缀后为大写字母或数字
public static class InsightKeyIssuer
{
    public static bool IsInsightId(this string? id) => IsKey(id, "IKr");

    public static bool IsStepId(this string? id) => IsKey(id, "IKs");

    private static bool IsKey(string? id, string prefix) =>
        id is { Length: 28 } && id.StartsWith(prefix) && id[3..].All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z');
}
