/*
 * Returns the trimmed text of the first matching tag pair, allowing whitespace inside the angle
 * brackets. The lazy match ends at the first closing tag, so with nested same-name tags the inner
 * one closes the section.
 */
using System.Text.RegularExpressions;

namespace GarsaNex.Utility.Insight;

/// <summary>
/// 按标签取提示词中的分节内容
/// </summary>
public static class PromptExtensions
{
    /// 取 &lt;tag&gt;…&lt;/tag&gt; 之间的内文（不区分大小写）；未找到时返回空串
    public static string GetPromptSection(this string source, string tag)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(tag)) return "";
        var pattern = $@"<\s*{Regex.Escape(tag)}\s*>([\s\S]*?)<\s*/\s*{Regex.Escape(tag)}\s*>";
        var match = Regex.Match(source, pattern, RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }
}
