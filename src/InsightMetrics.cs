/*
 * Plain data holder for per-insight efficiency figures returned by the metrics query; strings
 * default to empty.
 */
namespace GarsaNex.Utility.Insight;

/// 一次洞察线程的效能度量
public class InsightMetrics
{
    public string InsightId { get; set; } = "";
    public string EngineNames { get; set; } = "";
    public string Efforts { get; set; } = "";
    public int TotalDuration { get; set; }
    public decimal TotalCost { get; set; }
    public int StepCount { get; set; }
}
