using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Skill;

/// <summary>三方识别技能的业务客户端</summary>
public interface IInsightSkillClient
{
    /// <summary>
    /// 提交技能，返回各业务键对应的实例。
    /// queue = false 时仅提交日志，processAsync、saveSuccessAsync 可为 null。
    /// </summary>
    Task<List<string>> SubmitAsync<TResult>(
        string skillCode,
        InsightContext context,
        List<string> businessKeys,
        Func<string, string, CancellationToken, Task<TResult>>? processAsync,
        Func<TResult, CancellationToken, Task>? saveSuccessAsync,
        Action<string, string, InsightStatus>? markSubmit = null,
        Action<string, string, InsightStatus>? markFailed = null,
        bool queue = true) where TResult : class;

    /// <summary>直接调用技能，输出经 normalize 转换后返回。</summary>
    Task<InsightStepResult<TResult>> InvokeAsync<TOutput, TResult>(
        string skillCode,
        object input,
        InsightContext context,
        InsightStepRequest request,
        Func<TOutput, TResult> normalize,
        CancellationToken ct = default) where TOutput : InsightStepOutput where TResult : class;
}
