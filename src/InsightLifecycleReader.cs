/*
 * Builds lifecycle views from skill logs, so timeout folding is applied on every read. A missing
 * log yields a view, never null. A lookup by id reads FAILURE and keeps the id only if it is
 * well-formed. A lookup by business key carries an empty id and status, so IsRunning is false.
 */
using GarsaNex.Utility.Insight.Internals;

namespace GarsaNex.Utility.Insight;

/// 不依附具体 Skill 的进度查询：GetAsync 按 InsightId 读访问日志，
/// GetLatestAsync 经 Api 取该业务键最新一次
public static class InsightLifecycleReader
{
    public static async Task<InsightLifecycle> GetAsync(string insightId, CancellationToken ct = default)
    {
        var log = await InsightLogHelper.GetSkillAsync(insightId, ct);
        // GetSkillAsync also returns an empty InsightId for malformed ids, so those land in the
        // FAILURE branch too.
        return log.InsightId != ""
            ? new InsightLifecycle(log.BusinessKey, log.InsightId, log.InsightStatus, GetSubmitStamp(log), "")
            : new InsightLifecycle("", InsightKeyIssuer.IsInsightId(insightId) ? insightId : "", "FAILURE", "", "");
    }

    public static async Task<InsightLifecycle> GetLatestAsync(string skillCode, string businessKey, CancellationToken ct = default)
    {
        var log = await InsightApi.GetLatestSkillAsync(skillCode, businessKey, ct);
        return log.InsightId != ""
            ? new InsightLifecycle(businessKey, log.InsightId, log.InsightStatus, GetSubmitStamp(log), log.FinishStamp)
            : new InsightLifecycle(businessKey, "", "", "", "");
    }

    // PROCESSING 时取 StartStamp，其余取 TimeStamp
    private static string GetSubmitStamp(InsightSkillLog log) =>
        log.InsightStatus == "PROCESSING" ? log.StartStamp : log.TimeStamp;
}
