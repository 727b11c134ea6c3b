/*
 * Typed step output for tests; Tags is a dictionary, so a JSON array answer needs repair.
 */
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Tests;

/// 测试用强类型输出
public sealed class TextOutput : InsightStepOutput
{
    public string Text { get; set; } = "";
    public Dictionary<string, string> Tags { get; set; } = [];
}
