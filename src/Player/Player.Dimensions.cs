using System;
using System.Collections.Generic;
using Godot;
using QubeQraft.Core;
using QubeQraft.Cosmetics;
using QubeQraft.Inventory;
using QubeQraft.Items;
using QubeQraft.UI;
using QubeQraft.World;
using WorldBlocks = QubeQraft.World.Blocks;

namespace QubeQraft.Player;

/// <summary>
/// First-person AABB controller with discrete block collision, jump, and
/// raycast-based block breaking (mining progress) / placing against local edits.
/// </summary>
public partial class Player : CharacterBody3D
{
    // Powrót do Overworldu: ta sama ścieżka przełączania co wejście do wymiaru.
    void DepartToOverworld()
    {
        // Przeciwny portal: z Twojego świata prostą drogą do Overworldu.
        var def = DimensionDb.ByIndex(World.Dimension);
        var returnMsg = def != null && !string.IsNullOrEmpty(def.ReturnMessage)
            ? def.ReturnMessage : "Wracasz do Overworldu.";
        BeginDimensionSwitch(0, _overworldSeed, WorldTheme.Overworld, 11,
            "Przechodzisz przez portal.", returnMsg);
    }

    /// <summary>Entering/leaving a dimension: the host switches at once, a client stores the
    /// destination in `_pending*` and asks the server to travel.</summary>
    void BeginDimensionSwitch(int destDim, long seed, World.WorldTheme theme, ushort frameId,
        string arriveMsg, string returnMsg)
    {
        // Setting the cooldown before the switch stops the portal from firing again while the
        // switch is in progress.
        _portalCooldown = 3f; _inPortalBlock = true;   // cooldown => no bounce when we land
        if (Net.IsHost)
        {
            // Host: mobs of the old dimension are not kept.
            Mobs?.DespawnAll();
            ApplyDimensionSwitch(destDim, seed, theme, frameId, arriveMsg, returnMsg, null, null, null, null);
        }
        else
        {
            _pendingDim = destDim;
            _pendingSeed = seed;
            _pendingTheme = theme;
            _pendingFrameId = frameId;
            _pendingArriveMsg = arriveMsg;
            _pendingReturnMsg = returnMsg;
            // The client keeps the destination in _pending* until FinishClientTravel, because the
            // switch needs the server's edits for that dimension.
            _travelPending = true;                     // wait until the server delivers the dimension's edits
            Net.RequestTravel(destDim);
        }
    }

    /// <summary>NetSync (client) gave the exact set of edits after Travel — switcher applied.</summary>
    public void FinishClientTravel(int destDim, int[] xs, int[] ys, int[] zs, int[] ids)
    {
        // Travel is ignored when no world exists; _travelPending then stays set.
        if (World == null) return;
        _travelPending = false;
        Mobs?.DespawnAll();   // server sends the creatures of the new dimension in SpawnMob
        ApplyDimensionSwitch(_pendingDim, _pendingSeed, _pendingTheme, _pendingFrameId,
            _pendingArriveMsg, _pendingReturnMsg, xs, ys, zs, ids);
    }

    void ApplyDimensionSwitch(int destDim, long seed, World.WorldTheme theme, ushort frameId,
        string arriveMsg, string returnMsg,
        int[] xs = null, int[] ys = null, int[] zs = null, int[] ids = null)
    {
        Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.PortalEnter);
        LoadingRequested?.Invoke(destDim == 0 ? "Powrót do Overworldu" : "Wkraczasz do wymiaru");
        // New dimensions are anchored at (8, 0, 8), the same column as the safe spawn and the
        // return portal; the overworld reuses the saved return point.
        var stable = destDim != 0 ? new Vector3(8, 0, 8) : _overworldReturn;
        World.SwitchDimension(destDim, seed, theme, stable);
        // Edits are imported after the switch so they apply to the new dimension rather than the
        // old one.
        if (xs != null) World.ImportEdits(xs, ys, zs, ids);   // server state of the new dimension
        if (destDim != 0)
        {
            // Only the host builds the portal; clients receive its blocks through the imported
            // edits.
            if (Net.IsHost) RaiseReturnPortal(frameId);   // the host builds the return portal
            var spawn = World.FindSafeSpawn(8, 8);
            ArriveAt(spawn);
            ShowToast(arriveMsg);
        }
        else
        {
            ArriveAt(_overworldReturn);
            ShowToast(returnMsg);
        }
        RefreshDimensionPhysics();
        DimensionChanged?.Invoke(World.Dimension);
        // The cooldown is set again after arrival so the landing position inside the portal does
        // not send the player straight back.
        _portalCooldown = 3f; _inPortalBlock = true;   // cooldown => no bounce when we land
    }

    // Debug/tester: cast a spell by its key.
    public void DevCastSpell(string key)
    {
        var def = Spells.SpellDb.Get(key);
        if (def != null) ResolveCast(def, 1f);
    }

    // Selected hand = catalog item matching the name.
    public void DevGiveHand(string nameQuery)
    {
        if (Inventory == null || string.IsNullOrWhiteSpace(nameQuery)) return;
        var q = nameQuery.ToLowerInvariant();
        foreach (var t in Items.ItemsDb.All())
        {
            if (t == null) continue;
            var slug = UI.ItemIcons.Slug(t);
            // The first catalog match wins: exact slug, slug substring, then name substring.
            if (slug == q || slug.Contains(q) || (t.Name?.ToLowerInvariant().Contains(q) ?? false))
            {
                Inventory.Set(_selectedSlot, Items.ItemStack.Of(t.Id, 1));
                return;
            }
        }
    }

    // Debug/tester: set both hands to a spell booklet (left) and a catalog item (right).
    public void DevSetHands(string leftSpell, string rightItemQuery)
    {
        if (Inventory == null) return;
        if (!string.IsNullOrWhiteSpace(leftSpell)) Inventory.SetSpell(_leftSlot, leftSpell);
        if (!string.IsNullOrWhiteSpace(rightItemQuery))
        {
            var q = rightItemQuery.ToLowerInvariant();
            foreach (var t in Items.ItemsDb.All())
            {
                if (t == null) continue;
                var slug = UI.ItemIcons.Slug(t);
                if (slug == q || slug.Contains(q) || (t.Name?.ToLowerInvariant().Contains(q) ?? false))
                {
                    Inventory.Set(_selectedSlot, Items.ItemStack.Of(t.Id, 1));   // selected (hotbar) slot = right hand
                    break;
                }
            }
        }
        UpdateHeldItem();
    }

    // Tester: clear both hotbars and fill the right one with the mage kit.
    public void DevMageKit()
    {
        if (Inventory == null) return;
        // Slots 0..17 are both hotbars; the kit fills only the right bar, at most 9 entries.
        for (int i = 0; i < 18; i++) Inventory.Set(i, Items.ItemStack.Empty);
        var kit = new (int item, int count)[] {
            (9, 1), (278, 24), (7, 24),
            (1401, 6), (1403, 6), (1410, 8), (1405, 3),
        };
        for (int i = 0; i < kit.Length && i < 9; i++) Inventory.Set(i, Items.ItemStack.Of((ItemId)kit[i].item, kit[i].count));
        UpdateHeldItem();
    }

    // Empty both hands (tester pre-phase) — not the inventory.
    public void DevClearHands()
    {
        if (Inventory == null) return;
        Inventory.Set(_selectedSlot, Items.ItemStack.Empty);
        Inventory.Set(_leftSlot, Items.ItemStack.Empty);
    }

    // Shot gallery: the player's view orientation (yaw = body Y-rot, pitch = head).
    public float LookYawDeg => Mathf.RadToDeg(Rotation.Y);
    public float LookPitchDeg => Mathf.RadToDeg(_pitch);
    public bool IsThirdPerson => _thirdPerson;

    // Shot gallery: ask the owner to capture this shot.
    public void RequestShotMark(string name) { ShotMarkRequested?.Invoke(name); }

    // Shot gallery: inventory + hotbar selection (both hands) for a fully deterministic move-back.
    // Stored as ItemId numbers and spell keys.
    public void DevCaptureShotLoadout(out int[] ids, out int[] counts, out string[] spells, out int rightSlot, out int leftSlot)
    {
        int n = Inventory?.Size ?? 0;
        ids = new int[n]; counts = new int[n];
        // Spells are captured for the 18 hotbar slots only, regardless of inventory size.
        spells = new string[18];
        for (int i = 0; i < n; i++)
        {
            var st = Inventory.Get(i);
            ids[i] = (int)(st.IsEmpty ? 0 : st.Id);
            counts[i] = st.IsEmpty ? 0 : st.Count;
        }
        for (int i = 0; i < spells.Length; i++) spells[i] = Inventory?.GetSpell(i);
        rightSlot = _selectedSlot;
        leftSlot = _leftSlot;
    }

    public void DevApplyShotLoadout(int[] ids, int[] counts, string[] spells, int rightSlot, int leftSlot)
    {
        if (Inventory == null) return;
        for (int i = 0; i < Inventory.Size; i++)
        {
            var key = (spells != null && i < spells.Length) ? spells[i] : null;
            if (!string.IsNullOrEmpty(key)) Inventory.SetSpell(i, key);
            else
            {
                // Only the first 18 slots carry spells, so only those are cleared here.
                if (i < 18) Inventory.SetSpell(i, null);
                bool hasItem = ids != null && i < ids.Length && ids[i] > 0;
                // A stored count of 0 or less is raised to 1 so a present item is never restored
                // as an empty stack.
                Inventory.Set(i, hasItem ? Items.ItemStack.Of((ItemId)ids[i], Mathf.Max(1, counts[i])) : Items.ItemStack.Empty);
            }
        }
        // Clamping keeps each hand inside its own bar even if the captured values are out of
        // range.
        _selectedSlot = Mathf.Clamp(rightSlot, 0, 8);
        _leftSlot = Mathf.Clamp(leftSlot, 9, 17);
        UpdateHeldItem(); RefreshHotbar();
    }

    /// <summary>
    /// Tester teleport: send this (host) player to a dimension — same switch as the portal,
    /// but straight to a safe spawn (`FindSafeSpawn`), no frame/block-in-hand.
    /// Dim 0 = Overworld, others = catalog. No-op for a client.
    /// </summary>
    public void DevGotoDimension(int dim)
    {
        if (World == null || Net == null || !Net.IsHost) { return; }   // a client would tear
        // long.MinValue marks an unset overworld seed; it is captured from the current world
        // before the first switch so the way back regenerates the same overworld.
        if (_overworldSeed == long.MinValue) _overworldSeed = World.BaseSeed;
        if (dim == 0)
        {
            // Builder mode uses the builder theme for the Overworld.
            var builder = GameConfig.BuilderMode ? WorldTheme.Builder : WorldTheme.Overworld;
            World.SwitchDimension(0, _overworldSeed, builder, _overworldReturn);
            ArriveAt(_overworldReturn);
        }
        else
        {
            var d = DimensionDb.ByIndex(dim);
            if (d == null) { return; }
            // The dimension seed is derived by XOR with the catalog salt, so the same overworld
            // seed always yields the same dimension world.
            long seed = _overworldSeed ^ d.SeedSalt;
            var theme = WorldGenerator.ThemeFromKey(d.Generator);
            World.SwitchDimension(dim, seed, theme, new Vector3(8, 0, 8));
            // No return portal in builder mode.
            if (!GameConfig.BuilderMode) RaiseReturnPortal(ReturnPortalBuilder.FrameId(d));
            var spawn = World.FindSafeSpawn(8, 8);
            ArriveAt(spawn);
        }
        RefreshDimensionPhysics();
        DimensionChanged?.Invoke(World.Dimension);
    }

    /// <summary>Per-dimension physics refresh (gravity, speed, air control).</summary>
    void RefreshDimensionPhysics()
    {
        // The overworld always uses default physics: gravity and speed 1 and near-instant air
        // control.
        var def = (World != null && World.Dimension != 0) ? DimensionDb.ByIndex(World.Dimension) : null;
        _gravityScale = def?.GravityFactor ?? 1f;
        _playerSpeedScale = def?.PlayerSpeedFactor ?? 1f;
        _airControl = def?.AirControlOrInstant ?? 9999f;
    }

    /// <summary>
    /// Infekcja wymiaru: narasta w wymiarze z InfectionRate > 0, opada poza nim.
    /// Co ~1 s nakłada osłabienie ataku i pancerza proporcjonalne do poziomu infekcji.
    /// </summary>
    void UpdateRealmInfection(float dt)
    {
        if (Character == null) return;
        var def = (World != null && World.Dimension != 0) ? DimensionDb.ByIndex(World.Dimension) : null;
        float target = def?.InfectionRate ?? 0f;
        if (target > 0f)
        {
            // Growth is rate * 0.05 per second, capped at 1. With InfectionRate 2 the level rises
            // 0.1 per second and reaches full after 10 s; with rate 0.5 it needs 40 s.
            _infection = Mathf.Min(1f, _infection + target * dt * 0.05f);
        }
        else
        {
            // Outside an infecting dimension the level falls 0.15 per second, so a full infection
            // clears in about 6.7 s. Once it hits zero nothing more is applied.
            _infection = Mathf.Max(0f, _infection - dt * 0.15f);
            if (_infection <= 0f) return;
        }
        // Buffs are refreshed about once per second but last 2.5 s, so consecutive applications
        // overlap and the weakening never lapses while the level is above zero.
        _infectionApplyAccum += dt;
        if (_infectionApplyAccum < 1f) return;
        _infectionApplyAccum = 0f;
        // At full infection this is -6 attack and -12 armor; at level 0.5 it is -3 and -6. The
        // shared InfectionKey lets each refresh replace the previous buff rather than stack.
        Character.AddBuff("attack", -6f * _infection, 2.5f, InfectionKey);
        Character.AddBuff("armor", -12f * _infection, 2.5f, InfectionKey);
    }

    // This dimension's counter-element multiply on incoming damage (1 when base/protected).
    float DimensionElementMul(Combat.DamageType element)
    {
        if (World == null || World.Dimension == 0) return 1f;
        var d = DimensionDb.ByIndex(World.Dimension);
        return d?.ElementMul(element.ToString().ToLowerInvariant()) ?? 1f;
    }

    /// <summary>Which dimension a portal frame leads to: flood-fill over the portal cells until a
    /// neighbour matches a DimensionDb frame key (at most 80 steps).</summary>
    DimensionDefinition DetectPortalFrame(Vector3I start)
    {
        var seen = new HashSet<Vector3I>();
        var stack = new System.Collections.Generic.Stack<Vector3I>();
        stack.Push(start);
        var offs = new Vector3I[] { new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1) };
        int cap = 0;
        // The cap limits work to 80 pops, so a large or broken frame ends with null instead of
        // scanning the whole structure.
        while (stack.Count > 0 && cap++ < 80)
        {
            var c = stack.Pop();
            // Cells can be pushed more than once; the seen set skips repeats.
            if (!seen.Add(c)) continue;
            if (World.GetBlock(c.X, c.Y, c.Z) != (ushort)BlockId.Portal) continue;
            foreach (var o in offs)
            {
                var n = c + o;
                var b = World.GetBlock(n.X, n.Y, n.Z);
                if (b == (ushort)BlockId.Portal) { stack.Push(n); continue; }
                // The first non-frame neighbour whose block name matches a frame key decides the
                // dimension.
                var def = DimensionDb.ByFrame(((BlockId)b).ToString());
                if (def != null) return def;
            }
        }
        return null;
    }

    static DimensionDefinition FirstDimension()
    {
        // Returns the first catalog entry, or null when the catalog is empty.
        foreach (var d in DimensionDb.All()) return d;
        return null;
    }

    // Buduje portal powrotny przy punkcie (8, 8), jeśli jeszcze go tam nie ma.
    void RaiseReturnPortal(ushort frameId)
    {
        int dim = World.Dimension;
        // The same height and probe as the server's EnsureReturnPortalInDim (from the overworld
        // seed and the dimension), so both find the one portal at column (8, 8).
        int feetY = ReturnPortalBuilder.FeetY(World.BaseSeed, DimensionDb.ByIndex(dim));
        var probe = ReturnPortalBuilder.ProbeCell(feetY);
        // A portal block at the probe cell means the portal already exists, which avoids rebuilding
        // it on each visit.
        if (World.EditAtInDim(dim, probe.X, probe.Y, probe.Z) == WorldBlocks.ReturnPortal) return;   // already there
        // Bulk edit is always ended in finally, even if building throws.
        World.BeginBulkEdit();
        try
        {
            ReturnPortalBuilder.Build((x, y, z, id) => Net.ForceEditInDim(dim, x, y, z, id),
                feetY, frameId);
        }
        finally { World.EndBulkEdit(); }
    }

    /// <summary>Places the feet at the given point and resets velocity and fall tracking.</summary>
    void ArriveAt(Vector3 feet)
    {
        Velocity = Godot.Vector3.Zero;
        GlobalPosition = feet;
        // Resetting the fall peak to the arrival height stops the teleport from counting as a
        // fall.
        _fallPeakY = feet.Y;
    }

    /// <summary>Bucket in the given hand: an empty one fills from a fluid source,
    /// a full one pours into a free or replaceable cell at the aim point.</summary>
    void UseBucket(int slot, bool leftHand)
    {
        if (World == null || Inventory == null) return;
        SwingHand(leftHand);
        var held = Inventory.Get(slot);
        if (held.Id == ItemId.EmptyBucket)
        {
            if (!RaycastFluidSource(out var src)) return;
            if (Net != null && !Net.CanLocalPlayerEdit(src.X, src.Y, src.Z))
            {
                ShowToast("Ten teren jest chroniony");
                return;
            }
            // The fluid type is read before the cell is cleared, because the edit removes it.
            bool lava = World.GetBlock(src.X, src.Y, src.Z) == (ushort)BlockId.Lava;
            Net?.SubmitEdit(src.X, src.Y, src.Z, 0);
            Inventory.Set(slot, ItemStack.Of(lava ? ItemId.LavaBucket : ItemId.WaterBucket, 1));
            Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.BucketFill, 0f);
        }
        else
        {
            var fluid = held.Id == ItemId.LavaBucket ? (ushort)BlockId.Lava : (ushort)BlockId.Water;
            if (!RaycastVoxel(out var hit, out var normal)) return;
            // A plant at the hit cell is replaced; otherwise the fluid goes into the empty cell
            // beside the hit face.
            var cell = WorldBlocks.IsPlant(World.GetBlock(hit.X, hit.Y, hit.Z)) ? hit : normal;
            var at = World.GetBlock(cell.X, cell.Y, cell.Z);
            if (at != 0 && !WorldBlocks.IsPlant(at)) return;
            if (IntersectsPlayer(cell.X, cell.Y, cell.Z)) return;
            if (Net != null && !Net.CanLocalPlayerEdit(cell.X, cell.Y, cell.Z))
            {
                ShowToast("Ten teren jest chroniony");
                return;
            }
            Net?.SubmitEdit(cell.X, cell.Y, cell.Z, fluid);
            Inventory.Set(slot, ItemStack.Of(ItemId.EmptyBucket, 1));
            Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.BucketPour, 0f);
        }
    }

    // First water/lava cell along the aim; only a source block counts. Solid or plant blocks stop the ray.
    bool RaycastFluidSource(out Vector3I cell)
    {
        cell = default;
        if (World == null || _head == null) return false;
        var ray = VoxelRay.FromHead(_head, Reach);
        if (!ray.Valid) return false;
        while (ray.Next())
        {
            var c = ray.Cell;
            var t = World.GetBlock(c.X, c.Y, c.Z);
            if (t == (ushort)BlockId.Water || t == (ushort)BlockId.Lava)
            {
                // A flowing fluid cell ends the search with no result instead of looking past it.
                if (!World.IsFluidSource(c.X, c.Y, c.Z)) return false;
                cell = c; return true;
            }
            if (t != 0 && (WorldBlocks.IsSolid(t) || WorldBlocks.IsPlant(t))) return false;
        }
        return false;
    }

    // Returns true when a block was actually placed; safe to call any time.
    // Brush (BuilderMode only): W x H grid by placement face (normal) — whole build in one press.
    bool TryPlaceBlock(ItemType type)
    {
        if (World == null || type == null || !type.IsPlaceable) return false;
        if (IsHandBlocked(!_rightActive)) { Hotbar?.FlashBlocked(!_rightActive); return false; }   // blocked by a two-handed item
        if (!RaycastVoxel(out Vector3I hit, out Vector3I normal)) return false;            // beyond reach
        // Plants are replaced in place; any other hit places into the neighbouring cell.
        Vector3I cell = WorldBlocks.IsPlant(World.GetBlock(hit.X, hit.Y, hit.Z)) ? hit : normal;  // replaceable => the aimed cell
        ushort block = (ushort)type.PlaceableBlock;
        int w = BrushW(), h = BrushH();
        // A 1x1 brush uses the single path with its own feedback; the grid path plays one sound
        // and one burst for the whole press.
        if (w <= 1 && h <= 1) return PlaceOne(cell, block, true);
        // normal - hit is the unit face direction, because normal is the empty cell next to the
        // hit block.
        var (du, dv) = PlaneAxes(normal - hit);    // tangent of PLACE face (up/sideways)
        int placed = 0;
        for (int u = 0; u < w; u++)
            for (int v = 0; v < h; v++)
                if (PlaceOne(cell + du * (u - (w - 1) / 2) + dv * (v - (h - 1) / 2), block, feedback: false))
                    placed++;
        if (placed > 0)
        {
            Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.Place);
            SpawnBlockBurst(new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f), WorldBlocks.Get(block).TopColor);
        }
        return placed > 0;
    }

    // Single place (occupied cell / player overlap / protection checks, SubmitEdit, SFX/particle when feedback). Returns false when blocked.
    bool PlaceOne(Vector3I cell, ushort block, bool feedback)
    {
        int bx = cell.X, by = cell.Y, bz = cell.Z;
        ushort at = World.GetBlock(bx, by, bz);
        // Only air or a plant can be overwritten.
        if (at != 0 && !WorldBlocks.IsPlant(at)) return false;
        if (IntersectsPlayer(bx, by, bz)) return false;
        if (Net != null && !Net.CanLocalPlayerEdit(bx, by, bz))
        {
            if (feedback) ShowToast("Ten teren jest chroniony");
            return false;
        }
        Net?.SubmitEdit(bx, by, bz, block);
        if (feedback)
        {
            Audio.SoundManager.Instance?.Play(Audio.SoundManager.Sfx.Place);
            SpawnBlockBurst(new Vector3(bx + 0.5f, by + 0.5f, bz + 0.5f), WorldBlocks.Get(block).TopColor);
        }
        return true;
    }

    /// <summary>Brush only in BuilderMode (kit grid); other buildings always 1x1.</summary>
    static int BrushW() => GameConfig.BuilderMode ? Math.Max(1, GameConfig.BuilderBrushW) : 1;
    static int BrushH() => GameConfig.BuilderMode ? Math.Max(1, GameConfig.BuilderBrushH) : 1;

    /// <summary>Tangent basis of the wall plane: according to the normal, two perpendicular axes.</summary>
    static (Vector3I, Vector3I) PlaneAxes(Vector3I n)
    {
        // A floor or ceiling face spreads along X and Z; a wall facing X spreads along Z and Y; a
        // wall facing Z spreads along X and Y.
        if (n.Y != 0) return (new Vector3I(1, 0, 0), new Vector3I(0, 0, 1));
        if (n.X != 0) return (new Vector3I(0, 0, 1), new Vector3I(0, 1, 0));
        return (new Vector3I(1, 0, 0), new Vector3I(0, 1, 0));
    }

    bool IntersectsPlayer(int bx, int by, int bz)
    {
        // AABB vs unit cube [bx,bx+1] x [by,by+1] x [bz,bz+1]. Slight epsilon so a
        // block sharing only a face with the player is still considered free.
        var p = GlobalPosition;
        // The epsilon shrinks the player box by 0.001 on each side, so a block touching the player
        // only at a face is not counted as overlapping and can still be placed.
        return (bx + 1) > (p.X - HalfWidth + 0.001f) && bx < (p.X + HalfWidth - 0.001f)
            && (by + 1) > (p.Y + 0.001f) && by < (p.Y + BodyHeight - 0.001f)
            && (bz + 1) > (p.Z - HalfWidth + 0.001f) && bz < (p.Z + HalfWidth - 0.001f);
    }

    void CancelBreak()
    {
        _hasBreakTarget = false;
        _breakProgress = 0f;
        if (BreakBar != null) BreakBar.Visible = false;
        if (_crackOverlay != null) _crackOverlay.Visible = false;
    }

    void ShowBreakBar(float fraction)
    {
        if (BreakBar == null) return;
        BreakBar.Visible = true;
        BreakBar.Value = Mathf.Clamp(fraction, 0f, 1f);
    }

    // Crack overlay: a cube slightly larger than the block; the shader's "progress" parameter drives the crack stage.
    void UpdateCrackOverlay(Vector3I block, float fraction)
    {
        if (_crackOverlay == null)
        {
            _crackMat = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://assets/shaders/break_crack.gdshader"),
            };
            _crackOverlay = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = Vector3.One },
                MaterialOverride = _crackMat,
                // TopLevel: free world transform, not following the player.
                // No shadow from the overlay.
                TopLevel = true,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            _crackOverlay.Visible = false;
            AddChild(_crackOverlay);
        }
        _crackOverlay.Visible = true;
        var lo = Vector3.Zero;
        var hi = Vector3.One;
        ushort id = World?.GetBlock(block.X, block.Y, block.Z) ?? (ushort)0;
        // Props: crack fitted to their aim box, not the full cube.
        if (WorldBlocks.IsProp(id) && PropAimBox(id, out var boxLo, out var boxHi, out _))
        {
            lo = boxLo;
            hi = boxHi;
        }
        // Scaling by 1.01 makes the overlay slightly larger than the block so it does not z-fight
        // with its faces.
        _crackOverlay.Scale = (hi - lo) * 1.01f;
        // The overlay is centred on the box midpoint within the block, which for a full cube is
        // block + 0.5.
        _crackOverlay.GlobalPosition = new Vector3(block.X, block.Y, block.Z) + (lo + hi) * 0.5f;
        _crackMat.SetShaderParameter("progress", Mathf.Clamp(fraction, 0f, 1f));
    }

    int ActiveSlot { get => _rightActive ? _selectedSlot : _leftSlot;
                     set { if (_rightActive) _selectedSlot = value; else _leftSlot = value; } }
    // Block id of the item in the active hand, or 0 when it is not placeable.
    public ushort ActiveHandBlock()
    {
        var type = Inventory?.Get(ActiveSlot).Type;
        return (type != null && type.IsPlaceable)
            ? (ushort)type.PlaceableBlock : (ushort)0;
    }
    /// <summary>
    /// Raw slots 0..8 belong to the right hand and 9..17 to the left, so the base is subtracted to
    /// get a 0..8 position in the active bar.
    /// </summary>
    int ActiveBase => _rightActive ? 0 : 9;      // left bar ABOVE the right
    int ActiveLocal => ActiveSlot - ActiveBase;   // 0..8: selected slot in view (active bar)

    // A hand is blocked when the other hand holds a two-handed item; a spell in that slot never blocks.
    bool IsHandBlocked(bool left)
    {
        // The opposite hand's slot is checked: the right hand is _selectedSlot (0..8), the left is
        // _leftSlot (9..17).
        int slot = left ? _selectedSlot : _leftSlot;
        if (Inventory == null || Inventory.HasSpell(slot)) return false;
        return Inventory.Get(slot).Type?.TwoHanded ?? false;
    }

    void SelectSlot(int local)
    {
        const int half = 9;
        ActiveSlot = ActiveBase + Mathf.Clamp(local, 0, half - 1);
        RefreshHotbar();
        CancelBreak();
        UpdateHeldItem();
    }

    void SwapActiveHand()
    {
        _rightActive = !_rightActive;
        RefreshHotbar();
    }

    // Raw hotbar slot 0..17: right 0..8, left 9..17.
    public void SelectRawSlot(int raw)
    {
        const int half = 9;
        if (raw < 0 || raw >= half * 2) return;
        bool target = raw < half;
        // Switching bars happens before selection so SelectSlot writes into the correct hand.
        if (target != _rightActive) _rightActive = target;
        SelectSlot(target ? raw : raw - half);
    }

    void WheelCycle(int delta)
    {
        // Scroll holding LMB/RMB cycles the left/right hand within its 9 — active bar does not follow.
        if (Godot.Input.IsMouseButtonPressed(Godot.MouseButton.Left)) { CycleHandSlot(left: true, delta: delta); return; }
        if (Godot.Input.IsMouseButtonPressed(Godot.MouseButton.Right)) { CycleHandSlot(left: false, delta: delta); return; }
        // delta % 9 + 9 keeps the value non-negative before the final modulo, so a negative scroll
        // wraps: slot 0 with delta -1 becomes 8.
        SelectSlot((ActiveLocal + delta % 9 + 9) % 9);
    }

    void CycleHandSlot(bool left, int delta)
    {
        const int half = 9;
        // The left bar holds raw slots 9..17; the index is shifted to 0..8, wrapped, and shifted
        // back.
        if (left) { int b = half; _leftSlot = b + (_leftSlot - b + delta % half + half) % half; }
        else _selectedSlot = (_selectedSlot + delta % half + half) % half;
        RefreshHotbar();
        CancelBreak();
        UpdateHeldItem();
    }

    void RefreshHotbar() => Hotbar?.SetSelected(_selectedSlot, _leftSlot, _rightActive);

    void BuildBodyMesh()
    {
        _bodyMesh = new MeshInstance3D { Name = "Body", Mesh = new CapsuleMesh { Radius = HalfWidth, Height = BodyHeight }, Position = new Vector3(0, 0.9f, 0) };
        _bodyMesh.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.55f, 0.75f, 1.0f) };
        _bodyMesh.Visible = false;
        AddChild(_bodyMesh);
        TryLoadBodyModel();
    }

    // Player model from the outfit (Character key), fallback Character_Male_1.
    // Sets up tint, animation and the hand attachment for the held item.
    void TryLoadBodyModel()
    {
        try
        {
            var outfit = OutfitDb.Get(Character?.OutfitKey) ?? OutfitDb.Default();
            string path = outfit?.ModelPath() ?? "res://assets/models/player/Character_Male_1.gltf";
            if (!ResourceLoader.Exists(path)) return;
            var scene = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            var model = scene?.Instantiate<Node3D>();
            if (model == null) return;
            model.Name = "Model";
            _bodyMesh.AddChild(model);
            QubeQraft.Core.ModelFit.ToHeight(model, BodyHeight);
            // The body mesh sits at half height, so the model is lowered by half the body height
            // to put its feet at the origin.
            model.Position += new Vector3(0, -BodyHeight / 2, 0);   // body mesh sits at half height; feet on the ground
            model.RotateY(Mathf.Pi);       // face the player's forward
            _bodyYawOffset = Mathf.DegToRad(outfit?.ModelYaw ?? 0f);  // per-outfit yaw offset
            // Clearing the capsule mesh hides it while the model child stays visible.
            _bodyMesh.Mesh = null;         // model instead of capsule
            if (outfit?.Tint != null && outfit.Tint.Length >= 3)
                ApplyBodyTint(model, new Color(outfit.Tint[0], outfit.Tint[1], outfit.Tint[2]));
            SetupBodyAnim(model);
            _bodyHandAttach = QubeQraft.Core.HandBoneAttach.AttachToHand(model, false);
            // The scale is read after attaching, once the hand bone chain exists.
            _bodyModelScale = QubeQraft.Core.HandBoneAttach.RootScale(model);   // after attach — chain exists
            RefreshBodyHeldItem();
        }
        catch (System.Exception ex)
        {
            // On any failure the capsule stays as the body.
            GD.PushWarning($"Player: body model failed ({ex.Message}); using capsule.");
        }
    }

    // After a character/outfit change: replace the body model. No-op when the body mesh does not exist.
    public void RebuildBodyModel()
    {
        if (_bodyMesh == null) return;
        var old = _bodyMesh.GetNodeOrNull("Model");
        // QueueFree defers deletion, so the node is removed first to keep GetNodeOrNull from
        // finding it before the new model loads.
        if (old != null) { _bodyMesh.RemoveChild(old); old.QueueFree(); }
        // The capsule is restored first, so a failed load still leaves a visible body.
        _bodyMesh.Mesh = new CapsuleMesh { Radius = HalfWidth, Height = BodyHeight };
        TryLoadBodyModel();
        RefreshArmTint();   // arm tint follows the new outfit
    }

    // Outfit tint as a half-transparent overlay material on every mesh below the node.
    static void ApplyBodyTint(Node node, Color tint)
    {
        if (node is MeshInstance3D mi)
            mi.MaterialOverlay = new StandardMaterial3D
            {
                AlbedoColor = new Color(tint.R, tint.G, tint.B, 0.5f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            };
        foreach (Node child in node.GetChildren()) ApplyBodyTint(child, tint);
    }
}
