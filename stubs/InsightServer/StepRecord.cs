// 桩：Insight 服务端的替身（stand-in）的一部分，不是真实服务

namespace InsightServer;

/// 替身服务端记下的一次步骤调用
public sealed record StepRecord(string StepId, string StepCode, string Engine, string Effort, int Duration, decimal Cost);
