/*
 * Runs the Insight client end to end. It starts a host with the Insight services and this
 * assembly's skill handlers, then queues one Summary insight per command-line argument. It polls
 * each insight until it stops running and prints its status and output. It then makes one direct
 * Summary call and prints metrics for every insight id produced.
 */
using Example;
using GarsaNex.Utility.Insight;
using GarsaNex.Utility.Insight.Skill;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder();
builder.Services.AddInsight(builder.Configuration).AddInsightSkills(typeof(SummaryHandler).Assembly);
using var host = builder.Build();
await host.StartAsync();

var client = host.Services.GetRequiredService<IInsightSkillClient>();
using var scope = host.Services.CreateScope();
var ids = await scope.ServiceProvider.GetRequiredService<SummaryHandler>().SubmitAsync(client, new InsightContext { Identity = "example" }, [.. args]);
foreach (var id in ids)
{
    var lifecycle = await InsightLifecycleReader.GetAsync(id);
    // The loop always ends because the lifecycle folds stale states into final ones. A WAITING
    // insight stamped 5 minutes ago reads as FAILURE, and a PROCESSING one stamped 61 minutes ago
    // reads as TIMEOUT.
    while (lifecycle.IsRunning)
    {
        await Task.Delay(200);
        lifecycle = await InsightLifecycleReader.GetAsync(id);
    }
    Console.WriteLine($"{lifecycle.BusinessKey} {id} {lifecycle.Status} {await InsightLogHelper.GetSkillOutputAsync(id)}");
}

// With an empty insight id the call creates its own insight and writes the id back into request,
// so request.InsightId can be printed afterwards.
var request = SummaryHandler.Ask("", "direct");
var direct = await client.InvokeAsync<SummaryOutput, string>("Summary", new { Text = "direct" }, new InsightContext { BusinessKey = "direct" }, request, output => output.Text);
Console.WriteLine($"direct {request.InsightId} {direct.Value}");

foreach (var metrics in await InsightLogHelper.GetMetricsListAsync([.. ids, request.InsightId]))
{
    Console.WriteLine($"{metrics.InsightId} steps {metrics.StepCount} engines {metrics.EngineNames} cost {metrics.TotalCost}");
}
await host.StopAsync();
