// 桩：Insight 服务端的替身（stand-in）。状态只在内存中；它不运行模型，"模型"以最后一条用户消息的内容作答。
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using InsightServer;
using Microsoft.AspNetCore.HttpLogging;

Program.Build(args).Run();

/// 桩：按 InsightApi 的调用方式提供接口，应答统一为 {status, data}
public partial class Program
{
    private static readonly TimeSpan StampTolerance = TimeSpan.FromMinutes(5);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile("steps.json");
        builder.Services.AddHttpLogging(options => options.LoggingFields = HttpLoggingFields.RequestPath | HttpLoggingFields.RequestBody);
        builder.Services.AddSingleton<ConcurrentDictionary<string, InsightRecord>>();
        var app = builder.Build();
        var insights = app.Services.GetRequiredService<ConcurrentDictionary<string, InsightRecord>>();

        app.UseHttpLogging();
        app.Use(async (context, next) =>
        {
            try
            {
                if (!Authorized(context.Request.Headers.Authorization.ToString(), app.Configuration))
                {
                    throw new UnauthorizedAccessException("终端鉴权失败");
                }
                await next(context);
            }
            catch (Exception ex)
            {
                var insightId = context.Items["insightId"];
                await context.Response.WriteAsJsonAsync(new
                {
                    status = 0,
                    data = new { message = ex.Message, exception = Describe(ex), debugData = insightId is null ? null : new { insightId } }
                });
            }
        });

        InsightRecord Create(JsonObject body, string? businessKey, string status)
        {
            var record = new InsightRecord
            {
                InsightId = NewKey("IKr"),
                SkillCode = (string?)body["skillCode"] ?? "",
                BusinessKey = businessKey ?? "",
                Identity = (string?)body["identity"] ?? "",
                RequestId = (int?)body["requestId"] ?? 0,
                ServerlessId = (int?)body["serverlessId"] ?? 0,
                FromInsightId = (string?)body["fromInsightId"] ?? "",
                InsightStatus = status,
            };
            record.StartStamp = status == "PROCESSING" ? Stamp(record.Created) : "";
            return insights[record.InsightId] = record;
        }

        InsightRecord Find(string insightId) =>
            insights.GetValueOrDefault(insightId) ?? throw new KeyNotFoundException("未知的洞察：" + insightId);

        app.MapPost("/Invoke/Submit", (JsonObject body) =>
            Ok(body["businessKeys"]!.AsArray().Select(key => Create(body, (string?)key, "WAITING"))
                .Select(record => new { businessKey = record.BusinessKey, insightId = record.InsightId }).ToList()));

        app.MapPost("/Invoke/Execute/{insightId?}", (string? insightId, JsonObject body, HttpContext context) =>
        {
            var record = insightId is null ? Create(body, (string?)body["businessKey"], "PROCESSING") : Find(insightId);
            context.Items["insightId"] = record.InsightId;
            if ((bool?)body["submit"] == true && record.InsightStatus == "WAITING")
            {
                record.InsightStatus = "PROCESSING";
                record.StartStamp = Stamp(DateTime.Now);
            }
            if ((string?)body["inputJson"] is { } inputJson)
            {
                record.InputJson = inputJson;
            }
            var watch = Stopwatch.StartNew();
            var messages = body["messages"]?.AsArray() ?? [];
            var content = Answer(messages);
            var stepCode = (string?)body["stepCode"] ?? "";
            var price = app.Configuration.GetValue<decimal>($"Steps:{stepCode}:Price");
            var engine = (string?)body["engine"] is { Length: > 0 } name ? name : (string?)body["family"] ?? "";
            var step = new StepRecord(NewKey("IKs"), stepCode, engine, (string?)body["effort"] ?? "",
                (int)watch.ElapsedMilliseconds, (messages.ToJsonString().Length + content.Length) * price / 1000);
            lock (record.Steps)
            {
                record.Steps.Add(step);
            }
            return Ok(new { stepId = step.StepId, responseStamp = Stamp(DateTime.Now), content, insightId = insightId is null ? record.InsightId : null });
        });

        app.MapPost("/Invoke/Finish/{insightId}", (string insightId, JsonObject body) =>
        {
            var record = Find(insightId);
            record.InsightStatus = (string?)body["status"] ?? "";
            record.InputJson = (string?)body["inputJson"] ?? record.InputJson;
            record.OutputJson = (string?)body["outputJson"] ?? "";
            record.Exception = (string?)body["exception"] ?? "";
            record.FinishStamp = Stamp(DateTime.Now);
            return Ok(null);
        });

        app.MapPost("/Log/GetOutput/{insightId}", (string insightId) => Ok(new { outputJson = Find(insightId).OutputJson }));
        app.MapPost("/Log/GetSkill/{insightId}", (string insightId) => Ok(insights.GetValueOrDefault(insightId)?.Log()));
        app.MapPost("/Log/GetSkillList", (List<string> insightIds) =>
            Ok(insightIds.Where(insights.ContainsKey).Select(id => insights[id].Log()).ToList()));
        app.MapPost("/Log/GetLatest", (JsonObject body) =>
            Ok(insights.Values.Where(record => record.SkillCode == (string?)body["skillCode"] && record.BusinessKey == (string?)body["businessKey"])
                .MaxBy(record => record.Created)?.Log()));
        app.MapPost("/Log/GetMetrics", (List<string> insightIds) => Ok(insightIds.Where(insights.ContainsKey).Select(id =>
        {
            var steps = insights[id].Steps;
            lock (steps)
            {
                return new
                {
                    insightId = id,
                    engineNames = string.Join(",", steps.Select(step => step.Engine).Distinct()),
                    efforts = string.Join(",", steps.Select(step => step.Effort).Distinct()),
                    totalDuration = steps.Sum(step => step.Duration),
                    totalCost = steps.Sum(step => step.Cost),
                    stepCount = steps.Count
                };
            }
        }).ToList()));

        app.MapPost("/Step/GetConfig/{stepCode}", (string stepCode, JsonObject body) =>
        {
            var step = app.Configuration.GetSection("Steps:" + stepCode);
            if (!step.Exists())
            {
                throw new KeyNotFoundException("未知步骤：" + stepCode);
            }
            if ((bool?)body["requireContentPrompt"] == true && string.IsNullOrEmpty(step["ContentPrompt"]))
            {
                throw new InvalidOperationException("步骤没有内容提示词：" + stepCode);
            }
            return Ok(new { systemPrompt = step["SystemPrompt"] ?? "", contentPrompt = step["ContentPrompt"] ?? "", engine = step["Engine"] ?? "", effort = step["Effort"] ?? "" });
        });
        return app;
    }

    public static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss");

    private static object Ok(object? data) => new { status = 1, data };

    private static object? Describe(Exception? ex) => ex is null ? null : new { message = ex.Message, innerException = Describe(ex.InnerException) };

    private static string NewKey(string prefix) => prefix + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 25);

    /// "模型"：以最后一条用户消息作答；没有用户消息时无从作答
    private static string Answer(JsonArray messages) =>
        (string?)messages.LastOrDefault(message => (string?)message?["role"] == "user")?["content"]
            ?? throw new InvalidOperationException("模型调用失败", new ArgumentException("没有用户消息"));

    /// 鉴权头为 终端键:Unix 秒:HMAC-SHA256(终端键:Unix 秒) 的小写十六进制
    private static bool Authorized(string authorization, IConfiguration configuration)
    {
        var parts = authorization.Split(':');
        if (parts.Length != 3 || configuration[$"Terminals:{parts[0]}"] is not { } secret || !long.TryParse(parts[1], out var seconds))
        {
            return false;
        }
        var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{parts[0]}:{parts[1]}"));
        return Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) <= StampTolerance.TotalSeconds
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(signature)), Encoding.ASCII.GetBytes(parts[2]));
    }
}
