// Stand-in for the Godot engine (GodotSharp 4.4.1 API), written from the game's calls.
// Strict JSON read with System.Text.Json into Variants: objects become Godot dictionaries with
// string keys, arrays Godot arrays, every number a float (double).
using System;
using System.Text.Json;

namespace Godot;

public class Json : Resource
{
    public Json() { }

    public Variant Data { get; set; }

    public Error Parse(string jsonText, bool keepText = false)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonText);
            Data = ToVariant(doc.RootElement);
            return Error.Ok;
        }
        catch (JsonException)
        {
            return Error.ParseError;
        }
    }

    // Nil when the text is not valid JSON.
    public static Variant ParseString(string jsonString)
    {
        var json = new Json();
        return json.Parse(jsonString) == Error.Ok ? json.Data : default;
    }

    private static Variant ToVariant(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Collections.Dictionary();
                foreach (var p in e.EnumerateObject()) dict[p.Name] = ToVariant(p.Value);
                return dict;
            case JsonValueKind.Array:
                var arr = new Collections.Array();
                foreach (var item in e.EnumerateArray()) arr.Add(ToVariant(item));
                return arr;
            case JsonValueKind.String: return e.GetString()!;
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return default;
        }
    }
}
