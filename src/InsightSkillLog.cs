/*
 * Data holder for one skill log entry; strings default to empty, and an empty InsightId is what
 * readers treat as not found.
 */
namespace GarsaNex.Utility.Insight;

/// 一个 Skill 的访问日志
public sealed class InsightSkillLog
{
    public string InsightId { get; set; } = "";
    public string SkillCode { get; set; } = "";
    public string InsightStatus { get; set; } = "";
    public string TimeStamp { get; set; } = "";
    public string BusinessKey { get; set; } = "";
    public string StartStamp { get; set; } = "";
    public string FinishStamp { get; set; } = "";
    public string Exception { get; set; } = "";
}
