/*
 * Submits business keys for a skill through InsightApi and, for each returned insight id, marks it
 * WAITING. When queueing is on, it also flags the id queued and enqueues a work item that
 * processes, saves, finishes the remote status and then fires the context's OnCompleted callback.
 * InvokeAsync instead runs a single step directly and finishes the insight with the normalized
 * result. Both paths write terminal status through FinishAsync, which logs rather than throws when
 * the remote write fails. Cancellation is reported as INTERRUPT and any other exception as
 * FAILURE.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Skill;

/// <summary>
/// IInsightSkillClient 的内部实现：入队提交 + 一次性执行。
/// 不对外暴露为具体类型——技能方只认识 IInsightSkillClient。
/// </summary>
internal sealed partial class InsightSkillClient(InsightQueue jobQueue, IInsightStepClient steps, ILogger<InsightSkillClient> logger) : IInsightSkillClient
{
    private readonly InsightQueue _queue = jobQueue;
    private readonly IInsightStepClient _steps = steps;
    private readonly ILogger<InsightSkillClient> _logger = logger;

    // 提交上传并行度。
    const int SubmitParallelism = 10;

    const string CanceledMessage = "请求已取消";

    public async Task<List<string>> SubmitAsync<TResult>(
        string skillCode,
        InsightContext context,
        List<string> businessKeys,
        Func<string, string, CancellationToken, Task<TResult>>? processAsync,
        Func<TResult, CancellationToken, Task>? saveSuccessAsync,
        Action<string, string, InsightStatus>? markSubmit = null,
        Action<string, string, InsightStatus>? markFailed = null,
        bool queue = true)
        where TResult : class
    {
        // An empty key list returns an empty list without calling the remote API.
        if (businessKeys.Count == 0)
        {
            return [];
        }

        var failed = new ConcurrentDictionary<string, Exception>();
        var submitted = await InsightApi.SubmitAsync(skillCode, context, businessKeys);

        // Runs at most SubmitParallelism items at once, and per-item exceptions go into failed,
        // keyed by insight id, instead of aborting the loop.
        await Parallel.ForEachAsync(
            submitted,
            new ParallelOptions { MaxDegreeOfParallelism = SubmitParallelism },
            async (item, _) =>
            {
                var (businessKey, insightId) = item;
                try
                {
                    markSubmit?.Invoke(businessKey, insightId, InsightStatus.WAITING);
                    if (queue)
                    {
                        // 工作项只入队，由队列处理；首个步骤告知服务端已开始。
                        InsightApi.SetQueued(insightId);
                        // The closure dereferences processAsync and saveSuccessAsync with ! only
                        // when the queue runs it, and the work item gets the queue's token rather
                        // than a caller token.
                        await _queue.EnqueueAsync(queuedCt => RunWorkItem(businessKey, insightId, queuedCt), CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    failed[insightId] = ex;
                    await FinishSkillStatusAsync(businessKey, insightId, InsightStatus.FAILURE, ex.Message);
                }
            });

        // Throws only when every submitted item failed; otherwise only the ids that succeeded are
        // returned, e.g. 3 submitted with 1 failure returns 2 ids.
        if (failed.Count == submitted.Count)
        {
            var (insightId, ex) = failed.First();
            // 将首个失败原因与 insightId 打包到 InsightException。
            throw new InsightException($"Insight 技能任务提交失败：{ex.Message}", insightId, ex);
        }

        return submitted.Select(x => x.InsightId).Where(id => !failed.ContainsKey(id)).ToList();

        // 队列工作项：处理、落库、回写终态，最后回调 OnCompleted。
        async Task RunWorkItem(string businessKey, string insightId, CancellationToken ct)
        {
            var status = InsightStatus.SUCCESS;
            try
            {
                var result = await processAsync!(insightId, businessKey, ct);
                await saveSuccessAsync!(result, ct);
                await FinishAsync(insightId, status, InsightApi.Serialize(result), "");
            }
            catch (Exception ex)
            {
                // Cancellation is judged by the token, not the exception type, so any exception
                // thrown once cancellation is requested is recorded as INTERRUPT.
                var canceled = ct.IsCancellationRequested;
                status = canceled ? InsightStatus.INTERRUPT : InsightStatus.FAILURE;
                await FinishSkillStatusAsync(businessKey, insightId, status, canceled ? CanceledMessage : ex.Message);
            }
            // Runs after success or failure alike, passing the status name as the code.
            await InvokeOnCompletedAsync(context, insightId, status.ToString(), ct);
        }

        // 失败收尾：回写远端状态，再通知调用方标记失败。
        async Task FinishSkillStatusAsync(string businessKey, string insightId, InsightStatus status, string message)
        {
            // The remote finish is written before markFailed, and an exception from markFailed is
            // only logged.
            await FinishAsync(insightId, status, "", message);
            try
            {
                markFailed?.Invoke(businessKey, insightId, status);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Insight 技能失败状态回写失败：{SkillCode} {InsightId}", skillCode, insightId);
            }
        }
    }

    public async Task<InsightStepResult<TResult>> InvokeAsync<TOutput, TResult>(
        string skillCode,
        object input,
        InsightContext context,
        InsightStepRequest request,
        Func<TOutput, TResult> normalize,
        CancellationToken ct = default)
        where TOutput : InsightStepOutput
        where TResult : class
    {
        // Packs skill code, context and serialized input into the request so the step client can
        // execute it directly.
        request.Direct = new InsightDirectCall(skillCode, context, InsightApi.Serialize(input));
        try
        {
            var call = await _steps.ExecuteAsync<TOutput>(request, ct);
            var result = normalize(call.Value);
            await FinishAsync(request.InsightId, InsightStatus.SUCCESS, InsightApi.Serialize(result), "");
            return new InsightStepResult<TResult>(call.StepId, call.ResponseStamp, result);
        }
        catch (Exception ex)
        {
            // An empty InsightId skips the finish write, but the original exception is rethrown in
            // every case.
            if (request.InsightId != "")
            {
                var canceled = ct.IsCancellationRequested;
                await FinishAsync(request.InsightId, canceled ? InsightStatus.INTERRUPT : InsightStatus.FAILURE, "", canceled ? CanceledMessage : ex.Message);
            }
            throw;
        }
    }

    // 收尾独立成方法：远端回写失败不得吞掉业务异常，失败仅记日志。
    async Task FinishAsync(string insightId, InsightStatus status, string outputJson, string exception)
    {
        try
        {
            await InsightApi.FinishSkillAsync(insightId, status, outputJson, exception);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Insight 技能收尾失败：{InsightId} {Status}", insightId, status);
        }
    }

    static async Task InvokeOnCompletedAsync(InsightContext context, string insightId, string statusCode, CancellationToken ct)
    {
        if (context.OnCompleted is null)
        {
            return;
        }

        try
        {
            // Exceptions from the callback are swallowed, so they cannot change the work item's
            // recorded status.
            await context.OnCompleted(insightId, statusCode, ct);
        }
        catch
        {
        }
    }
}
