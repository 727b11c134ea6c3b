namespace InsightServer;

/// 桩：替身服务端记下的一次步骤调用
public sealed record StepRecord(string StepId, string StepCode, string Engine, string Effort, int Duration, decimal Cost);
