namespace GarsaNex.Utility.Insight.Step;

/// 一个步骤一次调用的原始返回
public record InsightStepResult(string StepId, string ResponseStamp);

/// 一个步骤一次调用的结果，Value 为强类型输出：经 JsonRepair 清理后尽力反序列化，输出无法解析时抛出 InsightException
public sealed record InsightStepResult<TResult>(string StepId, string ResponseStamp, TResult Value) : InsightStepResult(StepId, ResponseStamp);
