using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Skill;

/// <summary>
/// 技能处理器基类。
/// 具体 Handler 只需实现 <see cref="InsightSkillHandler{TResult}.ProcessAsync"/>（核心业务）和可选的 <see cref="InsightSkillHandler{TResult}.SaveAsync"/>（落结果）。
/// </summary>
public abstract class InsightSkillHandler
{
    /// <summary>技能编码：技能的标识符。</summary>
    public abstract string SkillCode { get; }

    /// <summary>
    /// 标记为已提交状态（WAITING）。
    /// 重写时可在此更新领域实体状态；默认空实现。
    /// </summary>
    protected virtual void MarkSubmit(string businessKey, string insightId, InsightStatus status) { }

    /// <summary>
    /// 标记为失败状态（FAILURE）。
    /// 重写时可在此更新领域实体状态；默认空实现。
    /// </summary>
    protected virtual void MarkFailed(string businessKey, string insightId, InsightStatus status) { }

    /// <summary>抢占后该业务键已移交给更新的 insightId，后续落库应跳过。</summary>
    protected static bool IsPreempted(string rowInsightId, string insightId) => rowInsightId != insightId;
}

/// <summary>
/// 泛型特化子类：<typeparamref name="TResult"/> 同时是处理结果和持久化模型。
/// </summary>
public abstract class InsightSkillHandler<TResult> : InsightSkillHandler
    where TResult : class
{
    /// <summary>核心业务处理：仅做领域逻辑。</summary>
    protected abstract Task<TResult> ProcessAsync(string insightId, string businessKey, CancellationToken ct);

    /// <summary>处理成功后落库：由子类实现具体持久化逻辑；默认空实现。</summary>
    protected virtual Task SaveAsync(TResult result, CancellationToken ct) => Task.CompletedTask;

    /// <summary>经技能客户端提交业务键并入队，返回各业务键对应的 InsightId。</summary>
    public Task<List<string>> SubmitAsync(IInsightSkillClient client, InsightContext context, List<string> businessKeys) =>
        client.SubmitAsync<TResult>(SkillCode, context, businessKeys, ProcessAsync, SaveAsync, MarkSubmit, MarkFailed);
}
