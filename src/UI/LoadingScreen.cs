/*
 * Full-screen loading overlay. _Ready builds a dark backdrop, a logo (or a text title when the
 * logo resource is absent), an animated status line, a pulsing hint and a hidden error detail.
 * Callers then update the status line and detail through SetMessage and SetDetail.
 */
using Godot;

namespace QubeQraft.UI;

public partial class LoadingScreen : Control
{
    private Label? _msg;
    private Label? _hint;
    private Label? _detail;
    private string _baseText = "Ładowanie świata";
    private double _t;

    public override void _Ready()
    {
        // Always keeps the dots and pulse animating while the tree is paused. Stop, here and on
        // the backdrop, swallows clicks meant for controls underneath.
        ProcessMode = ProcessModeEnum.Always;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var bg = new ColorRect { Color = new Color(0.06f, 0.07f, 0.10f) };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        bg.MouseFilter = MouseFilterEnum.Stop;
        AddChild(bg);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 18);
        center.AddChild(col);

        var logo = GD.Load<Texture2D>("res://assets/icons/app/logo.png");
        if (logo != null)
        {
            col.AddChild(new TextureRect { Texture = logo, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, CustomMinimumSize = new Vector2(440, 230), MouseFilter = MouseFilterEnum.Ignore });
        }
        else
        {
            var fallback = new Label { Text = "Qubelands", HorizontalAlignment = HorizontalAlignment.Center };
            fallback.AddThemeFontSizeOverride("font_size", 52);
            fallback.AddThemeColorOverride("font_color", new Color(0.93f, 0.86f, 0.70f));
            col.AddChild(fallback);
        }

        _msg = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _msg.AddThemeFontSizeOverride("font_size", 24);
        _msg.AddThemeColorOverride("font_color", new Color(0.82f, 0.70f, 0.45f));
        col.AddChild(_msg);

        _hint = new Label { Text = "Generowanie terenu — chwila cierpliwości…", HorizontalAlignment = HorizontalAlignment.Center };
        _hint.AddThemeFontSizeOverride("font_size", 15);
        _hint.AddThemeColorOverride("font_color", new Color(0.6f, 0.6f, 0.66f));
        col.AddChild(_hint);

        _detail = new Label { HorizontalAlignment = HorizontalAlignment.Center, Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(680, 0) };
        _detail.AddThemeFontSizeOverride("font_size", 13);
        _detail.AddThemeColorOverride("font_color", new Color(0.95f, 0.55f, 0.45f));
        col.AddChild(_detail);
    }

    /// <summary>
    /// This only stores the text. _Process appends the dots on the next frame.
    /// </summary>
    public void SetMessage(string text) => _baseText = text;

    public void SetDetail(string text)
    {
        // Calls made before _Ready has built the label are dropped.
        if (_detail == null) return;
        _detail.Visible = !string.IsNullOrEmpty(text);
        _detail.Text = text ?? "";
    }

    public override void _Process(double delta)
    {
        _t += delta;
        if (_msg != null)
        {
            // Cycles 0 to 3 dots, one step per half second: _t = 1.7 shows 3, and 2.0 wraps back
            // to 0.
            int dots = (int)(_t * 2.0) % 4;
            _msg.Text = _baseText + new string('.', dots);
        }
        // Hint opacity follows a sine between 0.55 and 1.0, repeating about every 2.1 seconds.
        if (_hint != null) _hint.Modulate = new Color(1, 1, 1, 0.55f + 0.45f * (float)((Mathf.Sin(_t * 3.0) + 1.0) * 0.5));
    }
}
