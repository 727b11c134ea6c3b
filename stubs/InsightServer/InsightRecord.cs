// 桩：Insight 服务端的替身（stand-in）的一部分，不是真实服务

namespace InsightServer;

/// 替身服务端内存中的一条洞察记录
public sealed class InsightRecord
{
    public DateTime Created { get; } = DateTime.Now;
    public string InsightId { get; init; } = "";
    public string SkillCode { get; init; } = "";
    public string BusinessKey { get; init; } = "";
    public string Identity { get; init; } = "";
    public int RequestId { get; init; }
    public int ServerlessId { get; init; }
    public string FromInsightId { get; init; } = "";
    public string InsightStatus { get; set; } = "";
    public string StartStamp { get; set; } = "";
    public string FinishStamp { get; set; } = "";
    public string Exception { get; set; } = "";
    public string InputJson { get; set; } = "";
    public string OutputJson { get; set; } = "";
    public List<StepRecord> Steps { get; } = [];

    /// Log/GetSkill 返回的字段
    public object Log() => new { InsightId, SkillCode, InsightStatus, TimeStamp = Program.Stamp(Created), BusinessKey, StartStamp, FinishStamp, Exception };
}
