using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

/// <summary>
/// JSON for content hashes that leaves out the metric fields (schema 9) while they hold their
/// defaults, so a row without metrics hashes as it did before those fields existed. Numbers in
/// them are written without trailing zeros: SQLite gives 10 back as 10.0.
/// </summary>
internal static class MetricCompatibleJson
{
    private static readonly (string Name, JsonNode? Default)[] MetricDefaults =
    [
        ("MetricUnit", null),
        ("NumberAllowsFraction", JsonValue.Create(true)),
        ("NumberMinimum", null),
        ("NumberMaximum", null),
        ("AnswerRequired", JsonValue.Create(true)),
        ("TextMaxLength", JsonValue.Create(2000)),
        ("NumberAnswer", null),
        ("TextAnswer", null)
    ];

    public static string Serialize<T>(T value, JsonSerializerOptions options)
    {
        var node = JsonSerializer.SerializeToNode(value, options);
        if (node is JsonObject fields)
        {
            foreach (var (name, defaultValue) in MetricDefaults)
            {
                if (fields.TryGetPropertyValue(name, out var field) && JsonNode.DeepEquals(field, defaultValue))
                    fields.Remove(name);
                else if (field is JsonValue metric && metric.TryGetValue<decimal>(out var number))
                    fields[name] = number / 1.0000000000000000000000000000m;
            }
        }

        return node?.ToJsonString(options) ?? "null";
    }
}
