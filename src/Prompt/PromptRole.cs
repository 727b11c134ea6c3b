/*
 * Holds the lowercase role strings used in prompt messages.
 */
namespace GarsaNex.Utility.Insight.Prompt;

/// <summary>消息角色</summary>
public static class PromptRole
{
    public const string System = "system";
    public const string User = "user";
    public const string Assistant = "assistant";
}
