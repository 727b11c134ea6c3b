namespace GarsaNex.Utility.Insight.Step;

/// 直通调用载体
internal sealed record InsightDirectCall(string SkillCode, InsightContext Context, string InputJson);
