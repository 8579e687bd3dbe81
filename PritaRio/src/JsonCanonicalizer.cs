/*
 * Produces compact JSON text with object keys sorted at every depth, so objects whose only
 * difference is key order give the same string; array order is kept.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class JsonCanonicalizer
{
    public static string ToCanonicalJson(JsonNode? node)
    {
        return SortObject(node)?.ToJsonString(new JsonSerializerOptions { WriteIndented = false }) ?? "null";
    }

    private static JsonNode? SortObject(JsonNode? node)
    {
        if (node is null)
            return JsonValue.Create<object?>(null);

        // Leaves are cloned because a node can have only one parent and could not join the new
        // tree otherwise.
        JsonNode result = node switch
        {
            JsonObject obj => SortObject(obj),
            JsonArray arr => SortArray(arr),
            _ => node.DeepClone()
        };

        return result;
    }

    private static JsonObject SortObject(JsonObject obj)
    {
        var outObj = new JsonObject();
        // For example, {"b":1,"a":2} becomes {"a":2,"b":1}.
        foreach (var kv in obj.OrderBy(k => k.Key))
            outObj[kv.Key] = SortObject(kv.Value);
        return outObj;
    }

    private static JsonArray SortArray(JsonArray arr)
    {
        var outArr = new JsonArray();
        foreach (var item in arr)
            outArr.Add(SortObject(item));
        return outArr;
    }
}
