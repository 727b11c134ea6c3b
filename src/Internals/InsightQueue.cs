/*
 * Runs an in-memory job queue as a hosted service. EnqueueAsync writes jobs into a bounded channel
 * of 50,000 slots and waits while it is full. StartAsync launches 200 worker loops that read and
 * run jobs with one shared stop token. StopAsync cancels that token and waits for the workers, so
 * jobs still in the channel are not run.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;

namespace GarsaNex.Utility.Insight.Internals;

/// <summary>
/// 全局后台队列：解耦业务请求与三方执行，
/// 由固定数量的工作任务并行消费。
/// </summary>
internal sealed class InsightQueue : IHostedService
{
    private const int Capacity = 50000;
    private const int Parallelism = 200;

    private readonly Channel<Func<CancellationToken, Task>> channel =
        Channel.CreateBounded<Func<CancellationToken, Task>>(Capacity);
    private readonly List<Task> running = [];
    private CancellationTokenSource? cts;

    internal ValueTask EnqueueAsync(Func<CancellationToken, Task> job, CancellationToken ct) =>
        channel.Writer.WriteAsync(job, ct);

    public Task StartAsync(CancellationToken ct)
    {
        cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        for (var i = 0; i < Parallelism; i++)
        {
            // All workers share the linked token, so either host cancellation or StopAsync ends
            // every loop.
            running.Add(Task.Run(() => RunAsync(cts.Token), ct));
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (cts is null)
        {
            return;
        }
        // Waiting on the workers surfaces the cancellation thrown by ReadAllAsync, which the catch
        // swallows along with any other exception.
        await cts.CancelAsync();
        try
        {
            await Task.WhenAll(running);
        }
        catch
        {
            // 取消导致的退出，忽略
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        await foreach (var job in channel.Reader.ReadAllAsync(ct))
        {
            try
            {
                // The job receives the stop token so it can observe shutdown.
                await job(ct);
            }
            catch
            {
                // 单个任务失败不拖垮整个队列
            }
        }
    }
}
