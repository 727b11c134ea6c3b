/*
 * Repairs model output that should be JSON. CleanJson strips markdown fences and text outside the
 * outermost braces, and StripTrailingCommas drops commas before a closing bracket. BuildRequest
 * then builds a follow-up request for the JsonRepair step: its user prompt embeds a
 * reflection-built schema sketch of the target type, the parse error and the cleaned text.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using GarsaNex.Utility.Insight.Prompt;
using GarsaNex.Utility.Insight.Step;

namespace GarsaNex.Utility.Insight.Internals;

internal static class InsightJsonRepair
{
    internal const string STEP_CODE = "JsonRepair";

    /// <summary>
    /// Captures the closing bracket so the replacement keeps it: "[1, 2, ]" becomes "[1, 2]".
    /// </summary>
    private static readonly Regex TrailingCommaRegex = new(@",\s*([}\]])", RegexOptions.Compiled);

    internal static string CleanJson(string raw)
    {
        // Removes an opening fence with an optional language tag. Together with the closing-fence
        // cut, "```json\n{…}\n```" leaves "{…}".
        var text = Regex.Replace(raw.Trim(), @"^```[a-z]*\r?\n?", "", RegexOptions.IgnoreCase);
        if (text.EndsWith("```"))
        {
            text = text[..text.LastIndexOf("```", StringComparison.Ordinal)];
        }
        // Only braces are considered. Text without a "{ … }" pair is returned just trimmed.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            text = text[start..(end + 1)];
        }
        return text.Trim();
    }

    internal static string StripTrailingCommas(string json) => TrailingCommaRegex.Replace(json, "$1");

    internal static InsightStepRequest BuildRequest(InsightStepRequest origin, InsightStepConfig config, Type outputType, string cleanedJson, string error)
    {
        // Fills the {schema}, {error} and {rawJson} placeholders. A prompt lacking one of them is
        // left unchanged there.
        var userPrompt = config.ContentPrompt
            .Replace("{schema}", BuildSchema(outputType))
            .Replace("{error}", error)
            .Replace("{rawJson}", cleanedJson);
        // Keeps the original insight id but uses the repair step's own code, engine, effort and
        // prompts. No attachments or Direct context are carried over.
        return new InsightStepRequest
        {
            InsightId = origin.InsightId,
            StepCode = config.StepCode,
            Engine = config.Engine,
            Effort = config.Effort,
            Messages =
            [
                new PromptMessage(PromptRole.System, config.SystemPrompt),
                new PromptMessage(PromptRole.User, userPrompt)
            ]
        };
    }

    internal static string BuildSchema(Type type)
    {
        var result = new StringBuilder();
        WriteSchema(result, type, 0, []);
        return result.ToString();
    }

    private static void WriteSchema(StringBuilder sb, Type type, int depth, HashSet<Type> seen)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Strings and enums are written as the quoted word "string"; bool and numbers as bare
        // words. A class with Name string, Count int and Tags List<string> gives { "Name":
        // "string", "Count": number, "Tags": [ "string" ] }.
        if (type == typeof(string) || type.IsEnum)
        {
            sb.Append("\"string\"");
            return;
        }
        if (type == typeof(bool))
        {
            sb.Append("bool");
            return;
        }
        if (type.IsPrimitive || type == typeof(decimal))
        {
            sb.Append("number");
            return;
        }
        // 字典按 JSON 对象写出，键总是字符串，示例值取字典的值类型。
        var dictionary = type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType
            && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)));
        // Dictionary keys are always written as "string", and only the value type is described.
        if (dictionary is not null)
        {
            sb.Append("{ \"string\": ");
            WriteSchema(sb, dictionary.GetGenericArguments()[1], depth + 1, seen);
            sb.Append(" }");
            return;
        }
        var element = GetEnumerableElement(type);
        if (element is not null)
        {
            sb.Append("[ ");
            // Depth is not increased here, so list nesting does not count toward the depth limit.
            WriteSchema(sb, element, depth, seen);
            sb.Append(" ]");
            return;
        }
        // Types at depth 5 or deeper, and types already on the current path (recursive types), are
        // written as {}.
        if (depth >= 5 || !seen.Add(type))
        {
            sb.Append("{}");
            return;
        }
        // Only public instance properties that can be both read and written appear in the sketch.
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p is { CanRead: true, CanWrite: true }).ToArray();
        sb.Append("{ ");
        for (var i = 0; i < properties.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }
            sb.Append('"').Append(properties[i].Name).Append("\": ");
            WriteSchema(sb, properties[i].PropertyType, depth + 1, seen);
        }
        sb.Append(" }");
        // seen tracks only the current path, so the same type can still be expanded again in a
        // sibling property.
        seen.Remove(type);
    }

    private static Type? GetEnumerableElement(Type type)
    {
        if (type.IsArray)
        {
            return type.GetElementType();
        }
        if (type == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
        {
            return null;
        }
        // A generic enumerable uses its first type argument. A non-generic one falls back to
        // object, which has no properties and is written as an empty object.
        return type.IsGenericType ? type.GetGenericArguments().FirstOrDefault() : typeof(object);
    }
}
