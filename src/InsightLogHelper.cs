/*
 * Static front over InsightApi that validates insight ids before calling it. A single lookup with
 * a malformed id gets an empty log and no API call. Batch lookups drop malformed ids and
 * duplicates, and they return an empty list without calling the API when nothing remains.
 */
using GarsaNex.Utility.Insight.Internals;

namespace GarsaNex.Utility.Insight;

/// 业务系统访问洞察日志的入口，经 InsightApi 取数
public static class InsightLogHelper
{
    /// 保存 Skill 输入
    public static void SaveSkillInput<TInput>(string insightId, TInput input) where TInput : class
        => InsightApi.SetInput(insightId, InsightApi.Serialize(input));

    /// 取 Skill 输出
    public static Task<string> GetSkillOutputAsync(string insightId, CancellationToken ct = default)
        => InsightApi.GetSkillOutputAsync(insightId, ct);

    /// 取一个 Skill 的访问日志；标识不合法时返回 InsightId 为空的实例
    public static Task<InsightSkillLog> GetSkillAsync(string insightId, CancellationToken ct = default)
        => insightId.IsInsightId()
            ? InsightApi.GetSkillAsync(insightId, ct)
            : Task.FromResult(new InsightSkillLog());

    /// 批量取多个 Skill 的访问日志；非法标识自动剔除并去重
    public static async Task<List<InsightSkillLog>> GetSkillListAsync(
        IEnumerable<string> insightIds, CancellationToken ct = default)
    {
        // Example: a valid id given twice plus "abc" reduces to a one-element list holding that
        // id.
        var ids = insightIds.Where(id => id.IsInsightId()).Distinct().ToList();
        return ids.Count == 0 ? [] : await InsightApi.GetSkillListAsync(ids, ct);
    }

    /// 批量取多个线程的效能度量，维度为 InsightId；非法标识自动剔除并去重
    public static async Task<List<InsightMetrics>> GetMetricsListAsync(
        IEnumerable<string> insightIds, CancellationToken ct = default)
    {
        // Same filtering as the skill list, so metrics are requested at most once per distinct
        // valid id.
        var ids = insightIds.Where(id => id.IsInsightId()).Distinct().ToList();
        return ids.Count == 0 ? [] : await InsightApi.GetMetricsAsync(ids, ct);
    }
}
