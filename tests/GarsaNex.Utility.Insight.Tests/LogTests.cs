/*
 * Tests the static log and lifecycle helpers against the shared server. They cover when a saved
 * skill input is sent, how id lists are cleaned before a query, how latest and unknown insights
 * read, and how service and configuration errors surface. ServiceErrorsCarryTheirMessage
 * reconfigures the static API for a moment and restores it in finally.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Tests;

[Collection("Insight")]
public sealed class LogTests(InsightFixture fixture)
{
    /// <summary>
    /// Has the insight id format but is never created on the server, so lookups reach the server
    /// and find nothing.
    /// </summary>
    private const string UnknownId = "IKrAAAAAAAAAAAAAAAAAAAAAAAAA";

    /// <summary>
    /// Runs one Summary step on an existing insight with engine e1 and effort LOW, the values the
    /// metrics test reads back. The insight stays WAITING afterwards.
    /// </summary>
    private Task<InsightStepResult<string>> StepAsync(string insightId) =>
        fixture.Services.GetRequiredService<IInsightStepClient>().ExecuteAsync(new InsightStepRequest
        {
            InsightId = insightId, StepCode = "Summary", Engine = "e1", Effort = InsightEffort.LOW, Messages = [new(PromptRole.User, "x")]
        });

    [Fact]
    public async Task SkillInputGoesWithFirstStepOrFinish()
    {
        var id = await fixture.NewInsightAsync("i1");
        // SaveSkillInput only keeps the input; it reaches the server with the next step call on
        // that insight, serialized with camel-case names.
        InsightLogHelper.SaveSkillInput(id, new { Text = "step" });
        await StepAsync(id);
        Assert.Equal("{\"text\":\"step\"}", fixture.Record(id).InputJson);

        // This case makes no step call, so the input saved inside the process delegate can only
        // reach the server when the skill finishes.
        var done = new TaskCompletionSource();
        var context = new InsightContext { OnCompleted = (_, _, _) => Task.Run(done.SetResult) };
        var ids = await fixture.Services.GetRequiredService<IInsightSkillClient>().SubmitAsync<string>("Input", context, ["i2"], (insightId, key, _) =>
        {
            InsightLogHelper.SaveSkillInput(insightId, new { Text = key });
            return Task.FromResult("out " + key);
        }, (_, _) => Task.CompletedTask);
        // Waits for OnCompleted with a 10 second limit, so a completion that never arrives fails
        // the test.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("{\"text\":\"i2\"}", fixture.Record(ids[0]).InputJson);
        Assert.Equal("out i2", await InsightLogHelper.GetSkillOutputAsync(ids[0]));
    }

    [Fact]
    public async Task LogsAndMetricsAskValidIdsOnce()
    {
        var (a, b) = (await fixture.NewInsightAsync("l1"), await fixture.NewInsightAsync("l2"));
        await StepAsync(a);
        var log = await InsightLogHelper.GetSkillAsync(a);
        Assert.Equal(("Step", "l1", "WAITING"), (log.SkillCode, log.BusinessKey, log.InsightStatus));
        // A malformed id gives an empty log instead of an exception.
        Assert.Equal("", (await InsightLogHelper.GetSkillAsync("IKr-bad")).InsightId);
        // The server answers one entry per held id, repeats included. Getting [a, b] from [a,
        // "bad", b, a] therefore shows the helper dropped the malformed id and the repeat before
        // asking.
        Assert.Equal([a, b], (await InsightLogHelper.GetSkillListAsync([a, "bad", b, a])).Select(item => item.InsightId));
        // The repeated a and "bad" likewise leave one metrics entry. TotalCost is the request and
        // answer lengths times the server's Summary price, divided by 1000, so it is positive only
        // with a positive price.
        var metrics = Assert.Single(await InsightLogHelper.GetMetricsListAsync([a, a, "bad"]));
        Assert.Equal((a, 1, "e1", "LOW"), (metrics.InsightId, metrics.StepCount, metrics.EngineNames, metrics.Efforts));
        Assert.True(metrics.TotalCost > 0);
    }

    [Fact]
    public async Task LifecycleReaderFindsLatestAndUnknown()
    {
        var first = await fixture.NewInsightAsync("c1");
        // Two insights for the same skill and key, so GetLatestAsync must return the newer one.
        var second = await fixture.NewInsightAsync("c1");
        var lifecycle = await InsightLifecycleReader.GetAsync(first);
        Assert.Equal(("c1", first, "WAITING", true), (lifecycle.BusinessKey, lifecycle.InsightId, lifecycle.Status, lifecycle.IsRunning));
        Assert.Equal(second, (await InsightLifecycleReader.GetLatestAsync("Step", "c1")).InsightId);
        // With no insight for the key the lifecycle is empty and not running; an unknown id reads
        // as FAILURE.
        var none = await InsightLifecycleReader.GetLatestAsync("Step", "nobody");
        Assert.Equal(("", false), (none.InsightId, none.IsRunning));
        var unknown = await InsightLifecycleReader.GetAsync(UnknownId);
        Assert.Equal((UnknownId, "FAILURE", false), (unknown.InsightId, unknown.Status, unknown.IsRunning));
    }

    [Fact]
    public async Task ServiceErrorsCarryTheirMessage()
    {
        var ex = await Assert.ThrowsAsync<InsightException>(() => InsightStepHelper.GetConfigAsync("Nope", false));
        // Service errors are wrapped with the API path ahead of the server's own message.
        Assert.Equal("Insight API Step/GetConfig/Nope 失败：未知步骤：Nope", ex.Message);

        // AddInsight on a throwaway collection still reconfigures the static API, here with empty
        // settings, so the calls below run unconfigured. The finally block repeats it with the
        // fixture's settings so later tests in the collection are not left unconfigured.
        new ServiceCollection().AddInsight(new ConfigurationBuilder().Build());
        try
        {
            // The configuration error still carries the id it was asked about.
            var unconfigured = await Assert.ThrowsAsync<InsightException>(() => InsightLogHelper.GetSkillAsync(UnknownId));
            Assert.Contains("未配置", unconfigured.Message);
            Assert.Equal(UnknownId, unconfigured.InsightId);
            // Malformed ids are dropped before any request, so this returns empty without touching
            // the missing configuration.
            Assert.Empty(await InsightLogHelper.GetMetricsListAsync(["bad", "bad"]));
        }
        finally
        {
            new ServiceCollection().AddInsight(fixture.Configuration);
        }
    }
}
