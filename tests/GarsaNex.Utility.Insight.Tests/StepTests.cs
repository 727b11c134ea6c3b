/*
 * Tests IInsightStepClient against the echoing server: a text step on an existing insight, typed
 * steps whose answer is cleaned, repaired or rejected, and GetConfig checks. Ask builds a request
 * with a single user message, which the server answers word for word.
 */
using Microsoft.Extensions.DependencyInjection;
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Tests;

[Collection("Insight")]
public sealed class StepTests(InsightFixture fixture)
{
    private IInsightStepClient Steps => fixture.Services.GetRequiredService<IInsightStepClient>();

    private static InsightStepRequest Ask(string insightId, string question) =>
        new() { InsightId = insightId, Messages = [new(PromptRole.User, question)] };

    [Fact]
    public async Task TextStepAnswersOnItsInsight()
    {
        // The step gets an IKs id and a response stamp, and its value is the question echoed back.
        var call = await Steps.ExecuteAsync(Ask(await fixture.NewInsightAsync("t1"), "你好"));
        Assert.True(call.StepId.IsStepId());
        Assert.NotEqual("", call.ResponseStamp);
        Assert.Equal("你好", call.Value);
        // A step needs an insight id; without one it throws and the exception's InsightId is
        // empty.
        var ex = await Assert.ThrowsAsync<InsightException>(() => Steps.ExecuteAsync(Ask("", "你好")));
        Assert.Equal("", ex.InsightId);
    }

    [Fact]
    public async Task TypedStepCleansThenRepairs()
    {
        var id = await fixture.NewInsightAsync("t2");
        // Leading prose, a fenced json block and a trailing comma are all stripped before parsing.
        var parsed = await Steps.ExecuteAsync<TextOutput>(Ask(id, "结果如下：\n```json\n{\"text\": \"好\",}\n```"));
        Assert.Equal("好", parsed.Value.Text);

        // JSON that still fails to parse gets one repair step, and the call throws anyway. That
        // gives three steps on the insight: EngineNames lists the direct calls' engine first, then
        // the JsonRepair step's engine.
        await Assert.ThrowsAsync<InsightException>(() => Steps.ExecuteAsync<TextOutput>(Ask(id, "{\"text\": }")));
        var metrics = (await InsightLogHelper.GetMetricsListAsync([id]))[0];
        Assert.Equal((3, "DEEPSEEK,deepseek-chat"), (metrics.StepCount, metrics.EngineNames));
        // 替身模型回显提示，修复结果即提示里的结构示例：字典应为对象
        var repaired = await Steps.ExecuteAsync<TextOutput>(Ask(id, "[\"标签\"]"));
        Assert.Equal("string", repaired.Value.Tags["string"]);

        // An answer with no JSON at all is not sent for repair; the message says so and carries
        // the insight id.
        var prose = await Assert.ThrowsAsync<InsightException>(() => Steps.ExecuteAsync<TextOutput>(Ask(id, "抱歉，无法回答")));
        Assert.Contains("跳过修复", prose.Message);
        Assert.Equal(id, prose.InsightId);
    }

    [Fact]
    public async Task StepConfigNeedsAKnownEffort()
    {
        // JsonRepair must have a content prompt with the {rawJson} placeholder, a system prompt,
        // and the expected engine with LOW effort.
        var config = await InsightStepHelper.GetConfigAsync("JsonRepair", true);
        Assert.Equal(("deepseek-chat", InsightEffort.LOW), (config.Engine, config.Effort));
        Assert.Contains("{rawJson}", config.ContentPrompt);
        Assert.NotEqual("", config.SystemPrompt);
        // The fixture gives these steps effort FAST, effort 1, and no effort; each is rejected
        // with a message ending in the step code.
        foreach (var stepCode in new[] { "Unknown", "Numbered", "Missing" })
        {
            var ex = await Assert.ThrowsAsync<InsightException>(() => InsightStepHelper.GetConfigAsync(stepCode, false));
            Assert.EndsWith("：" + stepCode, ex.Message);
        }
    }
}
