/*
 * Shared fixture for the Insight test collection. It starts the in-memory Insight server from
 * Program.Build on a free loopback port and points the client settings at the address it bound. It
 * then starts one host with AddInsight and this assembly's skill handlers. Tests read server
 * records through Record, create WAITING insights with NewInsightAsync, and wait on background
 * work with Until; StartHostAsync gives a test its own host to stop.
 */
using System.Collections.Concurrent;
using InsightServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using GarsaNex.Utility.Insight.Skill;

namespace GarsaNex.Utility.Insight.Tests;

/// 在本进程 127.0.0.1 的空闲端口上起替身服务端，并按 AddInsight 接入一个已启动的 Host
public sealed class InsightFixture : IAsyncLifetime
{
    private WebApplication server = null!;
    private IHost host = null!;

    public IConfiguration Configuration { get; private set; } = null!;
    public IServiceProvider Services => host.Services;

    public async Task InitializeAsync()
    {
        // Port 0 lets the server pick a free port. The three extra settings add steps with effort
        // FAST, effort 1, or no effort, which StepConfigNeedsAKnownEffort expects GetConfig to
        // reject.
        server = Program.Build(["--urls", "http://127.0.0.1:0", "--Steps:Unknown:Effort=FAST", "--Steps:Numbered:Effort=1", "--Steps:Missing:Engine=none"]);
        await server.StartAsync();
        // server.Urls is read after StartAsync, so it holds the real bound address rather than
        // port 0.
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GarsaNex.Utility.Insight:Api:Url"] = server.Urls.First(),
            ["GarsaNex.Utility.Insight:Api:TerminalKey"] = "demo-terminal",
            ["GarsaNex.Utility.Insight:Api:TerminalSecret"] = "UFn+jfcivcPnqo21UT0yx6gI1+YngWjdn4AmbBg/3c7=",
            ["Encrypt"] = "demo-encrypt-key"
        }).Build();
        host = await StartHostAsync();
    }

    /// <summary>
    /// Each call builds and starts a separate host over the same settings; the caller owns it and
    /// must stop and dispose it.
    /// </summary>
    public async Task<IHost> StartHostAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddInsight(Configuration).AddInsightSkills(typeof(InsightFixture).Assembly);
        var started = builder.Build();
        await started.StartAsync();
        return started;
    }

    /// 替身服务端内存中的记录
    public InsightRecord Record(string insightId) =>
        server.Services.GetRequiredService<ConcurrentDictionary<string, InsightRecord>>()[insightId];

    /// 只提交不入队，得到一个 WAITING 的洞察
    public async Task<string> NewInsightAsync(string businessKey) =>
        (await Services.GetRequiredService<IInsightSkillClient>().SubmitAsync<string>("Step", new InsightContext(), [businessKey], null, null, queue: false))[0];

    /// <summary>
    /// Polls every 100 ms for at most 100 rounds, about 10 seconds, then asserts once more. A
    /// condition that never holds fails the test instead of hanging it.
    /// </summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(done());
    }

    public async Task DisposeAsync()
    {
        // The host stops before the server is disposed, because stopping a host reports
        // interrupted insights to the server.
        await host.StopAsync();
        host.Dispose();
        await server.DisposeAsync();
    }
}
