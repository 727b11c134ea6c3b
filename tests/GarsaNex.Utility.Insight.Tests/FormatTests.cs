/*
 * Checks pure helpers with no server: the id format check, prompt section extraction, and the
 * folding of stale lifecycle statuses.
 */
namespace GarsaNex.Utility.Insight.Tests;

public sealed class FormatTests
{
    /// <summary>
    /// A valid id is its prefix (IKr for insights, IKs for steps) plus exactly 25 upper-case
    /// letters or digits. One lower-case o, a 24-character tail, another prefix or null all fail.
    /// </summary>
    [Theory]
    [InlineData("IKr0123456789ABCDEFGHIJKLMNO", true, false)]
    [InlineData("IKs0123456789ABCDEFGHIJKLMNO", false, true)]
    [InlineData("IKr0123456789ABCDEFGHIJKLMNo", false, false)]
    [InlineData("IKr0123456789ABCDEFGHIJKLMN", false, false)]
    [InlineData("IKx0123456789ABCDEFGHIJKLMNO", false, false)]
    [InlineData(null, false, false)]
    public void KeysNeedPrefixAndTwentyFiveUpperCharacters(string? id, bool insight, bool step) =>
        Assert.Equal((insight, step), (id.IsInsightId(), id.IsStepId()));

    /// <summary>
    /// The expected section is the trimmed text of the first tag matched without regard to case.
    /// The tag name is taken literally even with +, and the closing tag may hold spaces. An
    /// unclosed tag or a blank tag name gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("前言<Role> 助手 </Role><role>第二</role>", "role", "助手")]
    [InlineData("<a+b>值</ a+b >", "a+b", "值")]
    [InlineData("<Role>未闭合", "Role", "")]
    [InlineData("<Role>x</Role>", " ", "")]
    public void PromptSectionTakesFirstTaggedText(string source, string tag, string expected) =>
        Assert.Equal(expected, source.GetPromptSection(tag));

    /// <summary>
    /// WAITING becomes FAILURE at 5 minutes but not at 3, and PROCESSING becomes TIMEOUT at 61
    /// minutes but not at 59. SUCCESS is unchanged after 10 minutes, and an empty stamp counts as
    /// expired.
    /// </summary>
    [Theory]
    [InlineData("WAITING", 5 * 60, "FAILURE")]
    [InlineData("WAITING", 3 * 60, "WAITING")]
    [InlineData("PROCESSING", 61, "TIMEOUT")]
    [InlineData("PROCESSING", 59, "PROCESSING")]
    [InlineData("SUCCESS", 10 * 60, "SUCCESS")]
    [InlineData("WAITING", null, "FAILURE")]
    public void LifecycleFoldsExpiredStatus(string status, int? minutesAgo, string expected)
    {
        var stamp = minutesAgo is { } minutes ? DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss") : "";
        var lifecycle = new InsightLifecycle("k", "id", status, stamp, "");
        // IsRunning is expected true only when the folded status is still WAITING or PROCESSING.
        Assert.Equal((expected, expected is "WAITING" or "PROCESSING"), (lifecycle.Status, lifecycle.IsRunning));
    }
}
