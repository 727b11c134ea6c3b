/*
 * Immutable snapshot of one insight whose status is adjusted once, at construction, by comparing
 * local now with the submit stamp. A WAITING insight older than four hours reads as FAILURE, and a
 * PROCESSING one older than sixty minutes reads as TIMEOUT.
 */
using GarsaNex.Utility.Insight.Internals;
using GarsaNex.Util;

namespace GarsaNex.Utility.Insight;

/// 一次洞察的生命周期只读视图
public class InsightLifecycle
{
    private static readonly TimeSpan WaitingLimit = TimeSpan.FromHours(4);
    private static readonly TimeSpan ProcessingLimit = TimeSpan.FromMinutes(60);

    public InsightLifecycle(string businessKey, string insightId, string status,
                            string submitStamp, string insightStamp)
    {
        BusinessKey = businessKey;
        InsightId = insightId;
        SubmitStamp = submitStamp;
        InsightStamp = insightStamp;
        Status = Fold(status, submitStamp);
    }

    public string BusinessKey { get; }
    public string InsightId { get; }

    /// 按提交时间折叠超时后的状态
    public string Status { get; }

    public string SubmitStamp { get; }
    public string InsightStamp { get; }

    public bool IsRunning => Status is "WAITING" or "PROCESSING";

    /// 等待超时的分界时间戳
    public static string WaitingDeadline => DateHelper.GetDateString(DateTime.Now - WaitingLimit);

    private static string Fold(string status, string submitStamp)
    {
        // If the stamp yields the DateTime.MinValue fallback, the age is enormous, so any WAITING
        // or PROCESSING status folds to FAILURE or TIMEOUT.
        var age = DateTime.Now - DateHelper.GetDateTime(submitStamp, DateTime.MinValue);
        return status switch
        {
            "WAITING" when age > WaitingLimit => "FAILURE",
            "PROCESSING" when age > ProcessingLimit => "TIMEOUT",
            _ => status
        };
    }
}
