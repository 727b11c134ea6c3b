/*
 * Runs a step through InsightApi and turns failures into InsightException. Cancellation of the
 * caller's token passes through unchanged, while other cancellations are reported as timeouts. The
 * typed overload adds a parse pipeline: clean the raw text and deserialise it, then strip trailing
 * commas and retry. If the text contains a brace or bracket, it runs a dedicated repair step
 * through the same untyped call and parses that output. Each failed stage appends to the error
 * text thrown at the end.
 */
using System.Text.Json;
using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Util;

namespace GarsaNex.Utility.Insight.Step;

/// 步骤 Client：ExecuteAsync 返回原初文本，ExecuteAsync<TOutput> 将其反序列化为强类型返回
internal sealed class InsightStepClient : IInsightStepClient
{
    public async Task<InsightStepResult<string>> ExecuteAsync(InsightStepRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A request needs either an insight id or a direct-call payload; with neither, it is
        // rejected before any remote call.
        if (request.InsightId == "" && request.Direct == null)
        {
            throw new InsightException("步骤没有关联的 InsightId", "", null);
        }
        try
        {
            return await InsightApi.ExecuteStepAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;    // 调用方取消时原样抛出
        }
        catch (OperationCanceledException ex)
        {
            throw new InsightException($"请求超时：{ex.Message}", request.InsightId, ex);
        }
        catch (InsightException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InsightException(ex.Message, request.InsightId, ex);
        }
    }

    public async Task<InsightStepResult<TOutput>> ExecuteAsync<TOutput>(InsightStepRequest request, CancellationToken ct = default)
        where TOutput : InsightStepOutput
    {
        var call = await ExecuteAsync(request, ct);
        var cleaned = InsightJsonRepair.CleanJson(call.Value);
        if (TryParse<TOutput>(cleaned, out var output, out var error)) return new(call.StepId, call.ResponseStamp, output!);
        // 无需模型的修复：去除悬挂的逗号后再试
        var stripped = InsightJsonRepair.StripTrailingCommas(cleaned);
        // This retries only when stripping changed the text, since otherwise the same parse would
        // fail again.
        if (stripped != cleaned && TryParse<TOutput>(stripped, out output,out _)) return new(call.StepId, call.ResponseStamp, output!);
        // 输出本身只是自然语言说明而非 JSON 时，将其交给专门修复步骤也修不出结构
        if (cleaned.Contains('{') || cleaned.Contains('['))
        {
            try
            {
                var repairConfig = await InsightStepHelper.GetConfigAsync(
                    InsightJsonRepair.STEP_CODE, true, ct);
                var repairRequest = InsightJsonRepair.BuildRequest(request, repairConfig, typeof(TOutput), cleaned, error);
                // The repair call uses the same wrapper, so its failures arrive as
                // InsightException and are added to the error text; a successful repair returns
                // the repair step's id and stamp.
                var repairCall = await ExecuteAsync(repairRequest, ct);
                if (TryParse<TOutput>(InsightJsonRepair.CleanJson(repairCall.Value), out output, out _))
                    return new(repairCall.StepId, repairCall.ResponseStamp, output!);
            }
            catch (Exception repairEx) when (!ct.IsCancellationRequested)
            {
                error += "；修复步骤失败：" + repairEx.Message;
            }
        }
        else
        {
            error += "；输出不含 JSON 结构，跳过修复";
        }
        throw new InsightException($"模型输出无法反序列化为 {typeof(TOutput).Name}：{error}", request.InsightId);
    }

    private static bool TryParse<TOutput>(string json, out TOutput? output, out string error) where TOutput : InsightStepOutput
    {
        try
        {
            output = json.Deserialize<TOutput>();
            if (output==null)
            {
                error = "反序列化结果为空";
                return false;
            }
            error = "";
            return true;
        }
        catch (Exception ex)
        {
            output = default;
            error = ex.Message;
            return false;
        }
    }
}
