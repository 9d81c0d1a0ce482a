/*
 * Draws a round base with a smaller knob and follows one finger at a time. The first press claims
 * that finger. Its drags move the knob and raise Moved with a vector scaled to the radius. Its
 * release recenters the knob and reports zero. Touches from other fingers are ignored.
 */
using System;
using Godot;

namespace QubeQraft.UI;

public partial class TouchJoystick : Control
{
    public event Action<Vector2> Moved;

    private Panel _base;
    private Panel _knob;
    /// <summary>
    /// A value of -1 means no finger is being followed; otherwise it holds the touch index that
    /// owns the joystick.
    /// </summary>
    private int _finger = -1;
    private float _diameter = 190f;
    private float KnobSize => _diameter * 0.42f;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;

        _base = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _base.SetAnchorsPreset(LayoutPreset.FullRect);
        _base.AddThemeStyleboxOverride("panel", Round(new Color(1, 1, 1, 0.22f)));
        AddChild(_base);

        _knob = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _knob.AddThemeStyleboxOverride("panel", Round(new Color(1, 1, 1, 0.5f)));
        AddChild(_knob);

        ApplySize();
    }

    public void SetDiameter(float d)
    {
        // The diameter is kept at 80 or more. Before _Ready the panels don't exist yet, so only
        // the field is stored and _Ready applies it.
        _diameter = Mathf.Max(80f, d);
        if (_base != null)
            ApplySize();
    }

    private void ApplySize()
    {
        var sz = new Vector2(_diameter, _diameter);
        Size = sz;
        CustomMinimumSize = sz;
        _knob.Size = new Vector2(KnobSize, KnobSize);
        CenterKnob();
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch { Pressed: true } t when _finger < 0:
                _finger = t.Index;
                UpdateKnob(t.Position);
                AcceptEvent();
                break;

            case InputEventScreenTouch t when !t.Pressed && t.Index == _finger:
                _finger = -1;
                CenterKnob();
                Moved?.Invoke(Vector2.Zero);
                AcceptEvent();
                break;

            case InputEventScreenDrag d when d.Index == _finger:
                UpdateKnob(d.Position);
                AcceptEvent();
                break;
        }
    }

    private void UpdateKnob(Vector2 localPos)
    {
        float r = _diameter / 2f;
        var center = new Vector2(r, r);
        var delta = localPos - center;
        // The offset is clamped to the base circle. With a diameter of 190, r is 95, so a touch
        // 190 px right of center becomes (95,0) and is reported as (1,0).
        if (delta.Length() > r) delta = delta.Normalized() * r;
        // Subtracting half the knob size puts the knob's center, not its corner, under the touch.
        _knob.Position = center + delta - new Vector2(KnobSize / 2, KnobSize / 2);
        Moved?.Invoke(delta / r);    // -1..1 each axis
    }

    private void CenterKnob()
    {
        _knob.Position = new Vector2(_diameter / 2 - KnobSize / 2, _diameter / 2 - KnobSize / 2);
    }

    private static StyleBoxFlat Round(Color color)
    {
        var sb = new StyleBoxFlat { BgColor = color };
        // A radius far larger than the panel makes the corners fully round.
        sb.SetCornerRadiusAll(1000);
        sb.SetBorderWidthAll(2);
        sb.BorderColor = new Color(0, 0, 0, 0.4f);
        return sb;
    }
}
