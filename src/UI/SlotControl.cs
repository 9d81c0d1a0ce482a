using System;
using Godot;
using QubeQraft.Items;

namespace QubeQraft.UI;

/// <summary>
/// One item slot (hotbar, backpack, crafting grid, result, equipment): icon, count, spell tag,
/// cooldown ring. A left click is reported on release, so a press that turns into a drag is not
/// a click; drag and drop goes through Godot's own drag data and ends in OnDropFrom.
/// </summary>
public partial class SlotControl : Control
{
    public enum Region { Inventory, Crafting, Result, Equipment }

    public int Index { get; }
    public Region Kind { get; }

    public event Action<SlotControl, MouseButton> Clicked;
    /// <summary>Asked before a drag starts; null or false = this slot cannot be dragged.</summary>
    public Func<SlotControl, bool> CanDragFrom;
    /// <summary>Drop on this slot (target) of a drag that started on another slot (source).</summary>
    public Action<SlotControl, SlotControl> OnDropFrom;

    private static readonly Color Frame = new(0.52f, 0.35f, 0.19f, 0.9f);
    private static readonly Color Fill = new(0.12f, 0.09f, 0.07f, 0.82f);

    private readonly StyleBoxFlat _box;
    private readonly Panel _bg;
    private readonly ColorRect _swatch;
    private readonly TextureRect _icon;
    private readonly Label _tag;
    private readonly Label _count;
    private readonly ColorRect _cooldownShade;
    private readonly RadialTimer _ring;
    private readonly Label _cooldownText;

    private bool _highlight;
    private bool _leftDown;
    private Color _accent = Frame;
    private Tween _flash;

    public SlotControl(int index, Region kind)
    {
        Index = index;
        Kind = kind;
        CustomMinimumSize = new Vector2(48, 48);
        Size = new Vector2(48, 48);
        MouseFilter = MouseFilterEnum.Stop;

        _box = new StyleBoxFlat { BgColor = Fill, BorderColor = Frame };
        _box.SetBorderWidthAll(2);
        _box.SetCornerRadiusAll(4);
        _bg = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        _bg.AddThemeStyleboxOverride("panel", _box);
        _bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_bg);

        // Coloured square for items and spells without icon art.
        _swatch = new ColorRect { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _swatch.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _swatch.OffsetLeft = _swatch.OffsetTop = 8;
        _swatch.OffsetRight = _swatch.OffsetBottom = -8;
        AddChild(_swatch);

        _icon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _icon.OffsetLeft = _icon.OffsetTop = 4;
        _icon.OffsetRight = _icon.OffsetBottom = -4;
        AddChild(_icon);

        _tag = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
        };
        _tag.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _tag.AddThemeFontSizeOverride("font_size", 13);
        UiTheme.OutlineLabel(_tag, 3);
        AddChild(_tag);

        _count = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _count.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _count.OffsetRight = -3;
        _count.OffsetBottom = 1;
        _count.AddThemeFontSizeOverride("font_size", 13);
        UiTheme.OutlineLabel(_count, 3);
        AddChild(_count);

        // Cooldown: dark veil + depleting ring + seconds left.
        _cooldownShade = new ColorRect { Color = new Color(0f, 0f, 0f, 0.55f), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _cooldownShade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_cooldownShade);
        _ring = new RadialTimer { MouseFilter = MouseFilterEnum.Ignore, Visible = false, RingColor = UiTheme.Gold };
        _ring.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_ring);
        _cooldownText = new Label
        {
            MouseFilter = MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visible = false,
        };
        _cooldownText.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _cooldownText.AddThemeFontSizeOverride("font_size", 14);
        UiTheme.OutlineLabel(_cooldownText, 3);
        AddChild(_cooldownText);
    }

    /// <summary>Shows an item stack (empty stack = empty slot).</summary>
    public void SetStack(ItemStack stack)
    {
        _tag.Text = "";
        ItemType t = stack.IsEmpty ? null : stack.Type;
        if (t == null)
        {
            _icon.Texture = null;
            _swatch.Visible = false;
            _count.Text = "";
            // An unknown id still shows its number so the slot does not look empty.
            if (!stack.IsEmpty) _tag.Text = "#" + (ushort)stack.Id;
            TooltipText = "";
            SetAccent(Frame);
            return;
        }
        var icon = ItemIcons.For(t);
        _icon.Texture = icon;
        _swatch.Visible = icon == null;
        _swatch.Color = t.Color;
        // Without art the first letters of the name stand in for the icon.
        if (icon == null) _tag.Text = Short(t.Name);
        _count.Text = stack.Count > 1 ? stack.Count.ToString() : "";
        TooltipText = stack.Count > 1 ? $"{t.Name} ×{stack.Count}" : t.Name;
        SetAccent(ItemIcons.ContentColor(t, Frame));
    }

    /// <summary>Shows a spell: its icon art, or the short tag on its colour.</summary>
    public void ShowSpell(string key, string tag, Color color)
    {
        var icon = ItemIcons.ForSpell(key);
        _icon.Texture = icon;
        _swatch.Visible = icon == null;
        _swatch.Color = new Color(color.R, color.G, color.B, 0.85f);
        _tag.Text = icon == null ? tag ?? "" : "";
        _count.Text = "";
        TooltipText = Spells.SpellDb.Get(key)?.Name ?? "";
        SetAccent(ItemIcons.ContentColorSpell(key, color));
    }

    public void SetHighlight(bool on)
    {
        _highlight = on;
        ApplyBorder();
    }

    public void SetDimmed(bool on)
    {
        Modulate = new Color(1f, 1f, 1f, on ? 0.38f : 1f);
    }

    /// <summary>frac = share of the cooldown still to run (1 just used, 0 ready).</summary>
    public void SetCooldown(float frac, float secondsLeft)
    {
        bool active = frac > 0.001f;
        _cooldownShade.Visible = active;
        _ring.Visible = active;
        _cooldownText.Visible = active && secondsLeft >= 0.05f;
        if (!active) return;
        _ring.Fraction = 1f - Mathf.Clamp(frac, 0f, 1f);
        _ring.QueueRedraw();
        // The veil shrinks from the top as the cooldown runs out.
        _cooldownShade.AnchorTop = 1f - Mathf.Clamp(frac, 0f, 1f);
        _cooldownShade.OffsetTop = 0;
        _cooldownText.Text = secondsLeft >= 10f ? $"{secondsLeft:0}" : $"{secondsLeft:0.0}";
    }

    /// <summary>Short red pulse: the action on this slot was refused.</summary>
    public void FlashDenied()
    {
        _flash?.Kill();
        _bg.SelfModulate = new Color(1.8f, 0.35f, 0.35f, 1f);
        _flash = CreateTween();
        _flash.TweenProperty(_bg, "self_modulate", Colors.White, 0.35);
    }

    private void SetAccent(Color c)
    {
        _accent = new Color(c.R, c.G, c.B, 0.9f);
        ApplyBorder();
    }

    private void ApplyBorder()
    {
        _box.BorderColor = _highlight ? UiTheme.Gold : _accent;
        _box.SetBorderWidthAll(_highlight ? 3 : 2);
    }

    private static string Short(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Żelazny miecz" → "ŻM", a single word keeps its first two letters.
        if (parts.Length >= 2) return (parts[0][..1] + parts[1][..1]).ToUpperInvariant();
        return parts[0].Length >= 2 ? char.ToUpperInvariant(parts[0][0]) + parts[0][1..2] : parts[0].ToUpperInvariant();
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                if (mb.Pressed) _leftDown = true;
                else if (_leftDown)
                {
                    _leftDown = false;
                    // Released outside the slot = no click (like a button).
                    if (new Rect2(Vector2.Zero, Size).HasPoint(mb.Position))
                        Clicked?.Invoke(this, MouseButton.Left);
                }
                AcceptEvent();
                break;
            case InputEventMouseButton { Pressed: true } mb:
                Clicked?.Invoke(this, mb.ButtonIndex);
                AcceptEvent();
                break;
            default:
                // A focused slot (keyboard or pad navigation) takes accept as a left click.
                if (@event.IsActionPressed("ui_accept") && HasFocus())
                {
                    Clicked?.Invoke(this, MouseButton.Left);
                    AcceptEvent();
                }
                break;
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        if (CanDragFrom == null || !CanDragFrom(this)) return default;
        // The press became a drag, so its release is no click.
        _leftDown = false;
        var preview = new TextureRect
        {
            Texture = _icon.Texture,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Size = new Vector2(40, 40),
            Modulate = new Color(1f, 1f, 1f, 0.8f),
        };
        if (_icon.Texture == null)
        {
            var swatch = new ColorRect { Color = _swatch.Color, Size = new Vector2(32, 32), Position = new Vector2(4, 4) };
            preview.AddChild(swatch);
        }
        SetDragPreview(preview);
        return this;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        return OnDropFrom != null && data.AsGodotObject() is SlotControl src && src != this;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        if (data.AsGodotObject() is SlotControl src && IsInstanceValid(src))
            OnDropFrom?.Invoke(this, src);
    }
}
