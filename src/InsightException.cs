/*
 * Wraps skill-call and progress-query failures with the related insight identifier, which stays
 * empty when none applies.
 */
namespace GarsaNex.Utility.Insight;

/// Skill 调用与进度查询统一抛出的异常，携带关联的 InsightId
public sealed class InsightException : Exception
{
    public InsightException(string message, string insightId = "", Exception? innerException = null)
        : base(message, innerException)
    {
        InsightId = insightId;
    }

    public string InsightId { get; }
}
