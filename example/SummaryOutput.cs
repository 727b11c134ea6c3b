/*
 * Typed result that the Summary step's JSON answer is parsed into, with its text field in Text.
 */
using GarsaNex.Utility.Insight.Step;

namespace Example;

/// 摘要步骤的输出
public sealed class SummaryOutput : InsightStepOutput
{
    public string Text { get; set; } = "";
}
