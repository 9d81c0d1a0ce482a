/*
 * Drives a real single-player session frame by frame to check player movement, damage, overlays,
 * interaction and the HUD. Each test starts through StartOnFlatGround, which launches the game,
 * dismisses the first-run tutorial, turns off ambient mob spawns and sets the player on a flat
 * plane at a known spot. The test then feeds key or touch events through Input, advances the
 * engine with Frames and asserts on position, health or UI nodes. The static GameConfig fields are
 * assigned before GameHost.Start is called.
 */
using System;
using System.Linq;
using Godot;
using QubeQraft.Core;
using QubeQraft.World;
using Xunit;

namespace QubeQraft.Tests;

public class PlayerTests
{
    /// <summary>
    /// A fixed step of one sixtieth of a second, so 60 frames advance one second of game time.
    /// </summary>
    private const float Frame = 1f / 60f;

    // A single-player session as the menu starts it; the world is switched to the flat Sandbox
    // plane (top block at y 8) and the player put down away from the hub NPCs.
    private static (SceneTree Tree, Main Main, Player.Player Player) StartOnFlatGround(params string[] args)
    {
        GameConfig.Kind = SessionKind.SinglePlayer;
        GameConfig.AutoStart = true;
        var tree = GameHost.Start(args);
        var main = tree.Root.GetNode<Main>("Main");
        var player = main.GetNode<Player.Player>("Player");
        // A fresh user folder means a first run: the tutorial opens over the world; skip it.
        Assert.True(GameHost.RunUntil(tree, () => main.GetNodeOrNull("Tutorial") != null, 600));
        // Searches every Button under the tutorial recursively and presses the matching one by
        // emitting Pressed directly, so no mouse event is needed.
        foreach (var b in main.GetNode("Tutorial").FindChildren("*", "Button", true, false))
            if (((Button)b).Text == "Pomiń") b.EmitSignal(BaseButton.SignalName.Pressed);
        // Confirms that dismissing the tutorial released the input lock before any movement is
        // simulated.
        Assert.False(player.InputBlocked);
        // No ambient mobs: only the damage under test reaches the player.
        player.Mobs.DevNoAmbientSpawn = true;
        player.World.SwitchDimension(0, player.World.BaseSeed, WorldTheme.Sandbox, new Vector3(40f, 0f, 40f));
        // An x and z of 40.5 centre the player on block 40, and y 9 is the top face of the ground
        // block at y 8.
        player.RestoreSpawn(40.5f, 9f, 40.5f);
        // Ten frames let the body settle on the floor before tests assert IsOnFloor.
        Frames(tree, 10);
        return (tree, main, player);
    }

    /// <summary>
    /// Each pass runs one engine step with the given delta, so a delta of 0.1 covers six times as
    /// much game time per frame.
    /// </summary>
    private static void Frames(SceneTree tree, int n, float delta = Frame)
    {
        for (int i = 0; i < n; i++) EngineLoop.Iteration(tree, delta);
    }

    /// <summary>
    /// Sets both Keycode and PhysicalKeycode so the event matches an action bound by either one.
    /// </summary>
    private static void Press(Key key, bool pressed) =>
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });

    [Fact]
    public void WalksAndJumpsOnFlatGround()
    {
        var (tree, _, p) = StartOnFlatGround();
        Assert.True(p.IsOnFloor());
        Assert.Equal(9f, p.GlobalPosition.Y, 0.05f);

        Press(Key.W, true);
        Frames(tree, 60);
        Press(Key.W, false);
        // Sixty frames at 1/60 make one second of walking; the two extra frames come after the
        // release and before the position check.
        Frames(tree, 2);
        // Facing -Z (yaw 0): one second at walking speed.
        Assert.InRange(40.5f - p.GlobalPosition.Z, 3.5f, 5f);
        // An unchanged X shows the motion was straight ahead with no sideways drift.
        Assert.Equal(40.5f, p.GlobalPosition.X, 0.05f);
        Assert.Equal(9f, p.GlobalPosition.Y, 0.05f);
        Assert.True(p.IsOnFloor());

        Press(Key.Space, true);
        Frames(tree, 2);
        Press(Key.Space, false);
        // Tracks the highest Y over 20 frames. A peak between 10 and 10.5 means the feet rose one
        // to one and a half blocks above the ground at 9.
        float top = 0f;
        for (int i = 0; i < 20; i++)
        {
            Frames(tree, 1);
            top = Math.Max(top, p.GlobalPosition.Y);
        }
        Assert.False(p.IsOnFloor());
        Assert.InRange(top, 10f, 10.5f);
        // Forty more frames give the body time to land again.
        Frames(tree, 40);
        Assert.True(p.IsOnFloor());
        Assert.Equal(9f, p.GlobalPosition.Y, 0.05f);
    }

    [Fact]
    public void TouchStickDraggedUpWalksForward()
    {
        var (tree, main, p) = StartOnFlatGround("--touch");
        var stick = (Control)main.FindChildren("*", "TouchJoystick", true, false)[0];
        var centre = stick.GetGlobalPosition() + stick.Size / 2;
        // Finger 0 touches the stick's centre and is then dragged 80 pixels up the screen
        // (negative Y).
        Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Pressed = true, Position = centre });
        Input.ParseInputEvent(new InputEventScreenDrag { Index = 0, Position = centre + new Vector2(0, -80) });
        Frames(tree, 60);
        // Facing -Z (yaw 0), a little slower than a full push.
        Assert.InRange(40.5f - p.GlobalPosition.Z, 2f, 5f);
    }

    [Fact]
    public void FallAndDrowningHurtWithTheirCause()
    {
        var (tree, _, p) = StartOnFlatGround();
        var c = p.Character;

        // A jump's height does not hurt; eight metres do.
        p.AdminTeleport(40.5f, 11f, 40.5f);
        Frames(tree, 60);
        Assert.Equal(c.MaxHealth, c.Health);
        // From y 17 to the ground at 9 is a fall of eight blocks, which must cost between 20 and
        // 40 health.
        p.AdminTeleport(40.5f, 17f, 40.5f);
        Frames(tree, 90);
        Assert.True(p.IsOnFloor());
        Assert.InRange(c.MaxHealth - c.Health, 20, 40);

        // A pool two blocks deep: the breath bar shows and drains, then drowning hurts.
        for (int x = 39; x <= 41; x++)
            for (int z = 39; z <= 41; z++)
                for (int y = 7; y <= 8; y++)
                    p.World.ApplyEdit(x, y, z, (ushort)BlockId.Water);
        p.CheatFullHeal();
        // y 7 sets the player at the bottom of the pool.
        p.AdminTeleport(40.5f, 7f, 40.5f);
        var breath = p.BreathBar;
        // Thirty frames at 0.1 make three seconds: breath reads 8.5 to 9.5 and health is still
        // full. The next 110 frames add eleven more seconds.
        Frames(tree, 30, 0.1f);
        Assert.True(breath.Visible);
        Assert.InRange(breath.Value, 8.5, 9.5);
        Assert.Equal(c.MaxHealth, c.Health);
        Frames(tree, 110, 0.1f);
        Assert.Equal(0, breath.Value);
        Assert.True(c.Health < c.MaxHealth);

        // Drowned: the death screen names the cause.
        c.Health = 1;
        Frames(tree, 20, 0.1f);
        Assert.True(p.DeathScreen.Visible);
        Assert.Contains(p.DeathScreen.FindChildren("*", "Label", true, false), n => ((Label)n).Text.Contains("utonięcie"));
    }

    [Fact]
    public void ConsoleAndDataEditorOpenedAndClosedOnTheDeathScreenLeaveTheDeadPlayerStill()
    {
        var (tree, _, p) = StartOnFlatGround();
        // The player is already dead, so the death screen is up before any key is pressed.
        p.AdminKill();
        foreach (var key in new[] { Key.Quoteleft, Key.F9 })
        {
            // Each key is pressed twice, once to open its screen and once to close it. Afterwards
            // neither screen may be open, the death screen must still block input, and the mouse
            // must stay visible.
            for (int i = 0; i < 2; i++) { Press(key, true); Press(key, false); }
            Frames(tree, 2);
            Assert.False(p.AdminConsole.IsOpen || p.AssetEditor.IsOpen);
            Assert.True(p.DeathScreen.Visible && p.InputBlocked);
            Assert.Equal(Input.MouseModeEnum.Visible, Input.MouseMode);
        }
    }

    [Fact]
    public void InteractKeyOnASignOpensTheSignEditorWhoseSaveShowsOnTheBoard()
    {
        var (tree, main, p) = StartOnFlatGround();
        // The sign sits on the ground two blocks ahead along -Z of the player at z 40.5.
        p.World.ApplyEdit(40, 9, 38, (ushort)BlockId.Sign);
        Frames(tree, 5);
        // Looking down at the sign two blocks ahead.
        p.SetLook(0f, -35f);
        Frames(tree, 2);
        Vector3I? asked = null;
        // Wraps the existing callback so the test records the requested cell and still calls the
        // original, which opens the editor.
        var open = p.OpenSignRequested;
        p.OpenSignRequested = cell => { asked = cell; open(cell); };
        Press(Key.F, true);
        Press(Key.F, false);
        Frames(tree, 2);
        Assert.Equal(new Vector3I(40, 9, 38), asked);
        var edit = (LineEdit)main.GetNode("SignEdit").FindChildren("*", "LineEdit", true, false)[0];
        edit.Text = "Witaj";
        // Emitting TextSubmitted stands in for pressing Enter in the field.
        edit.EmitSignal(LineEdit.SignalName.TextSubmitted, edit.Text);
        // The board's chunk is meshed again off the main thread.
        Assert.True(GameHost.RunUntil(tree, () => p.World.FindChildren("*", "Label3D", true, false).Any(n => ((Label3D)n).Text == "Witaj"), 300));
    }

    [Fact]
    public void WalkingIntoAPortalLeadsToTheDimensionOfItsFrame()
    {
        var (tree, _, p) = StartOnFlatGround();
        // A lit 2×3 portal in an Ember-stone frame four steps ahead (not the first dimension's frame).
        var ember = (ushort)BlockId.EmberStone;
        // Over x 39..42 and y 8..12 in the plane z 36, the outer ring is Ember stone. The inside,
        // x 40..41 by y 9..11, is portal.
        for (int x = 39; x <= 42; x++)
            for (int y = 8; y <= 12; y++)
                p.World.ApplyEdit(x, y, 36, x == 39 || x == 42 || y == 8 || y == 12 ? ember : (ushort)BlockId.Portal);
        Press(Key.W, true);
        // Seventy frames of walking at the 3.5 to 5 blocks per second checked above carry the
        // player from z 40.5 into the portal plane.
        Frames(tree, 70);
        Press(Key.W, false);
        Assert.Equal("ember", DimensionDb.ByIndex(p.World.Dimension)?.Key);
    }

    [Fact]
    public void HudFollowsExpLevelAndCurrency()
    {
        var (_, _, p) = StartOnFlatGround();
        // 530 experience is enough to pass level 1. The label text and XP bar value must match the
        // character's own level and Exp.
        p.GainExp(530);
        Assert.True(p.Character.Level > 1);
        Assert.Equal($"Poz. {p.Character.Level}", p.LevelLabel.Text);
        Assert.Equal(p.Character.Exp, p.XpBar.Value);
        var before = p.CurrencyLabel.Text;
        // The gold balance after the gain must appear in the currency label, and that label's text
        // must change.
        p.GainCurrency("gold", 7);
        Assert.Contains(p.Character.Balance("gold").ToString(), p.CurrencyLabel.Text);
        Assert.NotEqual(before, p.CurrencyLabel.Text);
    }
}
