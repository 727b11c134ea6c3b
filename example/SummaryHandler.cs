/*
 * ProcessAsync runs one Summary step for the given insight and business key and returns the step's
 * parsed SummaryOutput. Ask builds that request, and Program also uses it for a direct call with
 * an empty insight id.
 */
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;

namespace Example;

/// 摘要技能：为每个业务键跑一个 Summary 步骤
public sealed class SummaryHandler(IInsightStepClient steps) : InsightSkillHandler<SummaryOutput>
{
    public override string SkillCode => "Summary";

    protected override async Task<SummaryOutput> ProcessAsync(string insightId, string businessKey, CancellationToken ct) =>
        (await steps.ExecuteAsync<SummaryOutput>(Ask(insightId, businessKey), ct)).Value;

    /// 替身服务端以用户消息作答，所以这里直接写出期望的 JSON
    public static InsightStepRequest Ask(string insightId, string businessKey) => new()
    {
        InsightId = insightId,
        StepCode = "Summary",
        Messages = [new(PromptRole.User, $"{{\"text\": \"summary of {businessKey}\"}}")]
    };
}
