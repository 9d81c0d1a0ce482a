using System;
using System.Text.Json;
using QubeQraft.Data;
namespace QubeQraft.World;

/// <summary>
/// Content registry for the "world" category: each JSON file is applied as the world
/// parameters (sea level, bedrock, surface reference, max height, ore layers).
/// Clear restores the built-in defaults with no ores.
/// </summary>
public sealed class WorldParamsRegistry : IContentRegistry
{
    public string Category => "world";

    public void Clear()
    {
        // The sea level matches WorldGenerator's starting value of 26. With an empty ore list, the
        // Overworld has no ores until a file is loaded.
        WorldParams.Apply(new WorldParamsDef
        {
            SeaLevel = 26, BedrockY = 0, SurfaceRef = 28, MaxY = 127,
            Ores = Array.Empty<OreLayerDef>(),
        });
    }

    /// <summary>
    /// Names match case-insensitively, public fields are bound, and comments and trailing commas
    /// are allowed in the files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public void LoadFromJson(string json, string sourcePath)
    {
        // The ! only silences the nullable warning. A file holding just null passes null to Apply.
        WorldParams.Apply(JsonSerializer.Deserialize<WorldParamsDef>(json, Options)!);
    }
}
