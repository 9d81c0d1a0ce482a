using Godot;

namespace QubeQraft.UI;

/// <summary>
/// Always-visible locked-target marker: four corner brackets around the locked monster's screen position
/// with its distance, so the target stays trackable.
/// </summary>
public partial class TargetMarker : Control
{
    private static readonly Color Tint = new(1f, 0.35f, 0.30f, 1f);
    private const float Half = 22f;   // bracket half-extent (px)
    private const float Arm = 9f;     // bracket arm length (px)

    private bool _visible;
    private Vector2 _pos;
    private float _dist;

    public override void _Ready()
    {
        // The overlay covers the whole parent, so it must not swallow clicks meant for the game or
        // other UI.
        MouseFilter = MouseFilterEnum.Ignore;
        // Fill the parent so the stored screen position lands in the parent's canvas space on any window size.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>Show the marker at <paramref name="screenPos"/> (canvas px) with the locked <paramref name="distance"/>.</summary>
    public void Track(Vector2 screenPos, float distance)
    {
        _visible = true;
        _pos = screenPos;
        _dist = distance;
        // Redraw on every call because the position and distance change each time.
        QueueRedraw();
    }

    /// <summary>Hide the marker while there is no locked target.</summary>
    public void Clear()
    {
        // Already hidden means no redraw, so calling Clear every frame without a target costs
        // nothing.
        if (!_visible) return;
        _visible = false;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_visible) return;
        float x = _pos.X, y = _pos.Y;
        // A 44 px box centred on the target; at (100, 80) it spans x 78 to 122 and y 58 to 102.
        float left = x - Half, right = x + Half, top = y - Half, bottom = y + Half;
        // Four inward-facing corner brackets.
        DrawLine(new Vector2(left, top), new Vector2(left + Arm, top), Tint, 2f, false);
        DrawLine(new Vector2(left, top), new Vector2(left, top + Arm), Tint, 2f, false);
        DrawLine(new Vector2(right, top), new Vector2(right - Arm, top), Tint, 2f, false);
        DrawLine(new Vector2(right, top), new Vector2(right, top + Arm), Tint, 2f, false);
        DrawLine(new Vector2(left, bottom), new Vector2(left + Arm, bottom), Tint, 2f, false);
        DrawLine(new Vector2(left, bottom), new Vector2(left, bottom - Arm), Tint, 2f, false);
        DrawLine(new Vector2(right, bottom), new Vector2(right - Arm, bottom), Tint, 2f, false);
        DrawLine(new Vector2(right, bottom), new Vector2(right, bottom - Arm), Tint, 2f, false);
        // Distance readout under the bracket.
        Font font = ThemeDB.FallbackFont;
        // The baseline sits 14 px below the box, and "0" rounds to whole metres, so 12.6 shows "13
        // m". Without a font only the brackets are drawn.
        if (font is not null)
            DrawString(font, new Vector2(left, bottom + 14f), $"{_dist:0} m",
                HorizontalAlignment.Left, -1, 13, Tint);
    }
}
