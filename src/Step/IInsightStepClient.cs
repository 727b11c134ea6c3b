using GarsaNex.Utility.Insight.Prompt;

namespace GarsaNex.Utility.Insight.Step;

/// <summary>
/// 大模型步骤客户端。<para/>
/// 直调元数据（SkillCode / BusinessKey / Identity / RequestId / ServerlessId / FromInsightId）
/// 由业务包装器在 <see cref="InsightStepRequest.Direct"/> 上传入，
/// 库负责传给服务端；直调标记使用后清空，InsightId 回填服务端创建值。
/// </summary>
public interface IInsightStepClient
{
    /// <summary>
    /// 执行步骤，返回纯文本输出。
    /// </summary>
    Task<InsightStepResult<string>> ExecuteAsync(InsightStepRequest request, CancellationToken ct = default);

    /// <summary>
    /// 执行步骤，输出按 TOutput 解析返回。
    /// </summary>
    Task<InsightStepResult<TOutput>> ExecuteAsync<TOutput>(InsightStepRequest request, CancellationToken ct = default) where TOutput : InsightStepOutput;
}
