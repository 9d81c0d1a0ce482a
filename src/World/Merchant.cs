using Godot;

namespace QubeQraft.World;

/// <summary>
/// A stationary merchant on the world map. Carries an `NpcKey` (matching a
/// data/npcs.json entry) so the player can `/talk <key>` to them and get
/// a one-line bark out of Ollama in character. Renders as a colour-tinted
/// capsule with a billboarded nameplate above; no movement, no animation
/// — the only thing that makes it feel "NPC" is the chat dialogue.
///
/// We deliberately don't pull in the full Mob system for this — that
/// system is built around AI behaviour (WANDER / CHASE) and drops that
/// don't make sense for a vendor. A merchant is just a marker.
/// </summary>
public partial class Merchant : Node3D
{
    [Export] public string NpcKey = "";

    public override void _Ready()
    {
        // Tag for /talk lookups and the /tp command.
        AddToGroup("npc");

        // Try to load Kenney's blocky-characters model. Falls back to the
        // original capsule placeholder if the .glb isn't there (e.g. the
        // import hasn't been done yet on a fresh checkout).
        var npcDef = NpcDb.Get(NpcKey);
        string displayName = npcDef?.DisplayName ?? "Merchant";
        // Only the first three components are read, so any fourth value is ignored; a colour list
        // shorter than three, or a missing profile, falls back to the default gold.
        Color tint = npcDef?.Color is { Length: >= 3 } rgb
            ? new Color(rgb[0], rgb[1], rgb[2])
            : new Color(0.85f, 0.72f, 0.3f);

        // Data-supplied `model` key wins; fall back to the NPC key (which
        // happens to match the asset filename for every starter NPC).
        string npcModelName = string.IsNullOrEmpty(npcDef?.Model) ? npcDef?.Key : npcDef!.Model;
        Node3D body = NpcModel.TryLoad(npcModelName);

        // Capsule fallback. If the Kenney GLB couldn't load, render the old
        // plain colored capsule so the NPC is still visible (just unstyled).
        if (body == null)
        {
            var mi = new MeshInstance3D { Name = "Body" };
            mi.Mesh = new CapsuleMesh { Radius = 0.35f, Height = 1.8f };
            mi.MaterialOverride = new StandardMaterial3D { AlbedoColor = tint };
            // Height 1.8 centred at 0.9 puts the capsule's base at the node origin, so the
            // merchant stands on the tile rather than sinking half into it.
            mi.Position = new Vector3(0, 0.9f, 0);
            body = mi;
        }
        AddChild(body);

        // At 2.15 the nameplate clears the 1.8-tall capsule, and NoDepthTest draws it over terrain
        // and blocks.
        var label = new Label3D
        {
            Text = displayName,
            Position = new Vector3(0, 2.15f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 56,
            Modulate = new Color(1.0f, 0.95f, 0.7f),
            NoDepthTest = true,
        };
        AddChild(label);
    }
}
