/*
 * Tests skill submission through IInsightSkillClient and EchoSkillHandler. They cover the service
 * registrations, queued runs ending in SUCCESS or FAILURE, unqueued and empty submissions, and a
 * host stop interrupting a running skill. They also cover direct InvokeAsync calls that write
 * their own end status. Results are read back through the static log helpers and
 * EchoSkillHandler.Seen.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Tests;

[Collection("Insight")]
public sealed class SkillTests(InsightFixture fixture)
{
    private IInsightSkillClient Client => fixture.Services.GetRequiredService<IInsightSkillClient>();

    [Fact]
    public void AddInsightRegistersQueueClientsAndHandlers()
    {
        Assert.Contains(fixture.Services.GetServices<IHostedService>(), service => service.GetType().Name == "InsightQueue");
        Assert.NotNull(fixture.Services.GetService<IInsightStepClient>());
        using var scope = fixture.Services.CreateScope();
        Assert.NotNull(scope.ServiceProvider.GetService<EchoSkillHandler>());
    }

    [Fact]
    public async Task QueuedSkillEndsSuccessOrFailure()
    {
        var completed = new ConcurrentDictionary<string, string>();
        // The assignment inside Task.FromResult both records the status and yields a finished
        // task.
        var context = new InsightContext { Identity = "test", OnCompleted = (id, status, _) => Task.FromResult(completed[id] = status) };
        using var scope = fixture.Services.CreateScope();
        var ids = await scope.ServiceProvider.GetRequiredService<EchoSkillHandler>().SubmitAsync(Client, context, ["q1", "q2", "fail1"]);
        // Gives the three queued keys up to about 10 seconds to report completion.
        await InsightFixture.Until(() => completed.Count == 3);

        // ids follow the order of the submitted keys. fail1 ends FAILURE because its handler
        // throws after its step.
        Assert.Equal(["SUCCESS", "SUCCESS", "FAILURE"], ids.Select(id => completed[id]));
        foreach (var (id, key) in ids.Zip(["q1", "q2"]))
        {
            var log = await InsightLogHelper.GetSkillAsync(id);
            Assert.Equal((key, "SUCCESS"), (log.BusinessKey, log.InsightStatus));
            // A queued insight is created WAITING with no start stamp, so a non-empty StartStamp
            // shows the run moved it to PROCESSING on the server.
            Assert.NotEqual("", log.StartStamp);
            Assert.Equal("echo " + key, await InsightLogHelper.GetSkillOutputAsync(id));
            // Seen is keyed by the saved result ("echo q1" for q1), since SaveAsync only gets the
            // result.
            Assert.Equal("saved", EchoSkillHandler.Seen["echo " + key]);
        }
        // The handler's exception message becomes the insight's Exception, and MarkFailed received
        // FAILURE for that insight id.
        Assert.Equal("处理失败", (await InsightLogHelper.GetSkillAsync(ids[2])).Exception);
        Assert.Equal("FAILURE", EchoSkillHandler.Seen[ids[2]]);
    }

    [Fact]
    public async Task UnqueuedOrEmptySubmissionRunsNothing()
    {
        // No keys gives no ids.
        Assert.Empty(await Client.SubmitAsync<string>("Echo", new InsightContext(), [], null, null));
        var marked = new List<InsightStatus>();
        // queue: false only submits. After 300 ms the insight is still WAITING, and the mark
        // callback was called once, with WAITING.
        var ids = await Client.SubmitAsync<string>("Echo", new InsightContext(), ["w1"], null, null, (_, _, status) => marked.Add(status), queue: false);
        await Task.Delay(300);
        Assert.Equal("WAITING", (await InsightLifecycleReader.GetAsync(ids[0])).Status);
        Assert.Equal([InsightStatus.WAITING], marked);
    }

    [Fact]
    public async Task HostStopInterruptsRunningSkill()
    {
        // A separate host, so stopping it leaves the shared fixture host running.
        var host = await fixture.StartHostAsync();
        using var scope = host.Services.CreateScope();
        var ids = await scope.ServiceProvider.GetRequiredService<EchoSkillHandler>()
            .SubmitAsync(host.Services.GetRequiredService<IInsightSkillClient>(), new InsightContext(), ["hold1"]);
        // Waiting for "started" puts the handler inside its endless delay when the host stops;
        // stopping cancels it and the insight ends INTERRUPT.
        await InsightFixture.Until(() => EchoSkillHandler.Seen.ContainsKey("hold1"));
        await host.StopAsync();
        host.Dispose();
        Assert.Equal("INTERRUPT", (await InsightLogHelper.GetSkillAsync(ids[0])).InsightStatus);
    }

    [Fact]
    public async Task DirectSkillWritesItsEnd()
    {
        // The request has no insight id, so InvokeAsync creates the insight and writes its id back
        // into request. The echoed JSON parses as TextOutput, and the mapping appends "!".
        var request = new InsightStepRequest { StepCode = "Summary", Messages = [new(PromptRole.User, "{\"text\": \"直调\"}")] };
        var result = await Client.InvokeAsync<TextOutput, string>("Direct", new { Text = "in" }, new InsightContext { BusinessKey = "d1" }, request, output => output.Text + "!");
        Assert.Equal("直调!", result.Value);
        var log = await InsightLogHelper.GetSkillAsync(request.InsightId);
        Assert.Equal(("d1", "SUCCESS"), (log.BusinessKey, log.InsightStatus));
        // The mapped value, not the raw step output, is stored as the skill output.
        Assert.Equal("直调!", await InsightLogHelper.GetSkillOutputAsync(request.InsightId));

        // With only a system message the model call fails. The message puts the inner error in
        // full-width brackets and carries the id of the insight created for the call, which ends
        // FAILURE.
        var failing = new InsightStepRequest { Messages = [new(PromptRole.System, "没有提问")] };
        var ex = await Assert.ThrowsAsync<InsightException>(() => Client.InvokeAsync<TextOutput, string>("Direct", new { }, new InsightContext(), failing, output => output.Text));
        Assert.Contains("模型调用失败（没有用户消息）", ex.Message);
        Assert.True(ex.InsightId.IsInsightId());
        Assert.Equal("FAILURE", (await InsightLifecycleReader.GetAsync(ex.InsightId)).Status);

        // The mapping delegate cancels and throws, so the call ends with an
        // OperationCanceledException or a subclass. The insight is then marked INTERRUPT rather
        // than FAILURE.
        using var cts = new CancellationTokenSource();
        var canceled = new InsightStepRequest { Messages = [new(PromptRole.User, "{\"text\": \"x\"}")] };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client.InvokeAsync<TextOutput, string>("Direct", new { }, new InsightContext(), canceled, _ =>
        {
            cts.Cancel();
            cts.Token.ThrowIfCancellationRequested();
            return "";
        }, cts.Token));
        Assert.Equal("INTERRUPT", (await InsightLifecycleReader.GetAsync(canceled.InsightId)).Status);
    }
}
