/*
 * Declares the enums shared by the Insight library: model vendor family, reasoning effort,
 * attachment media type and instance status. Each member carries a Description attribute that
 * holds its display text or, for attachments, its MIME string.
 */
using System.ComponentModel;

namespace GarsaNex.Utility.Insight;

/// <summary>
/// 大模型步骤的厂商族
/// </summary>
public enum InsightFamily
{
    [Description("DeepSeek")]
    DEEPSEEK,
    [Description("豆包（火山方舟）")]
    DOUBAO,
    [Description("通义千问（阿里云百炼）")]
    QWEN,
    [Description("Claude")]
    CLAUDE,
    [Description("GPT")]
    GPT,
    [Description("MiMo")]
    MIMO,
    [Description("智谱 GLM")]
    GLM
}

/// <summary>推理强度：越往上越深</summary>
public enum InsightEffort
{
    /// <summary>
    /// Effort is sent to the server by member name through ToString. GetConfigAsync parses it back
    /// from that name, so renaming a member changes both directions.
    /// </summary>
    [Description("NONE - 不思考")]
    NONE,
    [Description("LOW - 低强度思考")]
    LOW,
    [Description("MEDIUM - 中等思考")]
    MEDIUM,
    [Description("HIGH - 深度思考")]
    HIGH,
    [Description("XHIGH - 超高强度思考")]
    XHIGH,
    [Description("MAX - 极致思考")]
    MAX
}

/// <summary>
/// 附件媒体类型 —— 按数值传给服务端，描述为 MIME 串。
/// </summary>
public enum InsightAttachmentMimeType
{
    /// <summary>
    /// Values are explicit and grouped by media kind: 10s for images, 20 for video, 30 for PDF and
    /// 40s for audio. They go to the server as integers, so renumbering changes what the server
    /// receives.
    /// </summary>
    [Description("image/jpeg")]
    IMAGE_JPEG = 10,
    [Description("image/png")]
    IMAGE_PNG = 11,
    [Description("video/mp4")]
    VIDEO_MP4 = 20,
    [Description("application/pdf")]
    APPLICATION_PDF = 30,
    [Description("audio/mpeg")]
    AUDIO_MPEG = 40,
    [Description("audio/wav")]
    AUDIO_WAV = 41,
    [Description("audio/wave")]
    AUDIO_WAVE = 42,
    [Description("audio/x-wav")]
    AUDIO_X_WAV = 43,
    [Description("audio/aac")]
    AUDIO_AAC = 44,
    [Description("audio/mp4")]
    AUDIO_MP4 = 45,
    [Description("audio/l16")]
    AUDIO_L16 = 46,
    [Description("audio/ac3")]
    AUDIO_AC3 = 47
}

/// <summary>实例状态</summary>
public enum InsightStatus
{
    /// <summary>
    /// FinishSkillAsync writes the status as its member name, so a rename changes the stored value.
    /// </summary>
    [Description("待提取")]
    PENDING,
    [Description("等待中")]
    WAITING,
    [Description("提取中")]
    PROCESSING,
    [Description("提取成功")]
    SUCCESS,
    [Description("提取失败")]
    FAILURE,
    [Description("超时")]
    TIMEOUT,
    [Description("已取消")]
    CANCELED,
    [Description("已中断")]
    INTERRUPT
}
