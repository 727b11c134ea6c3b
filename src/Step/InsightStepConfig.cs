/*
 * Mutable step settings for prompts, engine and effort; effort defaults to HIGH and the strings
 * default to empty.
 */
namespace GarsaNex.Utility.Insight.Step;

/// 步骤配置
public sealed class InsightStepConfig
{
    public string StepCode { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    public string ContentPrompt { get; set; } = "";
    public string Engine { get; set; } = "";
    public InsightEffort Effort { get; set; } = InsightEffort.HIGH;
}
