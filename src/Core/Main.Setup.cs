/*
 * Sets up the Main node's visuals and starting state: the per-dimension atmosphere, the HUD and
 * the player's inventory. ApplyDimensionMood looks up a dimension record. If one is found, it
 * colours the environment, sky shader, sun and weather from that record's colour arrays, using
 * hard-coded fallbacks for missing entries; if none is found, it applies the overworld values from
 * VisualStyle. SetupHud creates every HUD control under one canvas layer and stores them in
 * fields. SetupInventory binds _hotbar and _inventoryUI, so it must run after SetupHud, and both
 * read _character.
 */
using System;
using System.Linq;
using Godot;
using QubeQraft.World;
using QubeQraft.Audio;
using QubeQraft.Inventory;
using QubeQraft.UI;

namespace QubeQraft.Core;

/// <summary>Bootstrap: builds the HUD, sets the atmosphere and sets up the player's inventory.</summary>
public partial class Main : Node3D
{
    /// <summary>Mood for the current dimension: its own sky, fog colour, light, music and weather.
    /// The overworld uses the graphics look from VisualStyle.</summary>
    public void ApplyDimensionMood(int dim)
    {
        // NPCs are a home-dimension feature — only the overworld shows them.
        foreach (var npc in GetTree().GetNodesInGroup("npc"))
            if (npc is Node3D n3) n3.Visible = dim == 0;

        // NPC visibility is already set before this check, so it changes even when there is no
        // environment to tint.
        if (_env is null) return;
        // When no record comes back, d is null and the method falls through to the overworld
        // branch below, whatever dim was passed.
        var d = DimensionDb.ByIndex(dim);

        // Music: the overworld has its own context, each dimension its theme.
        if (MusicManager.Instance is { } music)
            music.SetContext(dim == 0 ? "overworld" : d?.Key ?? "explore");

        // This fallback is used only for the ambient colour; fog, sky, sun and cloud reads each
        // pass their own default.
        var fallback = new Color(0.45f, 0.22f, 0.22f);
        if (d is not null)
        {
            // Switching the ambient source to a flat colour with zero sky contribution stops the
            // sky shader from lighting dimension scenes.
            _env.AmbientLightSource = Godot.Environment.AmbientSource.Color;
            _env.AmbientLightColor = Rgb(d.Ambient, fallback);
            _env.AmbientLightSkyContribution = 0f;
            // An unset or non-positive AmbientEnergy becomes 0.5 before the graphics-quality
            // factor is applied, so a record with 0 still gets 0.5 × GiAmbientFactor.
            _env.AmbientLightEnergy = (d.AmbientEnergy > 0f ? d.AmbientEnergy : 0.5f) * GraphicsQuality.GiAmbientFactor;
            // Fog needs both the player's distance-fog setting and a positive density; a density
            // of 0 turns fog off even when the setting is on.
            _env.FogEnabled = Settings.DistanceFog && d.FogDensity > 0f;
            _env.FogLightColor = Rgb(d.Fog, new Color(0.35f, 0.12f, 0.12f));
            _env.FogAerialPerspective = 0.45f;
            // Worked example: FogDensity 0.02 with SporeVisibility 0.5 gives 0.02 × (1 + 1) =
            // 0.04, and SporeVisibility 0 leaves the density unchanged.
            _env.FogDensity = d.FogDensity * (1f + d.SporeVisibility * 2f);   // thicker spores read as denser fog
            SetSky("sky_top", Rgb(d.SkyTop, new Color(0.12f, 0.04f, 0.06f)));
            SetSky("sky_horizon", Rgb(d.SkyHorizon, new Color(0.40f, 0.13f, 0.10f)));
            SetSky("ground_bottom", Rgb(d.GroundBottom, new Color(0.10f, 0.04f, 0.05f)));
            SetSky("ground_horizon", Rgb(d.GroundHorizon, new Color(0.30f, 0.10f, 0.09f)));
            // Clouds take their cast from the dimension's own light, so they read differently everywhere.
            var cast = Rgb(d.Fog, new Color(0.35f, 0.12f, 0.12f));
            // Brightness floor plus the strongest channel of the cast. With the default cast
            // (0.35, 0.12, 0.12): 0.35 + 0.65 × 0.35 ≈ 0.58.
            var base_ = 0.35f + 0.65f * Mathf.Max(cast.R, Mathf.Max(cast.G, cast.B));
            // Continuing that example: the warm grey (0.52, 0.47, 0.46) moved 35% toward the cast
            // gives a cloud colour of about (0.46, 0.35, 0.34).
            SetSky("cloud_color", new Color(base_ * 0.9f, base_ * 0.82f, base_ * 0.8f).Lerp(cast, 0.35f));
            _skyMat?.SetShaderParameter("cloud_amount", 0.55f);
            if (_sun is not null)
            {
                _sun.LightColor = Rgb(d.Sun, new Color(1f, 0.55f, 0.45f));
                // A non-positive SunEnergy falls back to 0.6, which is dimmer than the overworld's
                // fixed 1.1.
                _sun.LightEnergy = d.SunEnergy > 0f ? d.SunEnergy : 0.6f;
            }
            SetSkyCelestials(d);

            // The dimension branch does not set FogHeight, FogHeightDensity or sun_glow, so those
            // keep whatever value they last had.
            var look = VisualStyle.Current;
            // Scales the dimension's base contrast by the look's ratio to 1.13. A look contrast of
            // exactly 1.13 yields 1.12, and the saturation line below works the same way, with
            // 1.18 mapping to 1.08.
            _env.AdjustmentContrast = 1.12f * (look.Contrast / 1.13f);
            _env.AdjustmentSaturation = 1.08f * (look.Saturation / 1.18f);
            if (Settings.VolumetricFog)
                _env.VolumetricFogAlbedo = Rgb(d.Fog, new Color(0.35f, 0.12f, 0.12f)).Lerp(Colors.White, 0.45f);

            var kind = WeatherManager.KindFromKey(d.Weather);
            // Inferred weather compares red and blue with a 0.12 margin. A fog tint of (0.5, 0.2,
            // 0.2) gives Embers, (0.2, 0.2, 0.5) gives Bubbles, and the default (0.30, 0.2, 0.2)
            // differs by only 0.10, so it gives Motes.
            if (kind == WeatherManager.Kind.None)   // no declared weather: pick it from the fog tint
            {
                var tint = Rgb(d.Fog, new Color(0.30f, 0.2f, 0.2f));
                kind = tint.R > tint.B + 0.12f ? WeatherManager.Kind.Embers
                     : tint.B > tint.R + 0.12f ? WeatherManager.Kind.Bubbles : WeatherManager.Kind.Motes;
            }
            _weather?.SetWeather(kind, Settings.WeatherParticles);   // respects the particles preference

            // Returning here keeps the overworld settings below from overwriting the dimension
            // values.
            return;
        }

        // Overworld: the graphics look, from VisualStyle.
        var look2 = VisualStyle.Current;
        SetSkyCelestials(null);
        // The overworld lights from the sky instead, so the ambient colour and sky contribution
        // set in the dimension branch are left untouched.
        _env.AmbientLightSource = Godot.Environment.AmbientSource.Sky;
        _env.AmbientLightEnergy = 0.6f;
        _env.FogEnabled = Settings.DistanceFog;
        _env.FogLightColor = look2.FogColor;
        _env.FogDensity = look2.FogDensity;
        _env.FogAerialPerspective = look2.FogAerial;
        _env.FogHeightDensity = 0.045f;
        // Height fog is placed two units above sea level.
        _env.FogHeight = WorldParams.SeaLevel + 2;
        // Sandbox: no fog, no volumetrics — superflat worlds don't want a distance haze.
        if (_world is not null && _world.Theme == WorldTheme.Sandbox)
        {
            // The Sandbox theme overrides the fog setting assigned just above, so the player's
            // distance-fog preference has no effect there.
            _env.FogEnabled = false;
            _env.VolumetricFogEnabled = false;
        }
        SetSky("sky_top", look2.SkyTop);
        SetSky("sky_horizon", look2.SkyHorizon);
        SetSky("ground_bottom", new Color(0.30f, 0.32f, 0.28f));
        SetSky("ground_horizon", look2.GroundHorizon);
        SetSky("cloud_color", look2.CloudColor);
        _skyMat?.SetShaderParameter("cloud_amount", look2.CloudAmount);
        _skyMat?.SetShaderParameter("sun_glow", look2.SunGlow);
        if (_sun is not null)
        {
            _sun.LightColor = look2.SunColor;
            _sun.LightEnergy = 1.1f;
        }
        _env.AdjustmentContrast = look2.Contrast;
        _env.AdjustmentSaturation = look2.Saturation;
        // Volumetric fog albedo is tuned to blend with the distance fog
        // so near-ground mist and distance haze read as one continuous atmosphere.
        if (Settings.VolumetricFog)
            _env.VolumetricFogAlbedo = look2.FogColor.Lerp(Colors.White, 0.3f);
        // The overworld always asks for Motes; the particles preference decides whether they show.
        _weather?.SetWeather(WeatherManager.Kind.Motes, Settings.WeatherParticles);
    }

    /// <summary>
    /// Does nothing while _skyMat is null, so the sky calls above are safe before the sky material
    /// exists.
    /// </summary>
    private void SetSky(string param, Color c) => _skyMat?.SetShaderParameter(param, c);

    /// <summary>
    /// A null or shorter array gives the fallback. Entries past the third are ignored, and the
    /// result is always opaque.
    /// </summary>
    private static Color Rgb(float[]? a, Color fallback) =>
        a is not null && a.Length >= 3 ? new Color(a[0], a[1], a[2]) : fallback;

    /// <summary>Builds the whole HUD (bars, crosshair, minimap, overlays, indicators…) plus the player's
    /// panels.</summary>
    private void SetupHud()
    {
        // Card-style bars anchored to the bottom-left (name, colour, top edge, bottom edge, max, value).
        ProgressBar MakeBar(string name, Color color, float top, float bottom, double max, double value)
        {
            // The anchors are at the bottom-left, so negative top and bottom offsets measure
            // upward from the screen's bottom edge. The bar spans x 12 to 202, which matches the
            // 190 px minimum width.
            var bar = new ProgressBar { Name = name, MinValue = 0, MaxValue = max, Value = value, ShowPercentage = false,
                CustomMinimumSize = new Vector2(190, bottom - top),
                AnchorLeft = 0, AnchorTop = 1, AnchorRight = 0, AnchorBottom = 1,
                OffsetLeft = 12, OffsetRight = 202, OffsetTop = top, OffsetBottom = bottom, MouseFilter = Control.MouseFilterEnum.Ignore };
            // The fill gets a lighter top border of the same hue, drawn over a dark, brown-edged
            // background.
            var fill = new StyleBoxFlat { BgColor = color, BorderColor = color.Lightened(0.5f) };
            fill.SetCornerRadiusAll(3); fill.BorderWidthTop = 1;
            var bg = new StyleBoxFlat { BgColor = new Color(0.1f, 0.08f, 0.06f, 0.88f), BorderColor = new Color(0.52f, 0.35f, 0.19f, 0.9f) };
            bg.SetBorderWidthAll(1); bg.SetCornerRadiusAll(4);
            bar.AddThemeStyleboxOverride("fill", fill);
            bar.AddThemeStyleboxOverride("background", bg);
            return bar;
        }

        // Layer 1 draws over the default canvas layer 0, where the 3D view's 2D content sits.
        _hudLayer = new CanvasLayer { Name = "Hud", Layer = 1 };
        AddChild(_hudLayer);

        // On touch devices the top HUD column (mode + party + quest tracker) is shifted down.
        bool Touch = OS.HasFeature("mobile") || OS.GetName() is "Android" or "iOS" || CliHas("--touch");
        // The 84 px shift clears the bar stack, which moves to the top-left on touch.
        float TouchTopShift = Touch ? 84f : 0f;  // below the stacked level/xp/HP/SP/MP/breath bars

        _hudLayer.AddChild(new FpsCounter { Name = "Fps" });

        // Crosshair — the centre of the aim; it ignores the mouse.
        var crosshair = new Label { Text = "+", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f, OffsetLeft = -8, OffsetTop = -12, OffsetRight = 8, OffsetBottom = 12, MouseFilter = Control.MouseFilterEnum.Ignore };
        _hudLayer.AddChild(crosshair);
        // Holds a 0–1 fraction in steps of 0.001 and sits 16–24 px below screen centre, just under
        // the crosshair.
        _breakBar = new ProgressBar { Name = "BreakBar", MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false, Visible = false, CustomMinimumSize = new Vector2(80, 8), AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f, OffsetLeft = -40, OffsetTop = 16, OffsetRight = 40, OffsetBottom = 24, MouseFilter = Control.MouseFilterEnum.Ignore };
        _hudLayer.AddChild(_breakBar);

        // Spell-casting bar, just below the crosshair; hidden while not casting.
        _castBar = new ProgressBar { Name = "CastBar", MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false, Visible = false, CustomMinimumSize = new Vector2(160, 11), AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f, OffsetLeft = -80, OffsetTop = 32, OffsetRight = 80, OffsetBottom = 43, MouseFilter = Control.MouseFilterEnum.Ignore };
        var castFill = new StyleBoxFlat { BgColor = new Color(0.55f, 0.35f, 0.95f), BorderColor = new Color(0.8f, 0.65f, 1f) };
        castFill.SetCornerRadiusAll(3); castFill.BorderWidthTop = 1;
        var castBg = new StyleBoxFlat { BgColor = new Color(0.08f, 0.05f, 0.12f, 0.9f), BorderColor = new Color(0.45f, 0.35f, 0.65f, 0.9f) };
        castBg.SetBorderWidthAll(1); castBg.SetCornerRadiusAll(4);
        _castBar.AddThemeStyleboxOverride("fill", castFill);
        _castBar.AddThemeStyleboxOverride("background", castBg);
        _hudLayer.AddChild(_castBar);
        _castLabel = new Label { Name = "CastLabel", Visible = false, HorizontalAlignment = HorizontalAlignment.Center,
            AnchorLeft = 0.5f, AnchorTop = 0.5f, AnchorRight = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -130, OffsetTop = 14, OffsetRight = 130, OffsetBottom = 32, MouseFilter = Control.MouseFilterEnum.Ignore };
        _castLabel.AddThemeFontSizeOverride("font_size", 15);
        _castLabel.AddThemeColorOverride("font_color", new Color(0.88f, 0.8f, 1f));
        _castLabel.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _castLabel.AddThemeConstantOverride("outline_size", 4);
        _hudLayer.AddChild(_castLabel);
        // The help text and the faint hint share position (12, 30), so the hint sits where the
        // panel opens.
        _helpLabel = new Label { Text = ControlsHelp(), Position = new Vector2(12, 30), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _hudLayer.AddChild(_helpLabel);
        // Always-visible, faint "press F1" hint; the help panel itself starts hidden.
        _helpHint = new Label { Text = "[?] F1", Position = new Vector2(12, 30), MouseFilter = Control.MouseFilterEnum.Ignore, Modulate = new Color(1f, 1f, 1f, 0.35f) };
        _helpHint.AddThemeFontSizeOverride("font_size", 11);
        _hudLayer.AddChild(_helpHint);
        _minimap = new Minimap { Name = "Minimap" };
        _hudLayer.AddChild(_minimap);

        // The top-right column stacks the mode label at 8, the party label at 30 and the quest
        // tracker at 58, each plus TouchTopShift.
        _modeLabel = new Label { Text = "Tryb: Kreatywny", Visible = false, HorizontalAlignment = HorizontalAlignment.Right,
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -260, OffsetRight = -12, OffsetTop = 8 + TouchTopShift, MouseFilter = Control.MouseFilterEnum.Ignore };
        UiTheme.OutlineLabel(_modeLabel);
        _hudLayer.AddChild(_modeLabel);
        _partyLabel = new Label { Text = string.Empty, Visible = false, HorizontalAlignment = HorizontalAlignment.Right,
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -260, OffsetRight = -12, OffsetTop = 30 + TouchTopShift, MouseFilter = Control.MouseFilterEnum.Ignore };
        UiTheme.OutlineLabel(_partyLabel);
        _hudLayer.AddChild(_partyLabel);
        _toastLabel = new Label { Text = string.Empty, Visible = false, HorizontalAlignment = HorizontalAlignment.Center,
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0, OffsetLeft = -300, OffsetRight = 300, OffsetTop = 70, MouseFilter = Control.MouseFilterEnum.Ignore };
        _toastLabel.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
        UiTheme.OutlineLabel(_toastLabel);
        _hudLayer.AddChild(_toastLabel);

        // Bottom stack, measured upward from the screen's bottom edge: currency −150..−134, level
        // −132..−114, XP −112..−98, health −92..−76, stamina −72..−56, mana −52..−36 and breath
        // −32..−16.
        _healthBar = MakeBar("HealthBar", new Color(0.85f, 0.18f, 0.18f), -92f, -76f, _character.MaxHealth, _character.Health);
        _hudLayer.AddChild(_healthBar);
        _staminaBar = MakeBar("StaminaBar", new Color(0.30f, 0.70f, 0.25f), -72f, -56f, _character.MaxStamina, _character.Stamina);
        _hudLayer.AddChild(_staminaBar);
        // Max mana is clamped to at least 1, so a character with no mana still gets a valid range.
        _manaBar = MakeBar("ManaBar", new Color(0.25f, 0.45f, 0.85f), -52f, -36f, Mathf.Max(1, _character.MaxMana), _character.Mana);
        _hudLayer.AddChild(_manaBar);
        // Oxygen bar (swimming) — starts hidden.
        _breathBar = MakeBar("BreathBar", new Color(0.35f, 0.78f, 0.98f), -32f, -16f, 1, 1); _breathBar.Visible = false;
        _hudLayer.AddChild(_breathBar);
        // Underwater overlay: a tinted, vignetted screen-space effect driven by its "amount" parameter.
        _underwaterOverlay = new ColorRect { Name = "UnderwaterOverlay", MouseFilter = Control.MouseFilterEnum.Ignore };
        // The overlay covers the full screen but ignores the mouse, so clicks still reach the
        // controls beneath it.
        _underwaterOverlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Alpha is amount × (0.30 + 0.34·vignette + 0.20·suffocate). Fully submerged, that is 0.30
        // at the centre and up to 0.84 at a suffocating edge, and the caustic shimmer fades out as
        // suffocate rises.
        var uwShader = new Shader
        {
            Code = @"
shader_type canvas_item;
uniform float amount : hint_range(0.0, 1.0) = 0.0;   // 0 = dry, 1 = head fully underwater
uniform float suffocate : hint_range(0.0, 1.0) = 0.0; // rises as breath empties → red panic
void fragment() {
    vec2 d = UV - vec2(0.5);
    float vig = smoothstep(0.15, 0.85, length(d));           // darker toward the edges
    float caustic = 0.5 + 0.5 * sin(UV.x * 14.0 + TIME * 1.3) * sin(UV.y * 11.0 - TIME * 1.1);
    vec3 tint = mix(vec3(0.05, 0.30, 0.42), vec3(0.30, 0.06, 0.05), suffocate); // blue → red
    tint += 0.04 * caustic * (1.0 - suffocate);
    float a = amount * (0.30 + 0.34 * vig + 0.20 * suffocate);
    COLOR = vec4(tint, a);
}"
        };
        _underwaterOverlay.Material = new ShaderMaterial { Shader = uwShader };
        _hudLayer.AddChild(_underwaterOverlay);

        // Burning overlay: a warm, edge-vignetted red/orange that fades in while the player is on fire.
        _fireOverlay = new ColorRect { Name = "FireOverlay", MouseFilter = Control.MouseFilterEnum.Ignore };
        _fireOverlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Canvas UV y grows downward, so the flame band starts at y 0.45 and is strongest at the
        // bottom. f_h hashes each of 24 columns seven times a second for jitter, and alpha is
        // capped at 0.82.
        var fireShader = new Shader
        {
            Code = @"
shader_type canvas_item;
uniform float amount : hint_range(0.0, 1.0) = 0.0; // 0 = not burning, 1 = fully ablaze
float f_h(vec2 p) { p = fract(p * vec2(123.34, 345.45)); p += dot(p, p + 34.345); return fract(p.x * p.y); }
void fragment() {
    vec2 uv = UV;
    // Warm vignette around the whole frame.
    float edge = smoothstep(0.30, 0.95, length(uv - vec2(0.5)));
    // Flames lick UP from the bottom: a rising band, flickering per-column, jittered by noise.
    float band = smoothstep(0.45, 1.0, uv.y);
    float flick = 0.55 + 0.45 * sin(uv.x * 27.0 + TIME * 9.0) * sin(uv.x * 12.0 - TIME * 6.5);
    float n = f_h(vec2(floor(uv.x * 24.0), floor(TIME * 7.0)));
    float flame = band * (0.5 + 0.5 * flick) * (0.55 + 0.45 * n);
    vec3 hot = mix(vec3(1.0, 0.55, 0.12), vec3(1.0, 0.85, 0.35), flame); // orange core → yellow tips
    float a = amount * (0.20 * edge + 0.62 * flame);
    COLOR = vec4(hot, clamp(a, 0.0, 0.82));
}"
        };
        _fireOverlay.Material = new ShaderMaterial { Shader = fireShader };
        _hudLayer.AddChild(_fireOverlay);
        // An ExpToNext of zero or below still gives the XP bar a max of 1.
        _xpBar = MakeBar("XpBar", new Color(0.85f, 0.70f, 0.20f), -112f, -98f, Math.Max(_character.ExpToNext, 1L), _character.Exp);
        _hudLayer.AddChild(_xpBar);
        _levelLabel = new Label { Name = "LevelLabel", Text = $"Poz. {_character.Level}",
            AnchorLeft = 0, AnchorTop = 1, AnchorRight = 0, AnchorBottom = 1, OffsetLeft = 12, OffsetRight = 202, OffsetTop = -132, OffsetBottom = -114, MouseFilter = Control.MouseFilterEnum.Ignore };
        _levelLabel.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.7f));
        UiTheme.OutlineLabel(_levelLabel);
        _hudLayer.AddChild(_levelLabel);
        // Currency totals (bottom-left, above the level line).
        _currencyLabel = new Label { Name = "CurrencyLabel", AnchorLeft = 0, AnchorTop = 1, AnchorRight = 0, AnchorBottom = 1, OffsetLeft = 12, OffsetRight = 320, OffsetTop = -150, OffsetBottom = -134, MouseFilter = Control.MouseFilterEnum.Ignore };
        _currencyLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f));
        UiTheme.OutlineLabel(_currencyLabel);
        _hudLayer.AddChild(_currencyLabel);
        // Damage direction indicator.
        _damageIndicator = new DamageIndicator { Name = "DamageIndicator" };
        _hudLayer.AddChild(_damageIndicator);
        // Boss health bar.
        _bossBar = new BossBarView { Name = "BossBar" };
        _hudLayer.AddChild(_bossBar);
        // Status-effect strip.
        _statusBar = new StatusBar { Name = "StatusBar", Position = new Vector2(76, 96) };
        _hudLayer.AddChild(_statusBar);
        // On touch devices the whole left stack (currency/level/bars) moves to the top-left edge,
        // stacked one under another, and the status strip follows below it.
        if (Touch)
        {
            // Worked trace from y = 30 with a 4 px gap: currency 30–46, level 50–68, XP 72–86,
            // health 90–106, stamina 110–126, mana 130–146 and breath 150–166. The loop ends at y
            // = 170, which puts the status strip at (12, 176).
            const float gap = 4f;
            var touchBars = new Control[] { _currencyLabel, _levelLabel, _xpBar, _healthBar, _staminaBar, _manaBar, _breathBar };
            float y = 30f;
            foreach (var bar in touchBars)
            {
                float h = bar.OffsetBottom - bar.OffsetTop;
                // Any control whose height comes out at 1 px or less gets a default height of 16
                // px.
                if (h <= 1) h = 16;
                // Zeroing both anchors makes the offsets measure from the top edge instead of the
                // bottom.
                bar.AnchorTop = 0; bar.AnchorBottom = 0;
                bar.OffsetTop = y; bar.OffsetBottom = y + h;
                y += h + gap;
            }
            _statusBar.Position = new Vector2(12, y + 6f);   // strip row under the last bar
        }
        // Minimal quest tracker.
        _questTracker = new QuestTracker { Name = "QuestTracker" };
        _hudLayer.AddChild(_questTracker);
        // The tracker's top offset is set after it joins the tree, and its 58 px base shifts down
        // with the other top-right elements on touch.
        _questTracker.OffsetTop = 58 + TouchTopShift;
        // Target marker around a hovered entity.
        _targetMarker = new TargetMarker { Name = "TargetMarker" };
        _hudLayer.AddChild(_targetMarker);

        // Character panel.
        _characterPanel = new CharacterPanel { Name = "CharacterPanel" };
        _hudLayer.AddChild(_characterPanel);

        _hotbar = new HotbarView { Name = "Hotbar" }; _hudLayer.AddChild(_hotbar);
        _inventoryUI = new InventoryScreen { Name = "Inventory" }; _hudLayer.AddChild(_inventoryUI);
        _deathScreen = new DeathScreen { Name = "DeathScreen" }; _hudLayer.AddChild(_deathScreen);
        // Client-side cheat console.
        _cheatConsole = new CheatConsole { Name = "CheatConsole" }; _hudLayer.AddChild(_cheatConsole);
        // Admin panel — only outside a plain client.
        if (GameConfig.Kind != SessionKind.Client)
        {
            // Only non-client sessions get the admin panel, so _adminConsole stays unset for a
            // plain client.
            _adminConsole = new AdminConsole { Name = "AdminConsole" }; _hudLayer.AddChild(_adminConsole);
        }
        // Data editor — the in-game asset editor.
        _assetEditor = new Tools.DataEditorScreen { Name = "AssetEditor" }; _hudLayer.AddChild(_assetEditor);

    }

    private void SetupInventory()
    {
        // The hotbar and inventory screen bind to this new instance, so SetupHud must have created
        // them already.
        _inventory = new Inventory.Inventory();

        _hotbar.Bind(_inventory);
        _inventoryUI.Bind(_inventory);

        // On a successful load, the saved items and equipment are kept and stats are recomputed
        // with false. Otherwise the character gets the starter kit and the starting currencies.
        if (Persistence.InventorySave.Load(GameConfig.CharacterName, _inventory, _character.Equipment))
            _character.Recompute(false);
        else
        {
            AddStarterKit();   // fresh character: the starter kit
            // AddStarterKit has already recomputed with true, so a fresh character recomputes
            // twice.
            _character.Recompute(true);
            // A new character starts with some of each currency.
            _character.AddCurrency("gems", 50);
            _character.AddCurrency("gold", 50);
            _character.AddCurrency("marks", 25);
        }
        // Wallet and faction reputations travel separately from the inventory, but are still per character.
        Persistence.WalletSave.Load(GameConfig.CharacterName, _character);
        // Both loads run whether or not the inventory load succeeded, and both are keyed by the
        // same character name.
        Persistence.ReputationSave.Load(GameConfig.CharacterName, _character);
    }

    private void AddStarterKit()
    {
        // If the class lookup fails, or the class lists no starting items, the legacy sample gear
        // is used instead.
        var cls = Character.ClassDb.Get(_character.ClassKey);
        var kit = cls?.StartingItems;
        if (kit is not null && kit.Count > 0)
            foreach (var s in kit) GrantStartItem(s);
        else
            AddLegacySampleGear();          // no class kit resolved → the old hard-coded test gear

        // Survival basics are added after either kit, so every fresh character gets them.
        AddSurvivalBasics();
        _character.Recompute(true);
    }
}
