/*
 * Replicates world edits, dimension travel, player poses, outfits, creative flags, arm actions,
 * mob and ground-item state, and client requests against mobs, using Godot's high-level
 * multiplayer RPCs. Most features follow one route: a public method acts locally when offline,
 * calls the server handler directly on the host, or sends it to peer 1 from a client. The server
 * handler checks IsServer, takes the sender from GetRemoteSenderId, validates where needed,
 * applies the change, then broadcasts an Authority-mode Client* RPC. Dictionaries and sets keyed
 * by peer id or entity id carry state between these routes, and _hasRenderer gates node creation
 * while bookkeeping continues.
 */
using System.Collections.Generic;
using Godot;
using QubeQraft.Mobs;
using QubeQraft.Player;
using QubeQraft.UI;
using QubeQraft.World;

namespace QubeQraft.Net;

public partial class NetSync : Node
{
    /// <summary>
    /// Offline, the edit goes straight into the world. On the host it is applied and broadcast. A
    /// client only asks the host, so its own world changes when the host's ApplyEdit comes back,
    /// and only if ServerForceEdit accepts the request.
    /// </summary>
    public void ForceEditInDim(int dim, int x, int y, int z, ushort id)
    {
        if (!_networked)
        {
            _world.ApplyEditInDim(dim, x, y, z, id);
            return;
        }
        if (Multiplayer.IsServer())
            ApplyAndBroadcastEdit(dim, x, y, z, id);
        else
            RpcId(1, "ServerForceEdit", dim, x, y, z, (int)id);
    }

    /// <summary>
    /// AnyPeer lets any client invoke this, so the body re-checks that it runs on the server before
    /// acting.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerForceEdit(int dim, int x, int y, int z, int id)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        var block = (ushort)id;
        // The host's own id skips validation; every other sender must pass ValidRemoteForceEdit.
        if (sender != _localId && !ValidRemoteForceEdit(sender, dim, x, y, z, block)) return;
        ApplyAndBroadcastEdit(dim, x, y, z, block);
    }

    private bool ValidRemoteForceEdit(int sender, int dim, int x, int y, int z, ushort block)
    {
        // The creative sandbox is sender-authoritative: a validated builder
        // places anywhere.
        if (_world != null && _world.Theme == WorldTheme.Sandbox && _validatedPeers.Contains(sender))
            return true;
        // Exact server-generated cells may be stamped through the same lane as
        // systemic world changes, avoiding a second one-off network action RPC.
        if (!IsSystemForceBlock(block)) return false;
        // Outside the sandbox rule, the sender must be in the same dimension and have a known
        // position within 17 units of the cell centre. Example: a player at (0,64,0) editing
        // (10,64,10) measures to (10.5,64.5,10.5), about 14.9 units, so the edit is accepted.
        if (DimOf(sender) != dim) return false;
        if (!_peerPositions.TryGetValue(sender, out var pos)) return false;
        var p = new Vector3(x + .5f, y + .5f, z + .5f);
        return pos.DistanceTo(p) <= 17f;
    }

    private static bool IsSystemForceBlock(ushort id)
    {
        // Only these ids, plus any dimension frame block, may be stamped by a non-sandbox remote
        // peer.
        if (id is Blocks.Air or Blocks.ReturnPortal or 11 or 14 or 15
              or Blocks.LootChest)
            return true;
        // Frame blocks are resolved by name from every DimensionDb entry on each call.
        foreach (var def in DimensionDb.All())
            if (id == Blocks.IdFromName(def.FrameBlock)) return true;
        return false;
    }

    /// <summary>
    /// The chest is drained before the world edit because MaybeDrainChest reads the old block from
    /// the world. After the edit, that id would already be replaced.
    /// </summary>
    private void ApplyAndBroadcastEdit(int dim, int x, int y, int z, ushort id)
    {
        MaybeDrainChest(dim, x, y, z, id);
        _world.ApplyEditInDim(dim, x, y, z, id);
        // ApplyEdit has CallLocal false, so the host does not apply the edit twice. Every client,
        // including the one that requested it, receives the edit here.
        Rpc("ApplyEdit", dim, x, y, z, (int)id);
    }

    // Breaking a LootChest mines its contents out as drops (contents spill
    // when the chest is destroyed) and forgets the inventory.
    private void MaybeDrainChest(int dim, int x, int y, int z, ushort newId)
    {
        // GetBlock takes no dimension, so draining is limited to the dimension currently loaded
        // here.
        if (_chests == null || _world == null || _mobs == null || dim != _world.Dimension) return;
        ushort old = _world.GetBlock(x, y, z);
        // BossCore cells drain the same way. Re-placing the same id leaves the contents in place.
        if ((old != Blocks.LootChest && old != Blocks.BossCore) || newId == old) return;
        // Drops appear at the cell's horizontal centre, 1.1 above its base.
        var pos = new Vector3(x + .5f, y + 1.1f, z + .5f);
        foreach (var st in _chests.RemoveAndDrain(new Vector3I(x, y, z)))
            _mobs.DropItemStack((ushort)st.Id, st.Count, pos);
    }

    // Place a loot chest and stock it with the given contents.
    public void PlaceLootChest(int dim, int x, int y, int z, Items.ItemStack[] contents)
    {
        // The block goes through ForceEditInDim so it replicates. The contents are stored in this
        // instance's _chests straight away, independent of the round trip that places the block
        // for a client.
        ForceEditInDim(dim, x, y, z, Blocks.LootChest);
        if (_chests != null && contents != null)
            _chests.Put(new Vector3I(x, y, z), contents);
    }

    /// <summary>
    /// Authority mode means only the server may invoke this on peers.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ApplyEdit(int dim, int x, int y, int z, int id)
    {
        _world.ApplyEditInDim(dim, x, y, z, (ushort)id);
    }

    // === dimension travel: let the server do the world layout survey ===
    public void RequestTravel(int destDim)
    {
        // Only a networked client sends the request. The host and offline callers return here
        // without doing anything.
        if (!_networked || Multiplayer.IsServer()) return;
        RpcId(1, "ServerBeginTravel", destDim);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerBeginTravel(int destDim)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The peer's dimension is recorded before the portal is built and the snapshot is taken.
        _peerDimensions[sender] = destDim;
        // The portal is built first so its cells are already among the edits captured by the
        // snapshot below.
        EnsureReturnPortalInDim(destDim);
        // The edits for that dimension come out as four parallel arrays of coordinates and block
        // ids.
        _world.EditsSnapshotForDim(destDim, out var xs, out var ys, out var zs, out var ids);
        RpcId(sender, "ClientGrantTravel", destDim, xs, ys, zs, ids);
    }

    private void EnsureReturnPortalInDim(int destDim)
    {
        // Dimension 0 gets no return portal, and an unknown dimension index is ignored.
        if (destDim == 0 || _world == null) return;
        var def = DimensionDb.ByIndex(destDim); if (def == null) return;
        // The feet height is derived from the base seed and the dimension definition, so every
        // call computes the same probe cell. Finding ReturnPortal there means the portal already
        // exists, so a repeat trip does not rebuild it.
        int feet = ReturnPortalBuilder.FeetY(_world.BaseSeed, def);
        Vector3I probe = ReturnPortalBuilder.ProbeCell(feet);
        if (_world.EditAtInDim(destDim, probe.X, probe.Y, probe.Z) == Blocks.ReturnPortal)
            return;
        ushort frame = ReturnPortalBuilder.FrameId(def);
        // The try/finally closes the bulk edit even if Build throws. On the host, each cell goes
        // through ForceEditInDim, which applies and broadcasts it individually.
        _world.BeginBulkEdit();
        try
        {
            ReturnPortalBuilder.Build(
                (x, y, z, id) => ForceEditInDim(destDim, x, y, z, id),
                feet, frame);
        }
        finally { _world.EndBulkEdit(); }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientGrantTravel(int destDim, int[] xs, int[] ys, int[] zs, int[] ids)
    {
        // If there is no local player, the grant is dropped.
        _localPlayer?.FinishClientTravel(destDim, xs, ys, zs, ids);
    }

    public void SubmitPose(Vector3 pos, float yaw, int rightItem, int leftItem)
    {
        // The own position is written before the send gate, so the local entry stays current
        // offline and while sending is disabled.
        _peerPositions[_localId] = pos;
        if (!_networked || !_canSend) return;
        int dim = _world?.Dimension ?? 0;
        // The host broadcasts to clients directly. A client sends its pose to the host, which
        // relays it.
        if (Multiplayer.IsServer())
            Rpc("ClientApplyPose", _localId, pos.X, pos.Y, pos.Z, yaw, rightItem, leftItem, dim);
        else
            RpcId(1, "ServerReceivePose", _localId, pos.X, pos.Y, pos.Z, yaw, rightItem, leftItem, dim);
    }

    /// <summary>
    /// Poses use unreliable transfer; a lost update is superseded by the next one.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ServerReceivePose(int peerId, float x, float y, float z, float yaw,
                                  int rightItem, int leftItem, int dim)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The position is keyed by the real sender, not by the peerId argument, which this handler
        // ignores.
        _peerPositions[sender] = new Vector3(x, y, z);
        if (sender != _localId)
        {
            _peerDimensions[sender] = dim;
            // Gate on the new dimension: the local player is in `dim` too when
            // entering a portal or returning, so this still shows the avatar at
            // once in the new dim and hides it elsewhere.
            UpdateAvatar(sender, new Vector3(x, y, z), yaw, rightItem, leftItem, dim);
        }
        // Invisible peers still update server-side position and dimension, but their poses are not
        // forwarded.
        if (_invisiblePeers.Contains(sender)) return; // relay terminates here
        // The broadcast also reaches the sender, who discards it through the peerId == _localId
        // check in ClientApplyPose.
        Rpc("ClientApplyPose", sender, x, y, z, yaw, rightItem, leftItem, dim);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientApplyPose(int peerId, float x, float y, float z, float yaw,
                                int rightItem, int leftItem, int dim)
    {
        if (peerId == _localId) return;
        UpdateAvatar(peerId, new Vector3(x, y, z), yaw, rightItem, leftItem, dim);
    }

    private void UpdateAvatar(int peerId, Vector3 pos, float yaw, int rightItem, int leftItem, int dim)
    {
        // Hidden peers get no avatar; one is neither created nor moved.
        if (!_hasRenderer || _hiddenPeers.Contains(peerId)) return;
        if (!_avatars.TryGetValue(peerId, out var av))
        {
            av = new RemoteAvatar { Name = $"RemotePlayer_{peerId}" };
            _avatars[peerId] = av;
            AddChild(av);
            // Apply an outfit received before the avatar existed.
            if (_peerOutfits.TryGetValue(peerId, out var k)) av.SetOutfit(k);
        }
        // Visibility is recomputed on every pose. Example: a peer reporting dim 2 while this world
        // shows dim 0 is hidden until a later pose matches.
        av.Visible = dim == (_world?.Dimension ?? 0);
        // Item ids travel as ints and are narrowed through ushort back to ItemId.
        av.SetItems((Items.ItemId)(ushort)rightItem, (Items.ItemId)(ushort)leftItem);
        av.MoveTo(pos, yaw);
    }

    // === cosmetic outfit: relayed, never gameplay-bearing ===

    // Returns false when offline/unwired so the caller can fall back locally.
    public bool SubmitOutfit(string key)
    {
        // The false return covers both offline play and a disabled send gate. A null key is turned
        // into an empty string before it is sent.
        if (!_networked || !_canSend) return false;
        key ??= "";
        // The host calls the handler directly, outside any RPC, so GetRemoteSenderId yields 0
        // there, which the handler maps to _localId.
        if (Multiplayer.IsServer()) ServerSetOutfit(_localId, key);
        else RpcId(1, "ServerSetOutfit", _localId, key);
        return true;
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSetOutfit(int peerId, string key)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        if (sender == 0) sender = _localId;   // host-local call, not an RPC
        // The outfit is stored and broadcast under the resolved sender; the peerId argument is not
        // used.
        ApplyOutfit(sender, key);
        Rpc("ClientSetOutfit", sender, key);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientSetOutfit(int peerId, string key) => ApplyOutfit(peerId, key);

    private void ApplyOutfit(int peerId, string key)
    {
        // The key is stored even without an avatar, so UpdateAvatar can apply it when it creates
        // one later.
        _peerOutfits[peerId] = key;
        // The local player has no RemoteAvatar, so its own outfit is only recorded.
        if (peerId != _localId && _hasRenderer
            && _avatars.TryGetValue(peerId, out var av))
            av.SetOutfit(key);
    }

    // === creative flag: same host-authoritative broadcast pattern as outfits ===
    public bool IsPeerCreative(int peerId) => _creativePeers.Contains(peerId);

    public void SetLocalCreative(bool creative)
    {
        // The flag is applied locally first, so it holds offline as well.
        ApplyCreative(_localId, creative);
        if (!_networked || !_canSend) return;
        // Unlike outfits, the host broadcasts here directly instead of calling its server handler,
        // so the sender-0 mapping is not needed below.
        if (Multiplayer.IsServer()) Rpc("ClientSetCreative", _localId, creative);
        else RpcId(1, "ServerSetCreative", _localId, creative);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSetCreative(int peerId, bool creative)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        ApplyCreative(sender, creative);
        Rpc("ClientSetCreative", sender, creative);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientSetCreative(int peerId, bool creative) => ApplyCreative(peerId, creative);

    private void ApplyCreative(int peerId, bool creative)
    {
        // Membership in _creativePeers is the flag that IsPeerCreative reads.
        if (creative) _creativePeers.Add(peerId);
        else _creativePeers.Remove(peerId);
    }

    // === arm-slot action relay (fishing cast/reel; extensible: kind + color) ===
    public void BroadcastAction(int kind, bool left, Godot.Color color)
    {
        if (!_networked || !_canSend) return;
        // ToRgba32 packs the colour with red in the top byte and alpha in the bottom byte.
        uint packed = color.ToRgba32();
        if (Multiplayer.IsServer()) ServerRelayAction(_localId, kind, left, packed);
        else RpcId(1, "ServerRelayAction", _localId, kind, left, packed);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerRelayAction(int peerId, int kind, bool left, uint packed)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        if (sender == 0) sender = _localId;   // host-local call, not an RPC
        // The host's own action is not played, since it has no avatar of itself.
        if (sender != _localId) PlayAvatarAction(sender, kind, left, packed);
        Rpc("ClientPlayAction", sender, kind, left, packed);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientPlayAction(int peerId, int kind, bool left, uint packed)
    {
        if (peerId != _localId) PlayAvatarAction(peerId, kind, left, packed);
    }

    private void PlayAvatarAction(int peerId, int kind, bool left, uint packed)
    {
        if (!_hasRenderer || !_avatars.TryGetValue(peerId, out var av)) return;
        // Kind 1 unpacks the bytes in ToRgba32 order. Example: opaque red 0xFF0000FF becomes
        // Color8(255,0,0,255). Any other kind swings the chosen arm.
        if (kind == 1)
            av.Cast(Godot.Color.Color8((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed));
        else
            av.Swing(left);
    }

    /// <summary>
    /// These Push methods update local visuals first, then broadcast only from a networked host.
    /// Offline, or on a client, they stay local.
    /// </summary>
    public void PushMobState(int id, int kind, Vector3 pos, float yaw, float hpFrac,
                             bool isBoss = false)
    {
        if (_hasRenderer) UpdateMobAvatar(id, kind, pos, yaw, hpFrac, isBoss);
        if (_networked && Multiplayer.IsServer())
            Rpc("ClientMobUpdate", id, kind, pos.X, pos.Y, pos.Z, yaw, hpFrac, isBoss);
    }
    public void PushMobRemove(int id)
    {
        if (_hasRenderer) RemoveMobAvatar(id);
        if (_networked && Multiplayer.IsServer())
            Rpc("ClientMobRemove", id);
    }
    public void PushMobDeath(int id)
    {
        if (_hasRenderer) KillMobAvatar(id);
        if (_networked && Multiplayer.IsServer()) Rpc("ClientMobDeath", id);
    }
    public void PushMobDamage(int id, int amount, int type = 0, bool crit = false)
    {
        if (_hasRenderer) HitMobAvatar(id, amount, type, crit);
        if (_networked && Multiplayer.IsServer()) Rpc("ClientMobDamage", id, amount, type, crit);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientMobDamage(int id, int amount, int type, bool crit)
    {
        HitMobAvatar(id, amount, type, crit);
    }

    private void HitMobAvatar(int id, int amount, int type, bool crit)
    {
        // Cosmetic reaction only, guarded against non-existent avatars.
        if (!_hasRenderer || !_mobAvatars.TryGetValue(id, out var av)) return;
        // The avatar may already be queued for deletion (death animation) or not
        // yet in the tree; calling SpawnDamageNumber would AddChild into a billboard
        // that can never be attached. Guard from the outset.
        if (!GodotObject.IsInstanceValid(av) || !av.IsInsideTree()) return;

        // Hit audio: volume dips with distance so faraway fights don't drown the mix.
        if (Audio.SoundManager.Instance != null)
        {
            // Without a local player the distance is 0, so the sound plays at 0. Example: at 12
            // units the factor is 0.5, giving -9; at 24 units or more it clamps to -18.
            float dist = _localPlayer != null
                ? _localPlayer.GlobalPosition.DistanceTo(av.GlobalPosition) : 0f;
            Audio.SoundManager.Instance.Play(av.HurtSfx,
                Mathf.Lerp(0f, -18f, Mathf.Min(1f, dist / 24f)));
        }

        // CombatVfx gates the visual reaction but not the audio above.
        if (!Core.Settings.CombatVfx) return;

        // Gets knocked back away from the attack direction.
        Vector3 attackDir = av.GlobalPosition - (_localPlayer?.GlobalPosition ?? av.GlobalPosition);
        // With no local player, attackDir is the zero vector.
        av.HitReact(attackDir);
        // The number starts 0.4 above the avatar's height.
        SpawnDamageNumber(av.GlobalPosition + Vector3.Up * (av.Height + 0.4f), amount, type, crit);
    }

    private void SpawnDamageNumber(Vector3 worldPos, int amount, int type = 0, bool crit = false)
    {
        // CombatFx caps how many labels exist at once. The slot is released on TreeExiting, so any
        // removal of the label frees it.
        if (!Core.CombatFx.TryAcquire()) return;
        var dtype = (Combat.DamageType)type;
        // Physical damage is yellow; other types take their element colour.
        Color tint = dtype == Combat.DamageType.Physical
            ? new Color(1f, 0.9f, 0.3f, 1f) : Combat.Combat.ElementColor(dtype);
        // A crit overrides the type colour with orange-red.
        if (crit) tint = new Color(1f, 0.35f, 0.15f, 1f);
        var label = new Label3D
        {
            Text = crit ? amount + "!" : amount.ToString(),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Modulate = tint,
            FontSize = crit ? 96 : 64,
            OutlineSize = crit ? 12 : 8,
            PixelSize = 0.01f,
            NoDepthTest = true,
        };
        label.TreeExiting += () => Core.CombatFx.Release();
        // The label is added to the tree before its global position is set.
        AddChild(label);
        // Random jitter of up to ±0.2 is applied on X and Z so overlapping hits separate.
        worldPos += new Vector3((float)GD.Randf() - 0.5f, 0f, (float)GD.Randf() - 0.5f) * 0.4f;
        label.GlobalPosition = worldPos;
        label.Scale = Vector3.One * 0.4f;
        var tween = label.CreateTween();
        // Scale pops in 0.09s. In parallel, the label rises 1.3 over 0.85s and fades after a 0.15s
        // delay, so the free callback runs after about 1.0s.
        tween.TweenProperty(label, "scale", Vector3.One * (crit ? 1.25f : 1f), 0.09f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(label, "global_position:y", worldPos.Y + 1.3f, 0.85f).SetTrans(Tween.TransitionType.Sine);
        tween.Parallel().TweenProperty(label, "modulate:a", 0f, 0.85f).SetDelay(0.15f);
        tween.TweenCallback(Callable.From(label.QueueFree));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientMobUpdate(int id, int kind, float x, float y, float z, float yaw, float hpFrac, bool isBoss)
    {
        // Mob updates are unreliable; UpdateMobAvatar creates missing avatars, so a lost first
        // packet is recovered by the next one.
        UpdateMobAvatar(id, kind, new Vector3(x, y, z), yaw, hpFrac, isBoss);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientMobRemove(int id) => RemoveMobAvatar(id);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientMobDeath(int id)
    {
        KillMobAvatar(id);
    }

    /// <summary>
    /// Avatars are created lazily on the first update for an id, so no separate spawn message
    /// exists.
    /// </summary>
    private void UpdateMobAvatar(int id, int kind, Vector3 pos, float yaw, float hpFrac = 1f, bool isBoss = false)
    {
        if (!_hasRenderer) return;
        if (!_mobAvatars.TryGetValue(id, out var av))
        {
            av = new MobAvatar();
            av.Init(id, kind);
            _mobAvatars[id] = av;
            AddChild(av);
        }
        // The mob may have changed since it was spawned: refresh kind and boss flag on every update.
        av.SetKind(kind);
        av.SetBoss(isBoss);
        av.GlobalPosition = pos;
        av.Rotation = new Vector3(0, yaw, 0);
        av.SetHealth(hpFrac);
        // The boss bar is reported only within BossBarRange. Squared distances are compared to
        // avoid a square root.
        if (isBoss && _localPlayer != null
            && _localPlayer.GlobalPosition.DistanceSquaredTo(pos) <= BossBarRange * BossBarRange)
        {
            var def = MonsterDb.ByIndex(kind);
            // An unknown kind reports a null name.
            BossBar?.Report(id, def?.DisplayName, hpFrac);
        }
    }

    private void RemoveMobAvatar(int id)
    {
        // Without a renderer the dictionary stays empty, so this does nothing.
        if (_mobAvatars.Remove(id, out var av)) av.QueueFree();
    }

    private void KillMobAvatar(int id)
    {
        // The boss bar entry is dropped even without a renderer. The avatar frees itself after its
        // death animation.
        BossBar?.Drop(id);
        if (_hasRenderer && _mobAvatars.Remove(id, out var av)) av.PlayDeathThenFree();
    }

    public void PushGroundItemSpawn(int id, int itemId, int count, Vector3 pos)
    {
        if (_hasRenderer) SpawnGroundItem(id, itemId, count, pos);
        if (_networked && Multiplayer.IsServer())
            Rpc("ClientGroundItemSpawn", id, itemId, count, pos.X, pos.Y, pos.Z);
    }
    public void PushGroundItemRemove(int id)
    {
        if (_hasRenderer) RemoveGroundItem(id);
        if (_networked && Multiplayer.IsServer())
            Rpc("ClientGroundItemRemove", id);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientGroundItemSpawn(int id, int itemId, int count, float x, float y, float z)
        => SpawnGroundItem(id, itemId, count, new Vector3(x, y, z));

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientGroundItemRemove(int id) => RemoveGroundItem(id);

    private void SpawnGroundItem(int id, int itemId, int count, Vector3 pos)
    {
        if (!_hasRenderer) return;
        // A repeated spawn for a known id only moves the item; the count is not changed.
        if (_groundItems.TryGetValue(id, out var existing)) { existing.GlobalPosition = pos; return; }
        var gi = new GroundItem();
        gi.Init(itemId, count);
        _groundItems[id] = gi;
        AddChild(gi);
        gi.GlobalPosition = pos;
    }
    private void RemoveGroundItem(int id)
    {
        if (_groundItems.Remove(id, out var gi)) gi.QueueFree();
    }

    // ---- client→server requests ----

    // Returns true and clamps dmg when a damage packet is plausible; false to
    // drop a hostile one. Caller-gated (AnyPeer, not CallLocal) like our other
    // validated request RPCs, so this only ever sees genuine remote packets.
    private bool ValidMobHit(int sender, int mobId, ref int dmg)
    {
        // Non-positive damage is rejected, and larger values are clamped to MaxHitDamage.
        if (dmg <= 0) return false;
        dmg = Mathf.Min(dmg, MaxHitDamage);
        // Range is enforced only when both the mob and sender positions are known. If either is
        // missing, the hit is accepted.
        if (_mobs != null && _mobs.TryGetMobPos(mobId, out var mp)
            && _peerPositions.TryGetValue(sender, out var pp)
            && pp.DistanceTo(mp) > MaxHitRange) return false;
        return true;
    }

    // Target-range gate for the mob utilities (debuff/taunt actions):
    // reuses the damage path's distance shape with a 1-damage placeholder so
    // ValidMobHit needn't grow a second entry point for these packets.
    private bool ValidMobNear(int sender, int mobId)
    {
        // A damage of 1 always passes the positive check, so only the range test decides.
        int dmg = 1;
        return ValidMobHit(sender, mobId, ref dmg);
    }

    public void RequestAttackMob(int mobId, int dmg, bool crit = false)
    {
        // Offline play and the host damage the mob directly under the local id.
        if (!_networked) { _mobs?.Damage(mobId, _localId, dmg, crit); return; }
        if (Multiplayer.IsServer()) _mobs?.Damage(mobId, _localId, dmg, crit);
        else RpcId(1, "ServerAttackMob", mobId, dmg, crit);
    }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerAttackMob(int mobId, int dmg, bool crit)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // ValidMobHit may lower dmg through ref before it reaches Damage.
        if (ValidMobHit(sender, mobId, ref dmg))
            _mobs?.Damage(mobId, sender, dmg, crit);
    }

    public void RequestFeedMob(int mobId)
    {
        if (!_networked) { _mobs?.FeedMob(mobId, _localId); return; }
        if (Multiplayer.IsServer()) _mobs?.FeedMob(mobId, _localId);
        else RpcId(1, "ServerFeedMob", mobId);
    }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerFeedMob(int mobId)
    {
        if (!Multiplayer.IsServer()) return;
        // The feed is attributed to the remote sender id.
        _mobs?.FeedMob(mobId, Multiplayer.GetRemoteSenderId());
    }

    public void RequestSpellOnMob(int mobId, int amount, int type, bool crit = false)
    {
        if (!_networked) { _mobs?.DamageTyped(mobId, _localId, amount, type, true, crit); return; }
        if (Multiplayer.IsServer()) _mobs?.DamageTyped(mobId, _localId, amount, type, true, crit);
        else RpcId(1, "ServerSpellMob", mobId, amount, type, crit);
    }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSpellMob(int mobId, int amount, int type, bool crit)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The spell amount is clamped through the same ref path as melee damage.
        if (ValidMobHit(sender, mobId, ref amount))
            _mobs?.DamageTyped(mobId, sender, amount, type, true, crit);
    }

    public void RequestMobDebuff(int mobId, string kind, float amount, float duration)
    {
        if (!_networked) { _mobs?.ApplyDebuff(mobId, kind, amount, duration, _localId); return; }
        if (Multiplayer.IsServer()) _mobs?.ApplyDebuff(mobId, kind, amount, duration, _localId);
        else RpcId(1, "ServerMobDebuff", mobId, kind, amount, duration);
    }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerMobDebuff(int mobId, string kind, float amount, float duration)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The debuff is dropped when the sender is out of range of the mob.
        if (!ValidMobNear(sender, mobId)) return;
        _mobs?.ApplyDebuff(mobId, kind, amount, duration, sender);
    }

    public void RequestTaunt(int mobId)
    {
        if (!_networked) { _mobs?.Taunt(mobId, _localId); return; }
        if (Multiplayer.IsServer()) _mobs?.Taunt(mobId, _localId);
        else RpcId(1, "ServerTaunt", mobId);
    }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerTaunt(int mobId)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The taunt is attributed to the sender only after the range check passes.
        if (!ValidMobNear(sender, mobId)) return;
        _mobs?.Taunt(mobId, sender);
    }
}
