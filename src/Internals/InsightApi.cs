/*
 * Carries every call to the Insight server. Configure must run first, because PostAsync throws
 * before sending while the URL or credentials are empty. All calls go through PostAsync, which
 * posts serialized JSON with an authorization header and requires status 1 in the response
 * envelope. On success it returns the data node; otherwise it throws InsightException with the
 * server message and any insight id. Two process-wide dictionaries keyed by insight id carry state
 * between calls: SetInput stores an input JSON and SetQueued marks a submitted instance.
 * ExecuteStepAsync consumes both, and FinishSkillAsync clears them and writes the final status
 * with retries.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using GarsaNex.Util;
using GarsaNex.Utility.Insight.Skill;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Internals;

/// <summary>
/// 与 Insight 服务端的全部交互。
/// 鉴权用终端凭证（TerminalKey/TerminalSecret，配置 GarsaNex.Utility.Insight:Api），TerminalSecret 为加密存储。
///
/// 以 System.Text.Json.Nodes.JsonNode 承载服务端原始 data：
/// 强类型只用于固定结构的子对象（InsightSkillLog、InsightMetrics）。
/// </summary>
internal static class InsightApi
{
    /// <summary>
    /// Model execution calls get 40 minutes. Every other call (submit, log reads, config, finish
    /// writes) uses the one-minute LogTimeout.
    /// </summary>
    private static readonly TimeSpan StepTimeout = TimeSpan.FromMinutes(40);
    private static readonly TimeSpan LogTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Two delays allow at most three attempts in WriteLogAsync: wait 1 s after the first failure,
    /// 3 s after the second, then let the third failure propagate.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];

    /// <summary>
    /// Cookies are off, and pooled connections are recycled every 10 minutes. The client has no
    /// overall timeout because each PostJsonAsync call passes its own.
    /// </summary>
    private static readonly HttpClientProvider Http = new(new HttpClient(new SocketsHttpHandler
    {
        UseCookies = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        DefaultRequestVersion = System.Net.HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    });
    /// <summary>
    /// Maps an insight id to the input JSON that SetInput stored and that has not yet been
    /// consumed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Inputs = new();
    /// <summary>
    /// Marks insight ids submitted for queued processing until their first step or finish removes
    /// the mark.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Queued = new();
    private static string baseUrl = "";
    private static string terminalKey = "";
    private static string terminalSecret = "";

    internal static void Configure(IConfiguration configuration)
    {
        var api = configuration.GetSection("GarsaNex.Utility.Insight:Api");
        // TrimEnd removes every trailing slash and one is appended, so "…/api" and "…/api//" both
        // become "…/api/" and paths concatenate directly. An empty Url becomes "/", which
        // PostAsync treats as unconfigured.
        baseUrl = GetString.FromObject(api["Url"], "", 0).TrimEnd('/') + "/";
        terminalKey = GetString.FromObject(api["TerminalKey"], "", 0);
        var cipher = GetString.FromObject(api["TerminalSecret"], "", 0);
        // The stored secret is decrypted with an AesHelper keyed by the top-level Encrypt setting.
        // An empty cipher leaves the secret empty, and PostAsync then refuses to send.
        terminalSecret = cipher is null or "" ? "" : new AesHelper(GetString.FromObject(configuration["Encrypt"], "", 0)).Decrypt(cipher);
    }

    /// <summary>提交技能：仅提交，不入队（入队经 SetQueued 标记）</summary>
    internal static async Task<List<(string BusinessKey, string InsightId)>> SubmitAsync(
        string skillCode, InsightContext context, List<string> businessKeys)
    {
        // Uses CancellationToken.None, so a submit cannot be cancelled by the caller once started.
        var data = await PostAsync("Invoke/Submit", new
        {
            skillCode,
            businessKeys,
            context.Identity,
            context.RequestId,
            context.ServerlessId,
            context.FromInsightId
        }, "", LogTimeout, CancellationToken.None);
        // Data that is not a JSON array throws. Each item becomes a (businessKey, insightId) pair,
        // with missing fields read as "".
        return ((data as JsonArray) ?? throw new InsightException("Invoke/Submit 没有返回 InsightId", "")).Select(x =>
            (GetString.FromObject(x?["businessKey"]?.GetValue<string>(), "", 0), GetString.FromObject(x?["insightId"]?.GetValue<string>(), "", 0))).ToList();
    }

    internal static void SetQueued(string insightId) => Queued[insightId] = true;

    internal static void SetInput(string insightId, string inputJson) => Inputs[insightId] = inputJson;

    internal static Task FinishSkillAsync(string insightId, InsightStatus status, string outputJson, string exception)
    {
        Queued.TryRemove(insightId, out _);
        Inputs.TryRemove(insightId, out var inputJson);
        // Both entries are removed first so nothing for this id outlives the instance. The input
        // is logged only if no successful step already removed it. The write goes through
        // WriteLogAsync with retries.
        return WriteLogAsync("Invoke/Finish/" + insightId, new
        {
            Status = status.ToString(),
            InputJson = inputJson,
            OutputJson = outputJson,
            Exception = exception
        }, insightId);
    }

    internal static async Task<List<InsightMetrics>> GetMetricsAsync(List<string> insightIds, CancellationToken ct)
    {
        // The body is the id list itself, serialized as a JSON array. Null data yields an empty
        // list.
        var data = await PostAsync("Log/GetMetrics", insightIds, "", LogTimeout, ct);
        return data.Deserialize<List<InsightMetrics>>(JsonHelper.Options) ?? [];
    }

    internal static async Task<string> GetSkillOutputAsync(string insightId, CancellationToken ct)
    {
        // Log reads put the id in the path and post an empty object. A missing outputJson returns
        // "".
        var data = await PostAsync("Log/GetOutput/" + insightId, new { }, insightId, LogTimeout, ct);
        return GetString.FromObject(data?["outputJson"]?.GetValue<string>(), "", 0);
    }

    internal static async Task<InsightSkillLog> GetSkillAsync(string insightId, CancellationToken ct)
    {
        var data = await PostAsync("Log/GetSkill/" + insightId, new { }, insightId, LogTimeout, ct);
        // Null data yields an empty InsightSkillLog rather than null.
        return data.Deserialize<InsightSkillLog>(JsonHelper.Options) ?? new InsightSkillLog();
    }

    internal static async Task<List<InsightSkillLog>> GetSkillListAsync(List<string> insightIds, CancellationToken ct)
    {
        var data = await PostAsync("Log/GetSkillList", insightIds, "", LogTimeout, ct);
        return data.Deserialize<List<InsightSkillLog>>(JsonHelper.Options) ?? [];
    }

    internal static async Task<InsightSkillLog> GetLatestSkillAsync(string skillCode, string businessKey, CancellationToken ct)
    {
        var data = await PostAsync("Log/GetLatest", new { skillCode, businessKey }, "", LogTimeout, ct);
        return data.Deserialize<InsightSkillLog>(JsonHelper.Options) ?? new InsightSkillLog();
    }

    /// <summary>技能终态/输入/输出回写——必须可靠，失败重试</summary>
    private static async Task WriteLogAsync(string path, object body, string insightId)
    {
        // Only non-InsightException failures are retried, such as transport errors or timeouts. An
        // InsightException means the server answered with a failing status or the configuration is
        // missing, and it propagates at once, as does any failure after the last delay.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await PostAsync(path, body, insightId, LogTimeout, CancellationToken.None);
                return;
            }
            catch (Exception ex) when (ex is not InsightException && attempt < RetryDelays.Length)
            {
                await Task.Delay(RetryDelays[attempt]);
            }
        }
    }

    internal static async Task<InsightStepConfig> GetConfigAsync(string stepCode, bool requireContentPrompt, CancellationToken ct)
    {
        // Returns "" for an absent or null field, so missing prompts or engine become empty
        // strings.
        static string Field(JsonNode? data, string name) => GetString.FromObject(data?[name]?.GetValue<string>(), "", 0);

        // The step code is escaped because it becomes part of the URL path.
        var data = await PostAsync("Step/GetConfig/" + Uri.EscapeDataString(stepCode), new { requireContentPrompt }, "", LogTimeout, ct);
        var config = new InsightStepConfig
        {
            StepCode = stepCode,
            SystemPrompt = Field(data, "systemPrompt"),
            ContentPrompt = Field(data, "contentPrompt"),
            Engine = Field(data, "engine")
        };
        // 推理强度为空或无效时须报清错误
        // A missing or unknown effort fails here with the step code, not later at execution.
        config.Effort = EnumHelper.GetEnum<InsightEffort>(Field(data, "effort"), true)
            ?? throw new InsightException("大模型步骤推理强度无效：" + stepCode, "");
        return config;
    }

    /// <summary>
    /// Has two modes. Without Direct, the path carries the existing insight id and the stored input
    /// is used. With Direct, the plain path lets the server create the instance from the supplied
    /// skill context and input.
    /// </summary>
    internal static async Task<InsightStepResult<string>> ExecuteStepAsync(InsightStepRequest request, CancellationToken ct)
    {
        // 一次性输入
        Inputs.TryGetValue(request.InsightId, out var inputJson);
        var direct = request.Direct;
        JsonNode? data;
        try
        {
            // Queued.TryRemove runs while the body is built, so Submit is true only for the first
            // step after SetQueued. The mark is gone even if this post fails. Attachment MIME
            // types are sent as their integer values.
            data = await PostAsync(
                direct is null ? "Invoke/Execute/" + request.InsightId : "Invoke/Execute",
                new
                {
                    request.StepCode,
                    Family = request.Family.ToString(),
                    request.Engine,
                    Effort = request.Effort.ToString(),
                    request.Messages,
                    Attachments = request.Attachments.Select(a => new { MimeType = (int)a.MimeType, a.FileUrl, a.Base64Data }),
                    InputJson = direct?.InputJson ?? inputJson,
                    Submit = Queued.TryRemove(request.InsightId, out _),
                    // 业务包装器技能上下文（无直调时为零值空串）
                    SkillCode = direct?.SkillCode ?? "",
                    BusinessKey = direct?.Context.BusinessKey ?? "",
                    Identity = direct?.Context.Identity ?? "",
                    RequestId = direct?.Context.RequestId ?? 0,
                    ServerlessId = direct?.Context.ServerlessId ?? 0,
                    FromInsightId = direct?.Context.FromInsightId ?? ""
                }, request.InsightId, StepTimeout, ct);
        }
        catch (InsightException ex) when (direct is not null)
        {
            // 直调失败须带上服务端已创建的 InsightId 回给包装器
            request.InsightId = ex.InsightId;
            // Rethrowing keeps the stack trace. The request now holds the exception's insight id,
            // which is "" when the server reported none.
            throw;
        }
        // The input is removed only after success, so a failed step leaves it for a later step or
        // for the finish log.
        Inputs.TryRemove(request.InsightId, out _);
        if (direct is not null)
        {
            // 回填服务端创建的 InsightId，并清空直调标记
            request.InsightId = GetString.FromObject(data?["insightId"]?.GetValue<string>(), "", 0);
            // Clearing Direct makes a reused request go to the instance path with the id just
            // filled in.
            request.Direct = null;
        }
        // Missing stepId, responseStamp or content fields become "".
        return new InsightStepResult<string>(
            GetString.FromObject(data?["stepId"]?.GetValue<string>(), "", 0),
            GetString.FromObject(data?["responseStamp"]?.GetValue<string>(), "", 0),
            GetString.FromObject(data?["content"]?.GetValue<string>(), "", 0));
    }

    /// <summary>传入文本原样返回；对象按 JsonHelper 序列化输出</summary>
    internal static string Serialize<T>(T data) where T : class => data as string ?? JsonHelper.Serialize(data)!;

    private static async Task<JsonNode?> PostAsync(string path, object body, string insightId, TimeSpan timeout, CancellationToken ct)
    {
        // 配置不完整时直接失败
        if (baseUrl is "" or "/" || terminalKey is "" || terminalSecret == "")
        {
            throw new InsightException("Insight API 未配置：GarsaNex.Utility.Insight:Api 的 Url、TerminalKey、TerminalSecret", insightId);
        }
        // The body is serialized with JsonHelper, and the authorization string is built from the
        // terminal key and the decrypted secret.
        var text = await Http.PostJsonAsync(baseUrl + path, JsonHelper.Serialize(body)!,
            WebApiAuthorization.GetString(terminalKey, terminalSecret), timeout: timeout, ct: ct);
        var response = JsonHelper.Deserialize(text);
        // Anything other than a parsed response with status 1, including an empty or non-JSON
        // reply, is treated as failure.
        if (response is null || response["status"]?.GetValue<int>() != 1)
        {
            // When the caller has no id, as in a direct call, the id the server put in debugData
            // is reported instead.
            if (insightId == "" && response?["data"]?["debugData"] is JsonObject debug)
            {
                insightId = GetString.FromObject(debug["insightId"]?.GetValue<string>(), "", 0);
            }
            // The server message is used when present; otherwise the raw response text is used.
            var message = response?["data"]?["message"]?.GetValue<string>() ?? text;
            string? inner = null;
            // Walks the innerException chain and keeps the deepest message. For A→B→C it shows C's
            // message in parentheses, unless it equals the main message.
            for (var e = response?["data"]?["exception"]?["innerException"]; e is not null; e = e["innerException"])
            {
                inner = e["message"]?.GetValue<string>() ?? inner;
            }
            throw new InsightException($"Insight API {path} 失败：{message}{(inner is not null && inner != message ? "（" + inner + "）" : "")}", insightId);
        }
        return response["data"];
    }
}
