using System;
using System.Collections.Generic;
using Godot;

namespace QubeQraft.UI;

/// <summary>
/// On-screen controls of touch mode: the move stick (left), dragging anywhere else turns the
/// camera, and round buttons Kop/Staw/Skok/Kuc/Bieg/Użyj/Cel/Eq/Kam/Ręce, the hand buttons L/P,
/// slot arrows, drop and ≡ (pause menu). Each button follows its own finger, so several can be
/// held at once (e.g. stick + sprint + jump).
/// </summary>
public partial class TouchControls : Control
{
    private Player.Player? _player;
    private LookPad _look = null!;
    private TouchJoystick _stick = null!;
    private readonly List<(Panel Pad, Label Text, Action<Vector2, float> Place)> _pads = new();

    private static readonly Color PadFill = new(1f, 1f, 1f, 0.2f);
    private static readonly Color PadFillDown = new(1f, 0.9f, 0.6f, 0.45f);

    public void Setup(Player.Player player)
    {
        _player = player;
        if (_look != null) _look.Player = player;
    }

    public override void _Ready()
    {
        // The root lets touches through; the look pad under everything takes what no button takes.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _look = new LookPad { Player = _player };
        _look.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_look);

        _stick = new TouchJoystick();
        _stick.Moved += v => _player?.SetTouchMove(v);
        AddChild(_stick);

        // Layout in units of the button size s, from the bottom-right corner (big cluster) and
        // the bottom-left corner above the stick (slot arrows, drop).
        float Right(Vector2 vp, float s, float col) => vp.X - 20f - (col + 1) * s - col * 10f;
        float Bottom(Vector2 vp, float s, float row) => vp.Y - 20f - (row + 1) * s - row * 10f;
        // The hotbar's side columns (14 px margin, 48 px slots) lie on a layer above this one.
        const float HotbarClear = 72f;

        Hold("Skok", 1.3f, (vp, s) => new Vector2(vp.X - 20f - 1.3f * s, vp.Y - 20f - 1.3f * s), d => _player?.SetTouchJump(d));
        Hold("Kop", 1f, (vp, s) => new Vector2(Right(vp, s, 1) - 0.3f * s, Bottom(vp, s, 0)), d => _player?.SetTouchBreak(d));
        Hold("Kuc", 1f, (vp, s) => new Vector2(Right(vp, s, 2) - 0.3f * s, Bottom(vp, s, 0)), d => _player?.SetTouchCrouch(d));
        Tap("Staw", 1f, (vp, s) => new Vector2(Right(vp, s, 1) - 0.3f * s, Bottom(vp, s, 1) - 0.3f * s), () => _player?.TouchPlace());
        Hold("Bieg", 1f, (vp, s) => new Vector2(Right(vp, s, 2) - 0.3f * s, Bottom(vp, s, 1) - 0.3f * s), d => _player?.SetTouchSprint(d));
        Hold("P", 0.8f, (vp, s) => new Vector2(vp.X - 20f - 1.05f * s, Bottom(vp, s, 1) - 0.3f * s), d => _player?.SetTouchRightHand(d));
        Hold("L", 0.8f, (vp, s) => new Vector2(Right(vp, s, 1) - 0.3f * s, Bottom(vp, s, 2) - 0.3f * s), d => _player?.SetTouchLeftHand(d));
        Tap("Ręce", 0.8f, (vp, s) => new Vector2(Right(vp, s, 2) - 0.3f * s, Bottom(vp, s, 2) - 0.3f * s), () => _player?.TouchSwapHand());
        // Right column, going up above the cluster, clear of the hotbar's column.
        string[] column = { "Użyj", "Cel", "Eq", "Kam" };
        Action[] columnActions =
        {
            () => _player?.TouchInteract(), () => _player?.TouchTargetLock(),
            () => _player?.TouchToggleInventory(), () => _player?.TouchCameraView(),
        };
        for (int i = 0; i < column.Length; i++)
        {
            int row = i;
            Tap(column[i], 0.8f, (vp, s) => new Vector2(vp.X - HotbarClear - 0.8f * s, Bottom(vp, s, 2) - 0.3f * s - (row + 1) * (0.8f * s + 10f)), columnActions[i]);
        }
        Tap("≡", 0.7f, (vp, s) => new Vector2(vp.X - HotbarClear - 0.7f * s, 20f), () => _player?.TouchPause());
        // Above the stick: slot arrows for the active hand and drop.
        Tap("‹", 0.7f, (vp, s) => new Vector2(HotbarClear, StickTop(vp) - 0.7f * s - 12f), () => _player?.TouchPrevSlot());
        Tap("›", 0.7f, (vp, s) => new Vector2(HotbarClear + 10f + 0.7f * s, StickTop(vp) - 0.7f * s - 12f), () => _player?.TouchNextSlot());
        Tap("Wyrzuć", 0.7f, (vp, s) => new Vector2(HotbarClear + 20f + 1.4f * s, StickTop(vp) - 0.7f * s - 12f), () => _player?.TouchDrop());

        GetViewport().SizeChanged += Relayout;
        Relayout();
    }

    public override void _ExitTree()
    {
        GetViewport().SizeChanged -= Relayout;
    }

    private float StickDiameter(Vector2 vp) => Mathf.Clamp(vp.Y * 0.3f, 150f, 260f);

    private float StickTop(Vector2 vp) => vp.Y - 30f - StickDiameter(vp);

    private void Relayout()
    {
        var vp = GetViewportRect().Size;
        float d = StickDiameter(vp);
        _stick.SetDiameter(d);
        _stick.Position = new Vector2(30f, vp.Y - 30f - d);
        // The button unit follows the screen height: 60..100 px.
        float s = Mathf.Clamp(vp.Y * 0.11f, 60f, 100f);
        foreach (var (pad, text, place) in _pads) place(vp, s);
    }

    private void Hold(string text, float scale, Func<Vector2, float, Vector2> pos, Action<bool> onChange)
        => AddPad(text, scale, pos, onChange, null);

    private void Tap(string text, float scale, Func<Vector2, float, Vector2> pos, Action onTap)
        => AddPad(text, scale, pos, null, onTap);

    private void AddPad(string text, float scale, Func<Vector2, float, Vector2> pos, Action<bool> onChange, Action onTap)
    {
        var box = new StyleBoxFlat { BgColor = PadFill, BorderColor = new Color(0f, 0f, 0f, 0.4f) };
        box.SetCornerRadiusAll(1000);
        box.SetBorderWidthAll(2);
        var pad = new Panel { MouseFilter = MouseFilterEnum.Stop };
        pad.AddThemeStyleboxOverride("panel", box);
        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        UiTheme.OutlineLabel(label, 4);
        pad.AddChild(label);
        AddChild(pad);

        // One finger per button: a second finger landing on a held button is ignored.
        int finger = -1;
        pad.GuiInput += e =>
        {
            switch (e)
            {
                case InputEventScreenTouch { Pressed: true } t when finger < 0:
                    finger = t.Index;
                    box.BgColor = PadFillDown;
                    onChange?.Invoke(true);
                    onTap?.Invoke();
                    pad.AcceptEvent();
                    break;
                case InputEventScreenTouch t when !t.Pressed && t.Index == finger:
                    finger = -1;
                    box.BgColor = PadFill;
                    onChange?.Invoke(false);
                    pad.AcceptEvent();
                    break;
                case InputEventScreenDrag dr when dr.Index == finger:
                    pad.AcceptEvent();
                    break;
            }
        };

        _pads.Add((pad, label, (vp, s) =>
        {
            float size = s * scale;
            pad.Size = new Vector2(size, size);
            pad.Position = pos(vp, s);
            label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(Mathf.Clamp(size * 0.24f, 12f, 24f)));
        }));
    }
}
