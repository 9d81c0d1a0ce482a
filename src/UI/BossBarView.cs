/*
 * A boss health bar fixed at the top centre of the screen that follows one mob at a time. Report
 * chooses the tracked mob, sets its target health fraction and shows the bar. Drop, or two seconds
 * without a report, hides it. Each frame, _Process eases the fill toward the target, lets a pale
 * ghost bar trail behind it, and shifts the fill colour from green through yellow to red.
 */
using Godot;

namespace QubeQraft.UI
{
    public partial class BossBarView : Control
    {
        private const float Width = 460f;
        /// <summary>
        /// GhostLag is the ghost's easing rate per second, against 10 for the fill, so the ghost
        /// closes the gap much more slowly.
        /// </summary>
        private const float GhostLag = 1.6f;
        private const double StaleAfter = 2.0;

        private Label _name;
        private ColorRect _ghost, _fill;
        private Control _groove;

        /// <summary>
        /// A value of -1 means no mob is tracked.
        /// </summary>
        private int _bossId = -1;
        private float _target = 1f, _shown = 1f, _ghostShown = 1f;
        private double _lastReport;

        public override void _Ready()
        {
            Theme = UiTheme.Get();
            MouseFilter = MouseFilterEnum.Ignore;
            AnchorLeft = 0.5f; AnchorRight = 0.5f; AnchorTop = 0f; AnchorBottom = 0f;
            OffsetLeft = -Width / 2;
            OffsetRight = Width / 2;
            OffsetTop = 14; OffsetBottom = 58;
            Visible = false;

            var box = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            box.AddThemeConstantOverride("separation", 3);
            box.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(box);

            _name = new Label { HorizontalAlignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(Width, 0) };
            _name.AddThemeColorOverride("font_color", UiTheme.Gold);
            _name.AddThemeFontSizeOverride("font_size", 18);
            UiTheme.OutlineLabel(_name, 4);
            box.AddChild(_name);

            var frame = new PanelContainer { CustomMinimumSize = new Vector2(Width, 15) };
            var fb = new StyleBoxFlat { BgColor = new Color(0.06f, 0.05f, 0.05f, 0.92f), BorderColor = new Color(0, 0, 0, 0.55f) };
            fb.SetBorderWidthAll(1); fb.SetCornerRadiusAll(2); fb.SetContentMarginAll(1);
            frame.AddThemeStyleboxOverride("panel", fb);
            box.AddChild(frame);

            _groove = new Control { MouseFilter = MouseFilterEnum.Ignore };
            frame.AddChild(_groove);
            _ghost = new ColorRect { Color = new Color(1f, 1f, 1f, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
            _groove.AddChild(_ghost);
            _fill = new ColorRect { Color = new Color(0.30f, 0.85f, 0.25f, 1f), MouseFilter = MouseFilterEnum.Ignore };
            _groove.AddChild(_fill);
        }

        public void Report(int mobId, string name, float hpFrac)
        {
            // A different mob can take over only after the current one has gone two seconds
            // without a report. For example, if the current mob last reported at 10.0 s, a
            // newcomer reporting at 11.5 s is ignored and one at 12.1 s is accepted.
            if (_bossId != -1 && _bossId != mobId && Time.GetTicksMsec() / 1000.0 - _lastReport < 2.0)
                return;
            if (_bossId != mobId)
            {
                _bossId = mobId;
                _name.Text = name ?? "Boss";
                // Snapping all three values for a new mob stops the bar from animating out of the
                // previous mob's health.
                _shown = _ghostShown = _target = Mathf.Clamp(hpFrac, 0f, 1f);
            }
            _target = Mathf.Clamp(hpFrac, 0f, 1f);
            _lastReport = Time.GetTicksMsec() / 1000.0;
            Visible = true;
        }

        public void Drop(int mobId)
        {
            // Drops for any mob other than the tracked one are ignored.
            if (mobId != _bossId) return;
            _bossId = -1;
            Visible = false;
        }

        public override void _Process(double delta)
        {
            if (!Visible) return;
            if (Time.GetTicksMsec() / 1000.0 - _lastReport > StaleAfter)
            {
                _bossId = -1;
                Visible = false;
                return;
            }
            float dt = (float)delta;
            // The lerp factor is capped at 1, so a long frame snaps to the target instead of
            // overshooting it.
            _shown = Mathf.Lerp(_shown, _target, Mathf.Min(1f, 10f * dt));
            // The Max keeps the ghost from falling below the fill. When health rises, the ghost
            // moves up with the fill instead of lagging behind it.
            _ghostShown = Mathf.Max(_shown, Mathf.Lerp(_ghostShown, _target, Mathf.Min(1f, GhostLag * dt)));

            Vector2 size = _groove.Size;
            // The ghost was added before the fill, so the fill draws on top and the ghost shows
            // only where it is longer.
            _ghost.Position = Vector2.Zero;
            _ghost.Size = new Vector2(size.X * _ghostShown, size.Y);
            _fill.Position = Vector2.Zero;
            _fill.Size = new Vector2(size.X * _shown, size.Y);
            // For example, _shown = 0.75 gives the colour halfway between yellow and green, and
            // 0.25 gives the colour halfway between red and yellow.
            _fill.Color = _shown > 0.5f
                ? new Color(0.9f, 0.8f, 0.2f).Lerp(new Color(0.30f, 0.85f, 0.25f), (_shown - 0.5f) * 2f)
                : new Color(0.85f, 0.15f, 0.12f).Lerp(new Color(0.9f, 0.8f, 0.2f), _shown * 2f);
        }
    }
}
