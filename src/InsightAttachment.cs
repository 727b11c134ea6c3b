namespace GarsaNex.Utility.Insight;

/// 跟随提问的附件
public sealed record InsightAttachment(InsightAttachmentMimeType MimeType, string FileUrl = "", string Base64Data = "");
