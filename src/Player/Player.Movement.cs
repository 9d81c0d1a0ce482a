using Godot;
using QubeQraft.Audio;
using QubeQraft.Combat;
using QubeQraft.Core;
using QubeQraft.World;

namespace QubeQraft.Player;

public partial class Player
{
    private const float SafeFallHeight = 3f;
    private const float FallDamagePerMeter = 6f;
    private const float LiquidSpeedMul = 0.5f;
    private const float StrideLength = 2.2f;
    private const float LadderStepInterval = 0.45f;

    // ----- movement -----
    /// <summary>One physics frame of the local player: the pad, the body's move (after the join
    /// snap), then the per-frame helpers of the camera, the body model, the hands and the spell
    /// bar.</summary>
    public override void _PhysicsProcess(double delta)
    {
        var dt = (float)delta;
        UpdateGamepad(dt);
        if (_attackCooldown > 0f)
        {
            _attackCooldown -= dt;
        }

        if (_joinSnapDone || TryJoinSnap())
        {
            Move(dt);
        }

        UpdateCameraRig(dt);
        UpdateBodyAnim();
        UpdateSwing(dt);
        UpdateViewmodelMotion(dt);
        UpdateBlocking();
        TickSpellCooldowns(dt);
    }

    /// <summary>Join: the body is held still until the ground under it has its collision, then the
    /// feet are put on the floor below, once. RestoreSpawn places a saved position itself.</summary>
    private bool TryJoinSnap()
    {
        if (World == null || !World.VisualsReadyAround(GlobalPosition))
        {
            Velocity = Vector3.Zero;
            return false;
        }

        var p = GlobalPosition;
        // -1 means no solid block below: the body stays where it is and falls.
        var floorY = World.FloorBelow(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Z), Mathf.FloorToInt(p.Y));
        if (floorY >= 0)
        {
            GlobalPosition = new Vector3(p.X, floorY, p.Z);
        }

        _fallPeakY = GlobalPosition.Y;
        _joinSnapDone = true;
        return true;
    }

    private void Move(float dt)
    {
        var canControl = !InputBlocked && !InventoryOpen && !_dead;
        var feetPos = GlobalPosition;
        // Feet and torso cells decide liquids and ladders; the eye cell decides breath.
        var feet = BlockAt(feetPos + Vector3.Up * 0.1f);
        var torso = BlockAt(feetPos + Vector3.Up * 0.9f);
        var eye = BlockAt(_head?.GlobalPosition ?? feetPos + Vector3.Up * EyeHeight);
        var inWater = feet == (ushort)BlockId.Water || torso == (ushort)BlockId.Water;
        var inLava = feet == (ushort)BlockId.Lava || torso == (ushort)BlockId.Lava;
        var inLiquid = inWater || inLava;
        var onLadder = Blocks.IsLadder(feet) || Blocks.IsLadder(torso);

        var input = canControl ? GetMoveInput() : Vector2.Zero;
        var jumpPress = JumpPressed(canControl);
        var jumpHeld = JumpHeld(canControl);
        var crouch = CrouchHeld(canControl);
        var sprintHeld = SprintHeld(canControl);
        UpdateFlightTaps(jumpHeld, sprintHeld);
        var flying = AdminFlying || _creativeFly;
        var onFloor = IsOnFloor();

        // Sprint only forward, never while crouching or swimming; the camera widens while it lasts.
        var sprinting = sprintHeld && input.Y < 0f && !crouch && !inLiquid;
        _sprintingNow = sprinting;
        var speed = crouch && !flying ? CrouchSpeed : sprinting ? SprintSpeed : WalkSpeed;
        speed *= _playerSpeedScale;
        if (inLiquid && !flying)
        {
            speed *= LiquidSpeedMul;
        }

        if (_creativeFly && _flyTurbo)
        {
            speed *= FlyTurboMul;
        }

        // The body turns only about Y, so its basis maps the stick/keys onto the ground plane.
        var wish = GlobalTransform.Basis * new Vector3(input.X, 0f, input.Y);
        wish.Y = 0f;
        var target = wish * speed;
        var vel = Velocity;
        if (onFloor || flying || inLiquid || onLadder)
        {
            vel.X = target.X;
            vel.Z = target.Z;
        }
        else
        {
            // In the air the velocity turns toward the wish at the dimension's air control
            // (9999 = at once).
            var h = new Vector2(vel.X, vel.Z).MoveToward(new Vector2(target.X, target.Z), _airControl * dt);
            vel.X = h.X;
            vel.Z = h.Y;
        }

        if (flying)
        {
            // Jump rises, crouch sinks, neither hovers.
            vel.Y = ((jumpHeld ? 1f : 0f) - (crouch ? 1f : 0f)) * speed;
        }
        else if (onLadder)
        {
            // Jump or walking on climbs, crouch holds on, otherwise the body slides down slowly.
            vel.Y = jumpHeld || input.Y < 0f ? ClimbSpeed : crouch ? 0f : -ClimbSpeed * 0.5f;
        }
        else if (inLiquid)
        {
            // Jump swims up; otherwise the body sinks at half gravity to a slow drift.
            vel.Y = jumpHeld ? SwimUpSpeed : Mathf.MoveToward(vel.Y, -SwimUpSpeed * 0.5f, GravNow * 0.5f * dt);
        }
        else if (onFloor)
        {
            if (jumpPress || (Settings.AutoJump && !crouch && LedgeAhead(wish)))
            {
                vel.Y = JumpVelocity;
            }
        }
        else
        {
            vel.Y -= GravNow * dt;
        }

        Velocity = vel;
        if (_noclip)
        {
            GlobalPosition += vel * dt;
        }
        else
        {
            MoveAndSlide();
        }

        onFloor = !_noclip && IsOnFloor();
        // Flight ends on touching the ground while sinking.
        if (_creativeFly && onFloor && crouch)
        {
            _creativeFly = false;
            _flyTurbo = false;
        }

        UpdateFall(onFloor, flying || inLiquid || onLadder);
        UpdateFootsteps(dt, onFloor && !inLiquid, onLadder);
        UpdateLiquids(dt, inWater, inLava, eye == (ushort)BlockId.Water);
        if (_head != null)
        {
            var eyeY = crouch && onFloor ? CrouchEyeHeight : EyeHeight;
            _head.Position = new Vector3(0f, Mathf.Lerp(_head.Position.Y, eyeY, Mathf.Min(1f, 12f * dt)), 0f);
        }

        _wasOnFloor = onFloor;
    }

    private ushort BlockAt(Vector3 p)
        => World.GetBlock(Mathf.FloorToInt(p.X), Mathf.FloorToInt(p.Y), Mathf.FloorToInt(p.Z));

    /// <summary>Auto-jump: a block right ahead at foot level whose top is within StepHeight of the
    /// feet, with two free cells above it.</summary>
    private bool LedgeAhead(Vector3 wish)
    {
        if (wish.LengthSquared() < 0.01f)
        {
            return false;
        }

        var ahead = GlobalPosition + wish.Normalized() * (HalfWidth + 0.35f);
        int x = Mathf.FloorToInt(ahead.X), y = Mathf.FloorToInt(GlobalPosition.Y + 0.05f), z = Mathf.FloorToInt(ahead.Z);
        if (!Blocks.IsSolid(World.GetBlock(x, y, z)) || y + 1 - GlobalPosition.Y > StepHeight)
        {
            return false;
        }

        return !Blocks.IsSolid(World.GetBlock(x, y + 1, z)) && !Blocks.IsSolid(World.GetBlock(x, y + 2, z));
    }

    /// <summary>Creative: a double tap of jump toggles flight, a double tap of sprint while flying
    /// toggles turbo. Leaving Creative ends both.</summary>
    private void UpdateFlightTaps(bool jumpHeld, bool sprintHeld)
    {
        if (_mode != GameMode.Creative)
        {
            _creativeFly = false;
            _flyTurbo = false;
            return;
        }

        var now = Time.GetTicksMsec();
        if (jumpHeld && !_flyTapDown)
        {
            if (now - _lastFlyTapMs <= FlyDoubleTapMs)
            {
                _creativeFly = !_creativeFly;
                _flyTurbo = false;
                // A third tap starts a new pair instead of toggling back.
                _lastFlyTapMs = 0;
                ShowToast(_creativeFly ? "Lot: ON" : "Lot: OFF", ToastResource);
            }
            else
            {
                _lastFlyTapMs = now;
            }
        }

        _flyTapDown = jumpHeld;
        if (sprintHeld && !_sprintTapDown && _creativeFly)
        {
            if (now - _lastSprintTapMs <= FlyDoubleTapMs)
            {
                _flyTurbo = !_flyTurbo;
                _lastSprintTapMs = 0;
                ShowToast(_flyTurbo ? "Turbo: ON" : "Turbo: OFF", ToastResource);
            }
            else
            {
                _lastSprintTapMs = now;
            }
        }

        _sprintTapDown = sprintHeld;
    }

    /// <summary>Fall damage: the highest point since the body last stood is kept; landing more
    /// than SafeFallHeight below it hurts. Water, ladders and flight break a fall.</summary>
    private void UpdateFall(bool onFloor, bool cushioned)
    {
        var y = GlobalPosition.Y;
        if (cushioned)
        {
            _fallPeakY = y;
            return;
        }

        if (!onFloor)
        {
            _fallPeakY = Mathf.Max(_fallPeakY, y);
            return;
        }

        var fall = _fallPeakY - y;
        _fallPeakY = y;
        if (_wasOnFloor || fall <= SafeFallHeight)
        {
            return;
        }

        SpawnFootDust();
        SoundManager.Instance?.Play(SoundManager.Sfx.FallDamage);
        TakeDamage(Mathf.RoundToInt((fall - SafeFallHeight) * FallDamagePerMeter), (int)DamageType.Physical, default,
            $"upadek z wysokości ({fall:0} m)");
    }

    private void UpdateFootsteps(float dt, bool walking, bool onLadder)
    {
        if (onLadder && Mathf.Abs(Velocity.Y) > 0.1f)
        {
            _ladderStepAccum += dt;
            if (_ladderStepAccum >= LadderStepInterval)
            {
                _ladderStepAccum = 0f;
                SoundManager.Instance?.Play(SoundManager.Sfx.LadderStep, -6f);
            }
        }

        var hs = new Vector2(Velocity.X, Velocity.Z).Length();
        if (!walking || hs < 0.6f)
        {
            return;
        }

        // One step per stride walked; sprinting also kicks up dust of the block underfoot.
        _stepAccum += hs * dt;
        if (_stepAccum < StrideLength)
        {
            return;
        }

        _stepAccum = 0f;
        SoundManager.Instance?.Play(SoundManager.Sfx.Step, -8f);
        if (_sprintingNow)
        {
            SpawnFootDust();
        }
    }

    /// <summary>Splash on entering a liquid; lava burns every BurnTick and sets the body on fire
    /// for BurnDuration (water puts it out); with the head under water the breath runs down, then
    /// drowning hurts every DrownTick.</summary>
    private void UpdateLiquids(float dt, bool inWater, bool inLava, bool headUnder)
    {
        var inLiquid = inWater || inLava;
        if (inLiquid && !_wasInLiquid)
        {
            SoundManager.Instance?.Play(inLava ? SoundManager.Sfx.LavaBurn : SoundManager.Sfx.Splash);
        }

        _wasInLiquid = inLiquid;

        if (inLava)
        {
            _burning = BurnDuration;
            _lavaBurnAccum += dt;
            if (_lavaBurnAccum >= BurnTick)
            {
                _lavaBurnAccum -= BurnTick;
                TakeDamage(LavaTickDamage, (int)DamageType.Fire, default, "lawa");
            }
        }
        else if (_burning > 0f && inWater)
        {
            _burning = 0f;
            _lavaBurnAccum = 0f;
            SoundManager.Instance?.Play(SoundManager.Sfx.Extinguish);
        }
        else if (_burning > 0f)
        {
            _burning -= dt;
            _lavaBurnAccum += dt;
            if (_lavaBurnAccum >= BurnTick)
            {
                _lavaBurnAccum -= BurnTick;
                TakeDamage(FireTickDamage, (int)DamageType.Fire, default, "płomienie");
            }
        }
        else
        {
            _lavaBurnAccum = 0f;
        }

        if (FireOverlay != null)
        {
            var fire = inLava ? 1f : Mathf.Clamp(_burning / BurnDuration, 0f, 1f);
            FireOverlay.Visible = fire > 0f;
            (FireOverlay.Material as ShaderMaterial)?.SetShaderParameter("amount", fire);
        }

        // Creative does not run out of breath.
        if (headUnder && _mode != GameMode.Creative)
        {
            _breath = Mathf.Max(0f, _breath - dt);
            if (_breath <= 0f)
            {
                _drownAccum += dt;
                if (_drownAccum >= DrownTick)
                {
                    _drownAccum -= DrownTick;
                    TakeDamage(DrownDamage, (int)DamageType.Physical, default, "utonięcie");
                }
            }
        }
        else
        {
            // Breath comes back three times faster than it runs out.
            _drownAccum = 0f;
            _breath = Mathf.Min(MaxBreathSeconds, _breath + dt * 3f);
        }

        if (BreathBar != null)
        {
            BreathBar.Visible = _breath < MaxBreathSeconds;
            BreathBar.MaxValue = MaxBreathSeconds;
            BreathBar.Value = _breath;
        }

        if (UnderwaterOverlay != null)
        {
            UnderwaterOverlay.Visible = headUnder;
            if (UnderwaterOverlay.Material is ShaderMaterial uw)
            {
                uw.SetShaderParameter("amount", headUnder ? 1f : 0f);
                uw.SetShaderParameter("suffocate", 1f - _breath / MaxBreathSeconds);
            }
        }
    }
}
