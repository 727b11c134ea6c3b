/*
 * Test skill Echo. ProcessAsync runs one step whose only user message is "echo " plus the business
 * key, so key q1 is answered with "echo q1". The static Seen map is shared by every host and test
 * and records what each path did: a hold key maps to "started", a saved result to "saved", and an
 * insight id to the status MarkFailed got.
 */
using System.Collections.Concurrent;
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Tests;

/// 测试用技能：以一个步骤回显业务键；fail 开头的键处理失败，hold 开头的键等到取消
public sealed class EchoSkillHandler(IInsightStepClient steps) : InsightSkillHandler<string>
{
    public static readonly ConcurrentDictionary<string, string> Seen = new();

    public override string SkillCode => "Echo";

    protected override async Task<string> ProcessAsync(string insightId, string businessKey, CancellationToken ct)
    {
        if (businessKey.StartsWith("hold"))
        {
            Seen[businessKey] = "started";
            // The delay only ends by throwing on cancellation, so a hold key never reaches the
            // step call; this keeps a skill running when a host stops.
            await Task.Delay(Timeout.Infinite, ct);
        }
        var call = await steps.ExecuteAsync(new InsightStepRequest { InsightId = insightId, Messages = [new(PromptRole.User, "echo " + businessKey)] }, ct);
        // A fail key throws only after its step has run, so that failed insight still has one step
        // recorded.
        return businessKey.StartsWith("fail") ? throw new InvalidOperationException("处理失败") : call.Value;
    }

    protected override Task SaveAsync(string result, CancellationToken ct)
    {
        Seen[result] = "saved";
        return Task.CompletedTask;
    }

    protected override void MarkFailed(string businessKey, string insightId, InsightStatus status) => Seen[insightId] = status.ToString();
}
