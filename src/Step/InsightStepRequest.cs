/*
 * Mutable parameters for one step call. The internal direct-call payload can stand in for the
 * insight id, which the step client otherwise requires. Effort defaults to HIGH.
 */
namespace GarsaNex.Utility.Insight.Step;

/// 步骤的一次调用参数
public class InsightStepRequest
{
    public List<GarsaNex.Utility.Insight.Prompt.PromptMessage> Messages { get; set; } = [];
    public List<InsightAttachment> Attachments { get; set; } = [];
    internal InsightDirectCall? Direct { get; set; }
    public string StepCode { get; set; } = "";
    public string InsightId { get; set; } = "";
    public InsightFamily Family { get; set; } = InsightFamily.DEEPSEEK;
    public string Engine { get; set; } = "";
    public InsightEffort Effort { get; set; } = InsightEffort.HIGH;
}
