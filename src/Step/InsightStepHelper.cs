/*
 * Public pass-through to InsightApi for reading a step's configuration, forwarding the requirement
 * flag unchanged.
 */
using GarsaNex.Utility.Insight.Internals;

namespace GarsaNex.Utility.Insight.Step;

/// 业务系统读取步骤配置的入口
public static class InsightStepHelper
{
    public static Task<InsightStepConfig> GetConfigAsync(string stepCode, bool requireContentPrompt, CancellationToken ct = default)
        => InsightApi.GetConfigAsync(stepCode, requireContentPrompt, ct);
}
