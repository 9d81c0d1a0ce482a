namespace QubeQraft.Items;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

/// <summary>Kolor w plikach danych: tablica [r, g, b] albo [r, g, b, a] (0..1).</summary>
public sealed class ColorJsonConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("kolor: oczekiwano tablicy [r, g, b]");
        var v = new List<float>(4);
        // Components beyond the fourth are read but ignored. A non-number token makes GetSingle
        // throw.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            v.Add(reader.GetSingle());
        if (v.Count < 3) throw new JsonException("kolor: za mało składowych");
        // Missing alpha defaults to 1, which is opaque.
        return new Color(v[0], v[1], v[2], v.Count > 3 ? v[3] : 1f);
    }

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.R);
        writer.WriteNumberValue(value.G);
        writer.WriteNumberValue(value.B);
        // Alpha is written only below 1, so opaque colours round-trip as three numbers.
        if (value.A < 1f) writer.WriteNumberValue(value.A);
        writer.WriteEndArray();
    }
}
