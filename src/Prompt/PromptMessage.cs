/*
 * Carries one chat message as a role and content pair for JSON.
 */
using System.Text.Json.Serialization;

namespace GarsaNex.Utility.Insight.Prompt;

public sealed record PromptMessage(
    [property: JsonPropertyName("role")]
    string Role,
    [property: JsonPropertyName("content")]
    string Message);
