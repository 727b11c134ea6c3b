/*
 * Carries the business identifiers of one insight plus an optional async completion callback;
 * every string defaults to empty rather than null.
 */
namespace GarsaNex.Utility.Insight;

/// 一次洞察的业务上下文
public class InsightContext
{
    public int RequestId { get; set; }

    public int ServerlessId { get; set; }

    /// 业务键
    public string BusinessKey { get; set; } = "";

    /// 身份标识
    public string Identity { get; set; } = "";

    /// 上游洞察ID
    public string FromInsightId { get; set; } = "";

    /// 洞察完成后的回调；空表示无回调。
    /// 入参 insightId、statusCode、cancellationToken
    public Func<string, string, CancellationToken, Task>? OnCompleted { get; set; }
}
