/*
 * Turns gamepad, keyboard and touch input into player actions, and also holds game-mode switching,
 * incoming damage and the test-mode cheat commands. UpdateGamepad is polled once per frame. It
 * edge-detects each pad action against a stored previous state, kept either in dedicated _pad*Prev
 * fields or in the _padEdge dictionary through EdgePad. Keyboard state is read through KeyDown
 * against Settings.Binds. GetMoveInput, JumpPressed and the *Held helpers merge keyboard, pad and
 * the touch flags that the public Set* methods write from the HUD. Most cheat methods check World,
 * Net or host status first and report their result as a toast.
 */
using Godot;
using System.Linq;
using QubeQraft.Audio;
using QubeQraft.Character;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.Dungeons;
using QubeQraft.Items;
using QubeQraft.Mobs;
using QubeQraft.Net;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player
{
    // ----- gamepad -----
    /// <summary>Polls the gamepad each frame (look, walk-analog, edge-detected actions) and
    /// feeds it into the same paths the keyboard uses. No-op while input is blocked or in the
    /// touch input mode.</summary>
    private void UpdateGamepad(float dt)
    {
        // Input mode 1 skips the pad entirely. The held-trigger flags are cleared so they don't
        // stay true, but the _pad*Prev fields keep their last values on this path.
        if (Settings.InputMode == 1 || InputBlocked)
        {
            _padLmb = _padRmb = false;
            return;
        }

        if (!InventoryOpen)
        {
            // Look is read only while the inventory is closed; a zero axis skips the rotation.
            var rx = PadAxis(JoyAxis.RightX);
            var ry = PadAxis(JoyAxis.RightY);
            if (rx != 0f)
            {
                // Yaw turns the whole body. The sign is negated because a positive Godot RotateY
                // turns left, so pushing the stick right turns right.
                RotateY(-rx * Settings.PadLookSpeed * dt);
            }

            if (ry != 0f)
            {
                var invert = Settings.InvertMouseY ? -1f : 1f;
                // Pitch is clamped to ±1.5 rad so the view never flips past vertical. Example:
                // pitch 1.4, ry -1, speed 2, dt 0.1, no invert gives 1.4 + 0.2 = 1.6, which clamps
                // to 1.5.
                _pitch = Mathf.Clamp(_pitch - ry * Settings.PadLookSpeed * dt * invert, -1.5f, 1.5f);
                // Pitch lives only on the head node; the body carries yaw alone.
                _head.Rotation = new Vector3(_pitch, 0f, 0f);
            }
        }

        // hands: triggers fire the left/right hand
        var lmb = PadRawAxis(JoyAxis.TriggerLeft) > 0.5f;
        var rmb = PadRawAxis(JoyAxis.TriggerRight) > 0.5f;
        // The current held trigger state is stored separately from the edge state used below.
        _padLmb = lmb;
        _padRmb = rmb;
        if (!InventoryOpen)
        {
            // The hands fire on the rising edge only. The left trigger uses the LMB slot and hand,
            // and the right trigger uses the other hand, so flipping LmbIsLeft swaps both
            // triggers.
            if (lmb && !_padLmbPrev)
            {
                UseHand(LmbSlot, LmbIsLeft);
            }

            if (rmb && !_padRmbPrev)
            {
                UseHand(RmbSlot, !LmbIsLeft);
            }
        }

        // The previous state is updated even while the inventory is open, so a trigger still held
        // when the panel closes does not fire.
        _padLmbPrev = lmb;
        _padRmbPrev = rmb;

        // discrete actions (edge-detected)
        bool swap = !InventoryOpen && PadAction("swap_hand");
        if (swap && !_padSwapPrev)
        {
            SwapActiveHand();
        }

        _padSwapPrev = swap;

        bool slotLeft = PadAction("slot_prev");
        if (slotLeft && !_padPrevSlotPrev)
        {
            // Adding 8 before the modulo steps back one slot without a negative remainder: 0
            // becomes 8, and 5 becomes 4.
            SelectSlot((ActiveLocal + 8) % 9);
        }

        _padPrevSlotPrev = slotLeft;

        bool slotRight = PadAction("slot_next");
        if (slotRight && !_padNextSlotPrev)
        {
            // Steps forward with wrap-around, so 8 becomes 0.
            SelectSlot((ActiveLocal + 1) % 9);
        }

        _padNextSlotPrev = slotRight;

        // Not gated on InventoryOpen, so the same button both opens and closes the panel.
        bool inv = PadAction("inventory");
        if (inv && !_padInvPrev)
        {
            ToggleInventory();
        }

        _padInvPrev = inv;

        bool cpad = PadAction("character");
        if (cpad && !_padCharPrev)
        {
            ToggleCharacterPanel();
        }

        _padCharPrev = cpad;

        bool pause = PadAction("pause");
        if (pause && !_padPausePrev)
        {
            // Pause first closes an open character panel and only otherwise raises the pause
            // request.
            if (CharacterPanelOpen)
            {
                ToggleCharacterPanel();
            }
            else
            {
                PauseRequested?.Invoke();
            }
        }

        _padPausePrev = pause;

        // gameplay actions skipped while the inventory is open (consume so they
        // don't fire the instant the panel closes) — same gating as the keyboard
        bool gameplayActive = !InventoryOpen;
        EdgePad("interact", DoInteract, gameplayActive);
        EdgePad("camera_view", ToggleCameraView, gameplayActive);
        EdgePad("drop_item", DropActiveHandItem, gameplayActive);
        EdgePad("skills", () => OpenSkillsRequested?.Invoke(), gameplayActive);
        EdgePad("wardrobe", () => OpenWardrobeRequested?.Invoke(), gameplayActive);
        EdgePad("target_lock", CycleTarget, gameplayActive);
        EdgePad("quest_log", () => OpenQuestLogRequested?.Invoke(), gameplayActive);
        // Any mode other than Survival switches to Survival, and Survival switches to Creative.
        EdgePad("toggle_mode", () => SetMode(_mode != GameMode.Survival ? GameMode.Survival : GameMode.Creative), gameplayActive);
        EdgePad("party_invite", () => Net?.RequestPartyInvite(), gameplayActive);
        EdgePad("party_leave", () => Net?.RequestLeaveParty(), gameplayActive);
        // The post is placed at the floored player position, so -0.5 maps to -1, not 0.
        EdgePad("claim_post", () => Net?.RequestPlaceClaimPost(Mathf.FloorToInt(GlobalPosition.X), Mathf.FloorToInt(GlobalPosition.Y), Mathf.FloorToInt(GlobalPosition.Z)), gameplayActive);
    }

    /// <summary>
    /// Generic rising-edge detector keyed by action name. An action not yet in _padEdge reads as
    /// previously up, so a button already held on the first poll fires once.
    /// </summary>
    private void EdgePad(string action, System.Action onPress, bool enabled)
    {
        var now = PadAction(action);
        _padEdge.TryGetValue(action, out var prev);
        if (now && !prev && enabled)
        {
            onPress();
        }

        // The state is stored whether or not the action is enabled, which is what makes a disabled
        // press consumed.
        _padEdge[action] = now;
    }

    /// <summary>True when the action's bound key is currently held. The bind is checked
    /// against both the physical key state and the logical keycode.</summary>
    private static bool KeyDown(string action)
    {
        // Input mode 2 turns keyboard binds off, and an unbound action is never down.
        if (Settings.InputMode == 2 || !Settings.Binds.TryGetValue(action, out var k))
        {
            return false;
        }

        // A bind counts as down if it matches either the physical key position or the layout's
        // logical keycode.
        return Input.IsPhysicalKeyPressed(k) || Input.IsKeyPressed(k);
    }

    private Vector2 GetMoveInput()
    {
        // DevAutoWalk overrides every input source with constant forward motion.
        if (DevAutoWalk)
        {
            return new Vector2(0f, -1f); // forward (-Z)
        }

        // Opposite keys cancel, so holding both left and right gives 0.
        var x = (KeyDown("move_right") ? 1f : 0f) - (KeyDown("move_left") ? 1f : 0f);
        var y = (KeyDown("move_back") ? 1f : 0f) - (KeyDown("move_forward") ? 1f : 0f);
        // analog stick + touch joystick share the -1..1 axes
        var move = new Vector2(x + PadAxis(JoyAxis.LeftX), y + PadAxis(JoyAxis.LeftY)) + _touchMove;
        // The vector is normalized only when it is longer than 1. (1, -1) becomes about (0.707,
        // -0.707), while a half-tilted stick keeps its partial length for slower movement.
        return move.LengthSquared() > 1f ? move.Normalized() : move;
    }

    /// <summary>One-shot: true only on the frame the jump key (or touch jump) first goes
    /// down. Holding jump does nothing extra — repeat jumps need a re-press.</summary>
    private bool JumpPressed(bool canControl)
    {
        // Losing control drops any queued touch jump and clears the down state. If the key is
        // still held when control returns, it counts as a fresh press.
        if (!canControl)
        {
            _touchJumpQueued = false;
            _jumpWasDown = false;
            return false;
        }

        var down = KeyDown("jump") || PadAction("jump");
        var was = _jumpWasDown;
        _jumpWasDown = down;
        // A queued touch jump counts once regardless of the keyboard edge, and the queue is
        // cleared on every call with control.
        var press = (down && !was) || _touchJumpQueued;
        _touchJumpQueued = false;
        return press;
    }

    /// <summary>Held-state version (for swimming, which reacts to the key being down).</summary>
    private bool JumpHeld(bool canControl)
    {
        return canControl && (KeyDown("jump") || PadAction("jump") || _touchJumpHeld);
    }

    private bool SprintHeld(bool canControl)
    {
        return canControl && (KeyDown("sprint") || PadAction("sprint") || _touchSprint);
    }

    private bool CrouchHeld(bool canControl)
    {
        return canControl && (KeyDown("crouch") || PadAction("crouch") || _touchCrouch);
    }

    // ----- Touch-input helpers (called by the mobile HUD overlay) -----

    /// <summary>Joystick vector in [-1,1]^2.</summary>
    public void SetTouchMove(Vector2 move)
    {
        // The value stays in effect and is added in GetMoveInput until the HUD sends a new one, so
        // releasing the joystick must send zero.
        _touchMove = move;
    }

    /// <summary>Drag on the right area to look around. Sensitivity lives in Settings.
    /// Respects the look-invert toggle just like the mouse.</summary>
    public void AddLook(Vector2 deltaPixels)
    {
        if (InventoryOpen || InputBlocked)
        {
            return;
        }

        // Uses the same sign conventions as the pad, but without dt, because drag deltas are
        // already per event and are scaled by TouchLookSensitivity alone.
        RotateY(-deltaPixels.X * Settings.TouchLookSensitivity);
        var inv = Settings.InvertMouseY ? -1f : 1f;
        _pitch = Mathf.Clamp(_pitch - deltaPixels.Y * Settings.TouchLookSensitivity * inv, -1.5f, 1.5f);
        _head.Rotation = new Vector3(_pitch, 0f, 0f);
    }

    /// <summary>Recaptures the mouse after a desktop overlay closes. Not captured in touch mode.</summary>
    public void RecaptureMouse()
    {
        CaptureMouse(!TouchMode);
    }

    /// <summary>Pushes the persisted mouse-look sensitivity + FOV onto the live player so
    /// changes apply without a respawn.</summary>
    public void ApplyLiveSettings()
    {
        MouseSensitivity = Settings.MouseSensitivity;
        // The camera may not exist yet, and then only the sensitivity is applied.
        if (_camera != null)
        {
            _camera.Fov = Settings.Fov;
        }
    }

    public void SetTouchJump(bool down)
    {
        // The held flag drives swimming through JumpHeld.
        _touchJumpHeld = down;
        if (down)
        {
            // The queue is set on press and cleared only by JumpPressed. Releasing does not clear
            // it, so a tap shorter than a frame still jumps once.
            _touchJumpQueued = true;
        }
    }

    public void SetTouchSprint(bool down)
    {
        _touchSprint = down;
    }

    public void SetTouchCrouch(bool down)
    {
        _touchCrouch = down;
    }

    public void SetTouchBreak(bool down)
    {
        // pressing queues a swing with the LMB hand (same path as the mouse click),
        // so combat works on mobile too
        if (down && !_touchBreak && _attackCooldown <= 0f && !_attackQueued)
        {
            _attackHandLeft = LmbIsLeft;
            _attackSlot = LmbSlot;
            _attackWindup = 0.15f;
            _attackCooldown = 0.5f;
            _attackQueued = true;
        }

        _touchBreak = down;
    }

    public void TouchPlace()
    {
        // discrete tap = right hand
        var it = RightHandItem.Type;
        // One item is consumed from _selectedSlot only after TryPlaceBlock succeeds, and never in
        // Creative.
        if (it != null && it.IsPlaceable && TryPlaceBlock(it))
        {
            if (_mode != GameMode.Creative)
            {
                Inventory.ConsumeOne(_selectedSlot);
            }
        }
    }

    public void SetTouchRightHand(bool down)
    {
        // Fires on the rising edge only, so holding the button uses the hand once.
        if (down && !_touchRmb)
        {
            UseHand(RmbSlot, !LmbIsLeft);
        }

        _touchRmb = down;
    }

    public void SetTouchLeftHand(bool down)
    {
        if (down && !_touchLmb)
        {
            // The left-hand mirror of SetTouchRightHand.
            UseHand(LmbSlot, LmbIsLeft);
        }

        _touchLmb = down;
    }

    public void TouchToggleInventory()
    {
        ToggleInventory();
    }

    public void TouchToggleMode()
    {
        SetMode(_mode != GameMode.Survival ? GameMode.Survival : GameMode.Creative);
    }

    public void TouchSelectSlot(int index)
    {
        SelectSlot(index);
    }

    /// <summary>Shift the active local hotbar by a step (−1 left / +1 right). The on-screen
    /// hotbar is only 9 slots, so with no keyboard the active hand reaches the rest via these.</summary>
    public void TouchPrevSlot()
    {
        // Uses the same wrap as the pad bumpers, with 0 stepping back to 8.
        SelectSlot((ActiveLocal + 8) % 9);
    }

    public void TouchNextSlot()
    {
        SelectSlot((ActiveLocal + 1) % 9);
    }

    public void TouchInteract()
    {
        DoInteract();
    }

    public void TouchPause()
    {
        PauseRequested?.Invoke();
    }

    public void TouchSwapHand()
    {
        SwapActiveHand();
    }

    public void TouchDrop()
    {
        DropActiveHandItem();
    }

    public void TouchCameraView()
    {
        ToggleCameraView();
    }

    public void TouchTargetLock()
    {
        CycleTarget();
    }

    public void SetMode(GameMode mode)
    {
        // Entering Creative resets health, velocity and every flight flag. Leaving Creative only
        // updates the mode and the shared state below.
        _mode = mode;
        if (mode == GameMode.Creative)
        {
            // creative starts at full health, grounded and not flying
            if (Character != null)
            {
                Character.Health = Character.MaxHealth;
            }

            Velocity = Vector3.Zero;
            _creativeFly = false;
            _lastFlyTapMs = 0; // so a fast first Space doesn't trigger a toggle against the initial 0
            _flyTapDown = false;
            _flyTurbo = false;
            ShowToast("Kreatywny — podwójny skok = lot", ToastResource);
        }

        // reset fall base so the existing fall check doesn't flag a mode switch as
        // a fall when the survival view returns
        _fallPeakY = GlobalPosition.Y;
        _wasOnFloor = true;
        // The HUD visibility is applied before the bars are refreshed.
        ApplyMode();
        UpdateBars();
        // tell the server whether we're in creative
        Net?.SetLocalCreative(mode == GameMode.Creative);
    }

    private void ApplyMode()
    {
        if (ModeLabel != null)
        {
            // The label shows for any non-Survival mode; in Survival it is hidden and its text is
            // left as it was.
            ModeLabel.Visible = _mode != GameMode.Survival;
            if (_mode != GameMode.Survival)
            {
                ModeLabel.Text = "Tryb: Kreatywny";
            }
        }

        // Health, stamina, mana, XP and level are shown only in Survival. Each control may be null
        // and is then skipped.
        var survival = _mode == GameMode.Survival;
        if (HealthBar != null)
        {
            HealthBar.Visible = survival;
        }

        if (StaminaBar != null)
        {
            StaminaBar.Visible = survival;
        }

        if (ManaBar != null)
        {
            ManaBar.Visible = survival;
        }

        if (XpBar != null)
        {
            XpBar.Visible = survival;
        }

        if (LevelLabel != null)
        {
            LevelLabel.Visible = survival;
        }
    }

    private void TakeDamage(int amount, int type, Vector3 source = default, string cause = null)
    {
        // Damage is ignored when dead, in Creative, in god mode, for non-positive amounts, or with
        // no character.
        if (_dead || _mode == GameMode.Creative || _god || amount <= 0 || Character == null)
        {
            return;
        }

        // a safe zone blocks all damage. Checked here too so it
        // covers fall/drown/lava, not just mob melee.
        if (World != null && SafeZoneDb.Contains(World.Dimension, GlobalPosition.X, GlobalPosition.Y, GlobalPosition.Z))
        {
            return;
        }

        // directional hit indicator regardless of armour (so even chipped hits show it)
        ShowDamageFrom(source);
        MusicManager.Instance?.CombatPing();

        var dt = (DamageType)type;
        // An explicit cause wins; otherwise the cause is derived from the damage type.
        _lastHitCause = cause ?? CauseFromType(dt);

        int dealt;
        if (dt == DamageType.Physical)
        {
            // Physical damage is mitigated by armour. Every other type goes through magic resist
            // and then its own resistance factor, with a floor of 1; for example reduced 10 and
            // resistance 0.5 gives 5.
            dealt = Combat.Combat.Mitigate(amount, Character.Armor);
        }
        else
        {
            var reduced = Combat.Combat.Mitigate(amount, Character.MagicResist);
            dealt = Mathf.Max(1, Mathf.RoundToInt(reduced * Character.ResistanceTo(dt)));
        }

        if (_blocking)
        {
            // Blocking keeps 35% of the damage, with a floor of 1: 20 becomes 7, and 2 rounds 0.7
            // up to 1.
            dealt = Mathf.Max(1, Mathf.RoundToInt(dealt * 0.35f));
        }

        // The dimension's element multiplier runs after blocking and again keeps at least 1
        // damage.
        dealt = Mathf.Max(1, Mathf.RoundToInt(dealt * DimensionElementMul(dt)));

        // difficulty scaling
        dealt = Difficulty.ScaleIncomingDamage(dealt);

        // Health is clamped to 0..MaxHealth, so overkill never goes negative.
        Character.Health = Mathf.Clamp(Character.Health - dealt, 0, Character.MaxHealth);
        Character.OnDamaged();
        // screen shake scales with the hit's share of max HP, capped so a strong physical
        // hit doesn't knock the camera off-axis
        var intensity = Mathf.Min(0.18f, 0.05f + 0.2f * dealt / Mathf.Max(1, Character.MaxHealth));
        if (dt == DamageType.Physical)
        {
            // The type multiplier is applied after the cap, so a physical hit can reach 0.225.
            intensity *= 1.25f; // a physical hit rattles more than a magic sting or a burn tick
        }
        else if (dt == DamageType.Poison)
        {
            intensity *= 0.5f;
        }
        AddShake(intensity);
        // red screen flash on the HUD (scaled off the same hit-share)
        HurtPulse?.Invoke(Mathf.Clamp(0.25f + (float)dealt / Mathf.Max(1, Character.MaxHealth), 0f, 0.7f));
        UpdateBars();
        if (HealthBar != null)
        {
            // brief red flash on the hp bar
            HealthBar.Modulate = new Color(1f, 0.35f, 0.35f, 1f);
            HealthBar.CreateTween().TweenProperty(HealthBar, "modulate", Colors.White, 0.35f);
        }

        SoundManager.Instance?.Play(SoundManager.Sfx.Hurt);
        CancelCast(); // a hit breaks a runic cast
        InterruptMelee(); // …and breaks a wind-up / swing in progress

        // Death is checked last, after the shake, flash, sound and interrupts have all run for the
        // killing hit.
        if (Character.Health <= 0)
        {
            Die();
        }
    }

    // ----- test mode: cheat console and test cheats -----

    public void ToggleCheatConsole()
    {
        // A non-default GameConfig.Kind with an admin console takes precedence, and the
        // cheat-console path below is then never reached.
        if (GameConfig.Kind != default && AdminConsole != null)
        {
            if (AdminConsole.IsOpen)
            {
                // Closing only hides the console, and the input block then follows the console's
                // IsOpen, or stays while the player is dead.
                AdminConsole.Visible = false;
            }
            else
            {
                AdminConsole.Open();
            }

            // The input block and mouse capture are recomputed from the console state, and a dead
            // player stays blocked and uncaptured.
            InputBlocked = AdminConsole.IsOpen || _dead;
            CaptureMouse(!AdminConsole.IsOpen && !_dead && !TouchMode);
            return;
        }

        if (!DevFlags.CheatsEnabled || CheatConsole == null)
        {
            return;
        }

        // Same pattern as the admin branch: toggle first, then derive the input block and mouse
        // capture from IsOpen.
        CheatConsole.Toggle();
        var open = CheatConsole.IsOpen;
        InputBlocked = open || _dead;
        CaptureMouse(!open && !_dead && !TouchMode);
    }

    /// <summary>Touch gesture: two fingers held still inside the top strip of the screen
    /// for 1.5 s opens the cheat console.</summary>
    private void UpdateCheatGesture(float dt)
    {
        var allowed = DevTools.CheatsAllowed || GameConfig.Kind != default;
        // Any failing condition resets the hold timer, so the gesture must be held continuously.
        if (!TouchMode || IsHudBlocked || !allowed || (CheatConsole?.IsOpen ?? false) || (AdminConsole?.IsOpen ?? false) || _touchNow.Count < 2)
        {
            _cheatGestureHold = 0f;
            return;
        }

        // The gesture rectangle is stored as fractions of the visible viewport, so it scales with
        // screen size.
        var size = GetViewport().GetVisibleRect().Size;
        var x0 = size.X * CheatRectX0;
        var x1 = size.X * CheatRectX1;
        var y0 = size.Y * CheatRectY0;
        var y1 = size.Y * CheatRectY1;
        var fingers = 0;
        foreach (var touch in _touchNow)
        {
            // Touches with no recorded start point cannot be judged for stillness and are skipped.
            if (!_touchStart.TryGetValue(touch.Key, out var start))
            {
                continue;
            }

            var now = touch.Value;
            var startInside = start.X >= x0 && start.X <= x1 && start.Y >= y0 && start.Y <= y1;
            var nowInside = now.X >= x0 && now.X <= x1 && now.Y >= y0 && now.Y <= y1;
            var still = start.DistanceTo(now) <= CheatMoveTolerance;
            // A finger counts only if it both started and stays in the strip and has moved no more
            // than CheatMoveTolerance.
            if (startInside && nowInside && still)
            {
                fingers++;
            }
        }

        if (fingers >= 2)
        {
            _cheatGestureHold += dt;
            if (_cheatGestureHold >= CheatHoldSeconds)
            {
                // The timer resets after firing, so another full hold is needed before it toggles
                // again.
                _cheatGestureHold = 0f;
                ToggleCheatConsole();
            }
        }
        else
        {
            _cheatGestureHold = 0f;
        }
    }

    private void ToggleAssetEditor()
    {
        if (AssetEditor == null)
        {
            return;
        }

        AssetEditor.Toggle();
        var open = AssetEditor.IsOpen;
        // Same blocking and mouse-capture rule as the consoles.
        InputBlocked = open || _dead;
        CaptureMouse(!open && !_dead && !TouchMode);
    }

    public void CheatAddExp(long amount)
    {
        Character?.AddExp(amount);
        UpdateBars();
        UpdateXpHud();
        CharacterPanel?.Refresh(Character);
    }

    public void CheatLevelUp()
    {
        if (Character == null)
        {
            return;
        }

        // Adds exactly the XP still needed for the next level, or 100 when ExpToNext is zero or
        // negative.
        Character.AddExp(Character.ExpToNext > 0 ? Character.ExpToNext : 100L);
        UpdateBars();
        CharacterPanel?.Refresh(Character);
    }

    public void CheatUnlockWholeTree()
    {
        if (Character == null)
        {
            return;
        }

        var added = 0;
        foreach (var node in SkillTreeDb.ForClass(Character.ClassKey))
        {
            // Add on UnlockedNodes returns false for nodes already unlocked, so only new ones are
            // counted in the toast.
            if (Character.UnlockedNodes.Add(node.Key))
            {
                added++;
            }
        }

        OnSkillTreeChanged();
        CharacterPanel?.Refresh(Character);
        ShowToast($"Odblokowano całe drzewko klasy ({added} nowych węzłów)", ToastResource);
    }

    public void CheatGrantSkillPoints(int amount)
    {
        // Non-positive amounts are ignored and no toast is shown.
        if (Character == null || amount <= 0)
        {
            return;
        }

        Character.SkillPoints += amount;
        OnSkillTreeChanged();
        CharacterPanel?.Refresh(Character);
        ShowToast($"+{amount} punktów umiejętności (masz {Character.SkillPoints})", ToastResource);
    }

    public void CheatFullHeal()
    {
        if (Character == null)
        {
            return;
        }

        Character.Health = Character.MaxHealth;
        Character.Mana = Character.MaxMana;
        Character.Stamina = Character.MaxStamina;
        UpdateBars();
    }

    public void CheatGive(ItemId id, int count)
    {
        Inventory?.Add(ItemStack.Of(id, count));
    }

    public void GiveToActiveHand(ItemId id)
    {
        if (Inventory == null)
        {
            return;
        }

        var type = ItemsDb.Get(id);
        // Overwrites the active slot with a full stack of at least 1. An id ItemsDb cannot resolve
        // gets 99.
        Inventory.Set(ActiveSlot, ItemStack.Of(id, type != null ? Mathf.Max(1, type.MaxStack) : 99));
        RefreshHotbar();
    }

    public void CheatTeleport(float x, float y, float z)
    {
        Velocity = Vector3.Zero;
        GlobalPosition = new Vector3(x, y, z);
        // Resetting the fall peak stops a teleport downward from registering as a fall.
        _fallPeakY = y;
    }

    public void CheatSetTimeOfDay(float t, string label = null)
    {
        SetTimeOfDayRequested?.Invoke(t);
        // A given label is shown as is; otherwise t is shown with two decimals.
        ShowToast(label != null ? "Pora dnia: " + label : $"Pora dnia: {t:0.00}", ToastResource);
    }

    public void ApplyTimeOfDay(float t)
    {
        // Same request as the cheat version, but with no toast.
        SetTimeOfDayRequested?.Invoke(t);
    }

    public void CheatGiveTestGear()
    {
        if (Inventory == null)
        {
            return;
        }

        var gear = new[]
        {
            ItemId.SteelLongsword, ItemId.AssassinKris, ItemId.BattleAxe, ItemId.WarMaul,
            ItemId.HunterBow, ItemId.ArcaneStaff, ItemId.CrystalWand, ItemId.RivetGun,
            ItemId.IronShield, ItemId.ArcaneFocus, ItemId.IronHelmet, ItemId.SteelCuirass,
            ItemId.IronGreaves, ItemId.IronBoots, ItemId.RingOfPower, ItemId.AmuletOfHealth,
            ItemId.SwiftCloak, ItemId.DiamondPickaxe, ItemId.IronAxe, ItemId.IronIngot,
            ItemId.Ruby, ItemId.HealthPotion, ItemId.ManaPotion,
        };
        // Adds one of each item through Inventory.Add.
        foreach (var id in gear)
        {
            Inventory.Add(ItemStack.Of(id, 1));
        }
    }

    public void CheatToggleCreative()
    {
        SetMode(_mode == GameMode.Creative ? GameMode.Survival : GameMode.Creative);
    }

    public void CheatBuildDungeon(string key = null)
    {
        if (World == null || Net == null)
        {
            return;
        }

        // Building is host-only; other clients only get a toast.
        if (!Net.IsHost)
        {
            ShowToast("Dungeon: tylko host może budować.");
            return;
        }

        // An unknown or missing key falls back to the first defined dungeon.
        var def = key != null ? DungeonDb.GetDungeon(key) : null;
        def ??= DungeonDb.Dungeons.FirstOrDefault();
        if (def == null)
        {
            ShowToast("Brak definicji dungeona w danych.");
            return;
        }

        // The dungeon origin is 4 blocks along +X and +Z from the player's block.
        var originX = Mathf.FloorToInt(GlobalPosition.X) + 4;
        var originZ = Mathf.FloorToInt(GlobalPosition.Z) + 4;
        // World data around the origin is loaded before FloorYFor reads terrain to choose the
        // floor height.
        World.EnsureDataAround(new Vector3(originX, 0f, originZ), 1);
        var floorY = DungeonGenerator.FloorYFor(World, def, originX, originZ, out var floorInfo);
        int placed;
        // EndBulkEdit sits in finally so the bulk edit is closed even if Build throws.
        World.BeginBulkEdit();
        try
        {
            // The built bounds are kept so CheatDemolishDungeon can revert exactly this region.
            placed = DungeonGenerator.Build(Net, World, Mobs, def, originX, floorY, originZ, floorInfo, out _lastDungeonMin, out _lastDungeonMax);
        }
        finally
        {
            World.EndBulkEdit();
        }

        _hasLastDungeon = true;
        var entrance = DungeonDb.GetSegment(def.EntranceSegment);
        // The player lands at the entrance centre, at least 2 blocks in: width 9 gives 4, width 3
        // gives 2, and a missing segment assumes 7, giving 3.
        var tx = originX + Mathf.Max(2, (entrance != null ? entrance.Width : 7) / 2);
        var tz = originZ + Mathf.Max(2, (entrance != null ? entrance.Length : 7) / 2);
        // Adding 0.5 centres the player in the block, and 1.1 places them just above the floor.
        CheatTeleport(tx + 0.5f, floorY + 1.1f, tz + 0.5f);
        var where = def.Placement == "surface" ? "na powierzchni" : $"{def.Depth} pod ziemią";
        ShowToast($"„{def.DisplayName}” ({placed} bl., {where}) — wrzucono Cię do środka.");
    }

    public void CheatLocateDungeon()
    {
        if (World == null)
        {
            return;
        }

        // A null placer is reported as the host-only case.
        if (DungeonPlacer == null)
        {
            ShowToast("Lokalizator lochów: tylko host.");
            return;
        }

        if (!DungeonPlacer.TryPredictNearest(GlobalPosition, out var def, out var pos))
        {
            ShowToast("Brak auto-lochu w zasięgu (ten wymiar).");
            return;
        }

        var x = Mathf.FloorToInt(pos.X);
        var z = Mathf.FloorToInt(pos.Z);
        World.EnsureDataAround(new Vector3(x, 0f, z), 1);
        var surfaceY = World.GetSurfaceY(x, z);
        // The horizontal distance is measured before the teleport moves the player.
        var distance = new Vector2(x - GlobalPosition.X, z - GlobalPosition.Z).Length();
        CheatTeleport(x + 0.5f, surfaceY + 2f, z + 0.5f);
        var kind = def.Placement == "surface" ? "naziemny" : "podziemny";
        ShowToast($"Najbliższy: „{def.DisplayName}” ({kind}) @ {x},{z} (~{Mathf.RoundToInt(distance)} m).");
    }

    public void CheatDemolishDungeon()
    {
        if (World == null)
        {
            return;
        }

        Vector3I min, max;
        // Uses the last built dungeon's bounds; otherwise a 49×49 column from y 0 to 63 centred on
        // the player.
        if (_hasLastDungeon)
        {
            min = _lastDungeonMin;
            max = _lastDungeonMax;
        }
        else
        {
            var px = Mathf.FloorToInt(GlobalPosition.X);
            var pz = Mathf.FloorToInt(GlobalPosition.Z);
            min = new Vector3I(px - 24, 0, pz - 24);
            max = new Vector3I(px + 24, 63, pz + 24);
        }

        var reverted = World.RevertRegion(min, max);
        // The flag is cleared even when nothing was reverted.
        _hasLastDungeon = false;
        // The player is moved to the new surface because the ground under them may have changed.
        CheatTeleportSurface(Mathf.FloorToInt(GlobalPosition.X), Mathf.FloorToInt(GlobalPosition.Z));
        ShowToast(reverted > 0 ? $"Rozebrano: przywrócono teren ({reverted} bloków)." : "Nic do rozbiórki tutaj.");
    }

    public void CheatTeleportSurface(int x, int z)
    {
        if (World == null)
        {
            return;
        }

        World.EnsureDataAround(new Vector3(x, 0f, z), 1);
        var surfaceY = World.GetSurfaceY(x, z);
        // Spawns 2 above the surface, centred in the block.
        CheatTeleport(x + 0.5f, surfaceY + 2f, z + 0.5f);
    }

    public void CheatSpawnMob(string monsterKey, int count = 1)
    {
        if (World == null || Net == null || Mobs == null)
        {
            return;
        }

        if (!Net.IsHost)
        {
            ShowToast("Spawn moba: tylko host.");
            return;
        }

        var def = MonsterDb.Get(monsterKey);
        if (def == null)
        {
            ShowToast("Brak takiego moba.");
            return;
        }

        // The body's facing is flattened to the horizontal plane, with a fixed fallback if it is
        // nearly vertical.
        var forward = -GlobalTransform.Basis.Z;
        forward.Y = 0f;
        forward = forward.LengthSquared() > 0.01f ? forward.Normalized() : Vector3.Forward;
        // Clamped to 1..20, so 0 still spawns one mob.
        count = Mathf.Clamp(count, 1, 20);
        for (var i = 0; i < count; i++)
        {
            // Mobs fill rows of 3 on world axes: i = 0, 1, 2 sit at x offsets -1, 0, +1, and i = 3
            // starts the next row one block further along +Z.
            var pos = GlobalPosition + forward * 3f + new Vector3(i % 3 - 1, 0f, i / 3);
            var surfaceY = World.GetSurfaceY(Mathf.FloorToInt(pos.X), Mathf.FloorToInt(pos.Z));
            // A non-positive surface height leaves the spawn at the player's height.
            if (surfaceY > 0)
            {
                pos.Y = surfaceY + 1.5f;
            }

            Mobs.SpawnForDungeon(monsterKey, pos, 1f, 0, false);
        }

        ShowToast($"Spawn: {def.DisplayName ?? monsterKey} ×{count}");
    }

    public void CheatSpawnRandomMob()
    {
        if (World == null || Net == null || Mobs == null)
        {
            return;
        }

        if (!Net.IsHost)
        {
            ShowToast("Spawn moba: tylko host.");
            return;
        }

        var all = MonsterDb.Ordered;
        if (all.Count == 0)
        {
            ShowToast("Brak mobów.");
            return;
        }

        // Picks a random index in 0..Count-1 and then reuses the single-mob path with its host
        // checks.
        var pick = all[(int)(GD.Randi() % (uint)all.Count)];
        CheatSpawnMob(pick.Key, 1);
    }

    public void CheatSpawnAllMobs()
    {
        if (World == null || Net == null || Mobs == null)
        {
            return;
        }

        if (!Net.IsHost)
        {
            ShowToast("Spawn moba: tylko host.");
            return;
        }

        var all = MonsterDb.Ordered;
        if (all.Count == 0)
        {
            ShowToast("Brak mobów.");
            return;
        }

        // Grid of 10 per row, 2.5 apart. Column 0 sits at -11.25 and column 9 at +11.25 along the
        // player's right, and rows start 5 ahead and step away from the player.
        const int perRow = 10;
        var forward = -GlobalTransform.Basis.Z;
        forward.Y = 0f;
        forward = forward.LengthSquared() > 0.01f ? forward.Normalized() : Vector3.Forward;
        var right = GlobalTransform.Basis.X;
        right.Y = 0f;
        right = right.LengthSquared() > 0.01f ? right.Normalized() : Vector3.Right;
        var origin = GlobalPosition + forward * 5f;
        for (var i = 0; i < all.Count; i++)
        {
            var col = i % perRow;
            var row = i / perRow;
            var pos = origin + right * ((col - 4.5f) * 2.5f) + forward * (row * 2.5f);
            var surfaceY = World.GetSurfaceY(Mathf.FloorToInt(pos.X), Mathf.FloorToInt(pos.Z));
            if (surfaceY > 0)
            {
                pos.Y = surfaceY + 1.5f;
            }

            Mobs.SpawnForDungeon(all[i].Key, pos, 1f, 0, false);
        }

        ShowToast($"Spawn WSZYSTKICH mobów: {all.Count} (rzędy po {perRow})");
    }

    public void CheatSpawnChest()
    {
        // Every failed precondition gets the same host-only toast.
        if (World == null || Net == null || Chests == null || !Net.IsHost)
        {
            ShowToast("Skrzynia: tylko host.");
            return;
        }

        var forward = -GlobalTransform.Basis.Z;
        forward.Y = 0f;
        forward = forward.LengthSquared() > 0.01f ? forward.Normalized() : Vector3.Forward;
        var spot = GlobalPosition + forward * 2.5f;
        var x = Mathf.FloorToInt(spot.X);
        var z = Mathf.FloorToInt(spot.Z);
        var surfaceY = World.GetSurfaceY(x, z);
        // The chest sits one above the surface, or at the spot's floored height when no surface is
        // found.
        var y = surfaceY > 0 ? surfaceY + 1 : Mathf.FloorToInt(spot.Y);
        // The block is submitted as a network edit before its loot is filled in.
        Net.SubmitEdit(x, y, z, 22);
        // Loot is keyed by block position; slots 0 to 2 are overwritten whether or not the chest
        // already existed.
        var loot = Chests.GetOrCreate(new Vector3I(x, y, z));
        loot[0] = ItemStack.Of(ItemId.SteelLongsword, 1);
        loot[1] = ItemStack.Of(ItemId.Cobblestone, 32);
        loot[2] = ItemStack.Of(ItemId.IronShield, 1);
        ShowToast("Skrzynia z łupem przed tobą — zniszcz ją, a łup wypadnie.");
    }
}
