/*
 * Routes gameplay actions between the local player, the host and remote peers in a Godot
 * multiplayer session, as one part of the NetSync node. Requests follow one pattern: offline or on
 * the host the work runs directly, while a client sends an AnyPeer RPC to peer 1, whose handler
 * rechecks IsServer and takes the caller's id from GetRemoteSenderId. Results flow back the other
 * way: server-side helpers act on the local player when the target is _localId, and otherwise send
 * an Authority RPC to that one peer or to everyone. Shared state read here includes
 * _peerPositions, _peerClasses, _mobAvatars and the party, claim, sign and world services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using QubeQraft.Combat;
using QubeQraft.Mobs;
using QubeQraft.Parties;
using QubeQraft.Player;
using QubeQraft.Claims;
using QubeQraft.Spells;
using QubeQraft.World;

namespace QubeQraft.Net;

public partial class NetSync : Node
{
    /// <summary>
    /// There are three paths. With no network session the local mob service summons at once. On the
    /// host the same call runs with the host's own id. Otherwise the request goes to peer 1, which
    /// is the server in Godot's high-level multiplayer.
    /// </summary>
    public void RequestSummonPet(string defKey, float duration, int dmg, int health)
    {
        if (!_networked) { _mobs?.SummonPet(_localId, defKey, duration, dmg, health); return; }
        if (Multiplayer.IsServer()) { _mobs?.SummonPet(_localId, defKey, duration, dmg, health); return; }
        RpcId(1, nameof(ServerSummonPet), defKey, duration, dmg, health);
    }

    /// <summary>
    /// AnyPeer lets any client call this, so the handler itself refuses to run off the server. The
    /// owner comes from GetRemoteSenderId rather than from an argument, so the pet belongs to the
    /// peer that sent the request.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSummonPet(string defKey, float duration, int dmg, int health)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        _mobs?.SummonPet(sender, defKey, duration, dmg, health);
    }

    // Spell AoE: server-authoritative — damages mobs in a radius of a point.
    public void RequestSpellArea(float x, float y, float z, int amount, int type, float radius)
    {
        var at = new Vector3(x, y, z);
        if (!_networked) { _mobs?.DamageArea(at, radius, amount, type, _localId); return; }
        if (Multiplayer.IsServer()) { _mobs?.DamageArea(at, radius, amount, type, _localId); return; }
        RpcId(1, nameof(ServerSpellArea), x, y, z, amount, type, radius);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSpellArea(float x, float y, float z, int amount, int type, float radius)
    {
        if (!Multiplayer.IsServer()) return;
        int sender = Multiplayer.GetRemoteSenderId();
        // Non-positive damage is dropped, damage is capped at MaxHitDamage, and the radius is
        // clamped to 0–12. For example, a request with radius 30 is treated as radius 12.
        if (amount <= 0) return;
        amount = Mathf.Min(amount, MaxHitDamage);
        radius = Mathf.Clamp(radius, 0f, 12f);

        var at = new Vector3(x, y, z);
        // Simple validation: player must be near the spell center — prevents cross-distance AoE trolling.
        if (_peerPositions.TryGetValue(sender, out var pos) && pos.DistanceTo(at) > MaxHitRange) return;
        // When the server has no recorded position for the sender, the distance check above is
        // skipped and the area damage still applies.
        _mobs?.DamageArea(at, radius, amount, type, sender);
    }
    // ---- player combat: authoritative player hits ---------------------------------------

    // The local peer takes the damage directly; any other peer is told by the server.
    public void DamagePlayer(int peerId, int amount, int type)
    {
        // Convenience overload that passes Vector3.Zero as the damage source.
        DamagePlayer(peerId, amount, type, Vector3.Zero);
    }

    public void DamagePlayer(int peerId, int amount, int type, Vector3 source)
    {
        // Damage is applied on the target's own machine: the local peer takes it directly, and a
        // remote peer gets it through ClientTakeDamage. On a networked client aiming at another
        // peer nothing happens, since only the server sends that RPC.
        if (peerId == _localId)
        {
            _localPlayer?.ApplyDamage(amount, type, source);
            return;
        }
        if (_networked && Multiplayer.IsServer())
            RpcId(peerId, nameof(ClientTakeDamage), amount, type, source);
    }

    /// <summary>
    /// Authority mode lets only the server invoke this on a client. CallLocal is false because the
    /// host applies damage to its own player inside DamagePlayer.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientTakeDamage(int amount, int type, Vector3 source)
    {
        _localPlayer?.ApplyDamage(amount, type, source);
    }

    // Server: broadcast a hostile mob's shot. Fires a cosmetic tracer presentation projectile from
    // the mob muzzle to the target's CURRENT chest, locally (host player) and on every networked client.
    public void BroadcastMobShot(float fx, float fy, float fz, int targetPeer, int element)
    {
        // Without a recorded position for the target there is no end point, so nothing is drawn
        // anywhere. The end point is raised 0.9 above the stored position, so a target at (4, 10,
        // 7) gives an aim point of (4, 10.9, 7).
        if (!_peerPositions.TryGetValue(targetPeer, out var tpos)) return;
        float tx = tpos.X, ty = tpos.Y + 0.9f, tz = tpos.Z;
        // The local copy is drawn only when _hasRenderer is set. Clients receive the resolved end
        // point rather than the target id, so they draw the same line without looking up the
        // target themselves.
        if (_hasRenderer) _localPlayer?.SpawnTracerProjectile(new Vector3(fx, fy, fz), new Vector3(tx, ty, tz), (DamageType)element);
        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(ClientMobShot), fx, fy, fz, tx, ty, tz, element);
    }

    /// <summary>
    /// Unreliable transfer is used because the tracer is cosmetic, so a lost packet only loses one
    /// effect.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientMobShot(float fx, float fy, float fz, float tx, float ty, float tz, int element)
        => _localPlayer?.SpawnTracerProjectile(new Vector3(fx, fy, fz), new Vector3(tx, ty, tz), (DamageType)element);

    /// <summary>
    /// Same broadcast as BroadcastMobShot, but with no target lookup and no 0.9 offset; the caller
    /// supplies both points.
    /// </summary>
    public void BroadcastMobShotAt(Vector3 from, Vector3 to, int element)
    {
        if (_hasRenderer) _localPlayer?.SpawnTracerProjectile(from, to, (DamageType)element);
        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(ClientMobShot), from.X, from.Y, from.Z, to.X, to.Y, to.Z, element);
    }

    // Server: show a boss telegraph area locally and on every client.
    public void BroadcastBossTelegraph(float x, float y, float z, float radius, float duration)
    {
        // The host draws its own copy here because ClientBossTelegraph has CallLocal = false and
        // will not run on the sender.
        if (_hasRenderer) _localPlayer?.SpawnBossTelegraph(new Vector3(x, y, z), radius, duration);
        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(ClientBossTelegraph), x, y, z, radius, duration);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientBossTelegraph(float x, float y, float z, float radius, float duration)
        => _localPlayer?.SpawnBossTelegraph(new Vector3(x, y, z), radius, duration);

    public void BroadcastMobAttack(int id)
    {
        // An avatar can be freed or removed from the scene tree while still present in
        // _mobAvatars. Validity and tree membership are therefore both checked before the
        // animation plays.
        if (_hasRenderer && _mobAvatars.TryGetValue(id, out var av) && GodotObject.IsInstanceValid(av) && av.IsInsideTree())
            av.PlayAttack();   // host-local avatar

        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(ClientMobAttack), id);  // tell every client
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientMobAttack(int id)
    {
        // Clients apply the same guard, and an id with no avatar on this client is silently
        // ignored.
        if (_mobAvatars.TryGetValue(id, out var av) && GodotObject.IsInstanceValid(av) && av.IsInsideTree())
            av.PlayAttack();
    }
    // ---- mob windup tell ----------------------------------------------------------------

    // Server: broadcast a mob's windup so every client plays it.
    public void BroadcastMobWindup(int id, float duration)
    {
        // Same local-then-broadcast shape as BroadcastMobAttack, with the windup duration
        // forwarded unchanged to every avatar.
        if (_hasRenderer && _mobAvatars.TryGetValue(id, out var av) && GodotObject.IsInstanceValid(av) && av.IsInsideTree())
            av.PlayWindup(duration);
        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(ClientMobWindup), id, duration);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    public void ClientMobWindup(int id, float duration)
    {
        if (_mobAvatars.TryGetValue(id, out var av) && GodotObject.IsInstanceValid(av) && av.IsInsideTree())
            av.PlayWindup(duration);
    }

    // ---- progression rewards (authority = server/host; remote peers via targeted RPC) ----

    public void AwardExp(int peerId, int amount)
    {
        // Zero or negative rewards are ignored. Each Award method reaches the local player
        // directly, or another peer by a targeted RPC from the server. Called on a networked
        // client for some other peer, it does nothing.
        if (amount <= 0) return;
        if (peerId == _localId) { _localPlayer?.GainExp(amount); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientAwardExp), amount);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAwardExp(int amount) => _localPlayer?.GainExp(amount);

    public void AwardGold(int peerId, int amount)
    {
        if (amount <= 0) return;
        if (peerId == _localId) { _localPlayer?.GainCurrency("gold", amount); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientAwardGold), amount);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAwardGold(int amount) => _localPlayer?.GainCurrency("gold", amount);

    public void AwardCurrency(int peerId, string currency, int amount)
    {
        // A null or empty currency name also cancels the award.
        if (amount <= 0 || string.IsNullOrEmpty(currency)) return;
        if (peerId == _localId) { _localPlayer?.GainCurrency(currency, amount); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientAwardCurrency), currency, amount);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAwardCurrency(string currency, int amount) => _localPlayer?.GainCurrency(currency, amount);

    public void AwardItem(int peerId, int itemId, int count)
    {
        if (count <= 0) return;
        if (peerId == _localId) { _localPlayer?.GainItem(itemId, count); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientAwardItem), itemId, count);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAwardItem(int itemId, int count) => _localPlayer?.GainItem(itemId, count);

    // Server: tell the killer's quest tracker a mob died (drives KillMob quest objectives).
    public void NotifyMobKilled(int peerId, string defKey, bool boss)
    {
        // Peer ids of zero or below are rejected, so no quest tracker sees a kill without a valid
        // killer.
        if (string.IsNullOrEmpty(defKey) || peerId <= 0) return;
        if (peerId == _localId) { _localPlayer?.Quests?.OnMobKilled(defKey, boss); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientQuestMobKilled), defKey, boss);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientQuestMobKilled(string defKey, bool boss)
        => _localPlayer?.Quests?.OnMobKilled(defKey, boss);

    // Server: show one peer a toast message.
    public void SendToast(int peerId, string message)
    {
        // Empty messages are skipped before any RPC is sent.
        if (string.IsNullOrEmpty(message)) return;
        if (peerId == _localId) { _localPlayer?.ShowToast(message); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peerId, nameof(ClientToast), message);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientToast(string message) => _localPlayer?.ShowToast(message);

    // Drop a bundle on the ground. Server authoritative — handled by _mobs.DropItemStack.
    // Clients that aren't the server send an RPC to request the host spawns it.
    public void DropItemToGround(int itemId, int count, Vector3 pos)
    {
        // Non-positive counts stop here on the requesting side.
        if (count <= 0) return;
        if (!_networked) { _mobs?.DropItemStack(itemId, count, pos); return; }
        if (Multiplayer.IsServer()) { _mobs?.DropItemStack(itemId, count, pos); return; }
        RpcId(1, nameof(ServerDropItem), itemId, count, pos.X, pos.Y, pos.Z);
    }

    /// <summary>
    /// Runs the same DropItemStack call as the host branch of DropItemToGround, rebuilding the
    /// position from its three floats.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerDropItem(int itemId, int count, float x, float y, float z)
    {
        if (!Multiplayer.IsServer()) return;
        _mobs?.DropItemStack(itemId, count, new Vector3(x, y, z));
    }
    // Party-aware kill exp: split a shared bonus across the killer's party members standing near
    // them; falls back to a plain award when the killer is solo or the party is spread out.
    public void AwardExpShared(int killerPeerId, int baseExp)
    {
        if (baseExp <= 0) return;
        var party = _party?.GetParty(killerPeerId);
        // A killer with no party, or with no recorded position, gets the plain award.
        if (party == null || !_peerPositions.TryGetValue(killerPeerId, out var kpos))
        { AwardExp(killerPeerId, baseExp); return; }

        // A member counts as nearby when their recorded position is within PartyShareRange of the
        // killer. The killer is also a member at distance 0, so the killer normally appears in
        // this list.
        var nearby = new List<int>();
        foreach (var m in party.Members)
            if (_peerPositions.TryGetValue(m, out var mp) && mp.DistanceTo(kpos) <= PartyShareRange)
                nearby.Add(m);

        // Only share when at least two party members are actually present and near the fight;
        // otherwise the killer keeps the reward (no farming-by-proxy).
        if (nearby.Count <= 1) { AwardExp(killerPeerId, baseExp); return; }

        // Members with no class entry, or an empty one, add nothing to the distinct-class count.
        var classes = new HashSet<string>();
        foreach (var m in nearby)
            if (_peerClasses.TryGetValue(m, out var cls) && !string.IsNullOrEmpty(cls)) classes.Add(cls);

        float bonus = 1f + 0.08f * Mathf.Max(0, classes.Count - 1);   // +8% per extra distinct class
        // Each nearby member gets the full base amount times the bonus, not a share of it, and
        // never less than 1. With baseExp 100 and nearby classes mage, warrior, mage there are two
        // distinct classes, so bonus is 1.08 and each member gets 108.
        int each = Mathf.Max(1, Mathf.RoundToInt(baseExp * bonus));
        foreach (var m in nearby) AwardExp(m, each);
    }

    // ---- parties --------------------------------------------------------------------

    // A player asks to party-up with the nearest other player within range (server forms/joins).
    public void RequestPartyInvite()
    {
        // Parties exist only in networked sessions; offline the request is ignored.
        if (!_networked) return;
        if (Multiplayer.IsServer()) { DoInvite(_localId); return; }
        RpcId(1, nameof(ServerPartyInvite));
    }

    public void RequestLeaveParty()
    {
        if (!_networked) return;
        if (Multiplayer.IsServer()) { DoLeave(_localId); return; }
        RpcId(1, nameof(ServerPartyLeave));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerPartyInvite() { if (Multiplayer.IsServer()) DoInvite(Multiplayer.GetRemoteSenderId()); }
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerPartyLeave() { if (Multiplayer.IsServer()) DoLeave(Multiplayer.GetRemoteSenderId()); }

    private void DoInvite(int requester)
    {
        if (_party == null || !_peerPositions.TryGetValue(requester, out var rpos)) return;

        // Finds the nearest other tracked peer within PartyInviteRange. Because best starts at the
        // range, anything farther never qualifies. Because the test is <=, a later peer at an
        // equal distance replaces an earlier one. The requester needs a recorded position to
        // search at all.
        int target = -1;
        float best = PartyInviteRange;
        foreach (var kv in _peerPositions)
        {
            if (kv.Key == requester) continue;
            float d = kv.Value.DistanceTo(rpos);
            if (d <= best) { best = d; target = kv.Key; }
        }
        if (target == -1) return;
        var p = _party.FormOrJoin(requester, target);
        NotifyParty(p);
    }

    private void DoLeave(int peer)
    {
        if (_party == null) return;
        // The party is looked up before Leave so its remaining members can be told the new size.
        // The leaver is sent 0, meaning no party.
        var p = _party.GetParty(peer);
        _party.Leave(peer);
        SendPartyCount(peer, 0);
        if (p != null) NotifyParty(p);
    }

    // Tell each remaining member the current party size (0 = no party).
    private void NotifyParty(Party p)
    {
        if (p == null) return;
        // Every member receives the same number, the size of Members at the time of the call.
        foreach (var m in p.Members) SendPartyCount(m, p.Members.Count);
    }

    private void SendPartyCount(int peer, int count)
    {
        if (peer == _localId) { _localPlayer?.SetPartyInfo(count); return; }
        if (_networked && Multiplayer.IsServer()) RpcId(peer, nameof(ClientPartyState), count);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientPartyState(int count) => _localPlayer?.SetPartyInfo(count);

    // ---- party co-op buffs — authoritative on the server ----

    public void RequestPartyBuff(string spellKey, int amount)
    {
        if (!_networked) return;
        if (Multiplayer.IsServer()) { DoPartyBuff(_localId, spellKey, amount); return; }
        RpcId(1, nameof(ServerPartyBuff), spellKey, amount);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerPartyBuff(string spellKey, int amount)
    {
        if (Multiplayer.IsServer()) DoPartyBuff(Multiplayer.GetRemoteSenderId(), spellKey, amount);
    }

    private void DoPartyBuff(int caster, string spellKey, int amount)
    {
        var def = SpellDb.Get(spellKey);
        if (def == null || def.TargetKind != SpellTarget.Party) return;   // only party-kind spells share
        // Negative amounts become 0 and large ones are capped at MaxHitDamage before anything is
        // sent.
        amount = Mathf.Clamp(amount, 0, MaxHitDamage);

        var party = _party?.GetParty(caster);
        if (party == null || !_peerPositions.TryGetValue(caster, out var cpos)) return;
        foreach (var m in party.Members)
        {
            // The caster is skipped, so this path only carries the buff to others. Members beyond
            // PartyShareRange, or with no recorded position, are skipped too.
            if (m == caster) continue;
            if (!_peerPositions.TryGetValue(m, out var mpos) || mpos.DistanceTo(cpos) > PartyShareRange) continue;
            // The host's own player is updated directly; every other member gets a targeted
            // ClientPartyBuff.
            if (m == _localId) _localPlayer?.ApplyPartyBuff(spellKey, amount);
            else RpcId(m, nameof(ClientPartyBuff), spellKey, amount);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientPartyBuff(string spellKey, int amount) => _localPlayer?.ApplyPartyBuff(spellKey, amount);

    // ---- land claims — host-authoritative ------------------------------------------

    public void RequestPlaceClaimPost(int x, int y, int z)
    {
        // Offline and on the host, the local id is recorded as the placer.
        if (!_networked || Multiplayer.IsServer()) { DoPlacePost(_localId, x, y, z); return; }
        RpcId(1, nameof(ServerPlaceClaimPost), x, y, z);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerPlaceClaimPost(int x, int y, int z)
    {
        if (Multiplayer.IsServer()) DoPlacePost(Multiplayer.GetRemoteSenderId(), x, y, z);
    }

    private void DoPlacePost(int peer, int x, int y, int z)
    {
        // With no claim service, the peer only receives a toast.
        if (_claims == null) { SendToast(peer, "Zajmowanie działek jest tutaj niedostępne."); return; }
        int dim = DimOf(peer);

        // Removing your own existing plot gives back the gems.
        var existing = _claims.ClaimAt(dim, x, y, z);
        // Placing inside one's own claim while HasPosts reports none for that peer in this
        // dimension removes the claim and refunds its FloorArea in gems. For example, a claim with
        // FloorArea 48 returns 48 gems.
        if (existing != null && existing.OwnerPeer == peer && !_claims.HasPosts(peer, dim))
        {
            int refund = existing.FloorArea;
            _claims.RemoveClaim(existing);
            AwardCurrency(peer, "gems", refund);   // Land Claiming costs gems (refunds gems)
            SendToast(peer, $"Działka zdjęta — zwrot {refund} ◆.");
            BroadcastClaims();
            return;
        }

        // HasClaimDeed returns false for any peer other than the local one, so only the local
        // player gets past this check.
        if (!HasClaimDeed(peer)) { SendToast(peer, "Potrzebujesz Aktu Własności, by postawić granicę."); return; }

        // AddOrTogglePost returns the toast text and sets claim only when this post completes a
        // claim; otherwise msg is sent unchanged.
        string msg = _claims.AddOrTogglePost(peer, dim, x, y, z, out var claim);
        if (claim != null)
        {
            // Land Claiming now costs gems (proportional to area). Charge after it's built;
            // refund (rollback) if the player can't afford it.
            int cost = claim.FloorArea;
            // The cost equals the floor area, so a claim with FloorArea 30 costs 30 gems. If the
            // character is missing or TrySpend fails, the new claim is removed again and the toast
            // shows the cost and the current balance.
            var character = peer == _localId ? _localPlayer?.Character : null;
            if (peer == _localId && (character == null || !character.TrySpend("gems", cost)))
            {
                _claims.RemoveClaim(claim);
                msg = $"Za mało klejnotów: {claim.FloorArea} pól = {cost} ◆ (masz {character?.Balance("gems") ?? 0}).";
            }
            else msg = $"Działka założona: {claim.FloorArea} pól za {cost} ◆.";
        }
        SendToast(peer, msg);
        BroadcastClaims();
    }

    // Only if the player physically carries a deed (ownership paper).

    private bool HasClaimDeed(int peer)
    {
        if (peer != _localId) return false;   // remote deeds are not tracked server-side
        // The deed is only counted here, not consumed. With a null inventory the lifted comparison
        // null > 0 is false, so the check fails.
        return _localPlayer?.Inventory?.CountItem((int)Items.ItemId.ClaimDeed) > 0;
    }

    private void ChargeClaimDeed(int peer)
    {
        // Consumes a deed from the local inventory, or, on the server, asks the owning client to
        // do so through ClientConsumeClaimDeed.
        if (peer == _localId) { _localPlayer?.Inventory?.ConsumeItem((int)Items.ItemId.ClaimDeed); return; }
        if (_networked && Multiplayer.IsServer())
            RpcId(peer, nameof(ClientConsumeClaimDeed));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientConsumeClaimDeed() => _localPlayer?.Inventory?.ConsumeItem((int)Items.ItemId.ClaimDeed);

    // Home: the centre of one of the player's own claims in this dim. Returns false if they have none.
    public bool TryGetHome(int peer, int dim, out Vector3 home)
    {
        // Uses the first claim in ClaimsIn order that the peer owns. The centre uses integer
        // division, so Min.X 10 and Max.X 15 give 12, and 0.5 is added to reach the middle of that
        // block. The height is one above the surface at the centre, but never lower than one above
        // the claim's Min.Y.
        home = default;
        if (_claims == null || _world == null) return false;
        foreach (var c in _claims.ClaimsIn(dim))
        {
            if (c.OwnerPeer != peer) continue;
            int cx = (c.Min.X + c.Max.X) / 2, cz = (c.Min.Z + c.Max.Z) / 2;
            int gy = _world.GetSurfaceY(cx, cz);
            home = new Vector3(cx + 0.5f, Mathf.Max(gy + 1, c.Min.Y + 1), cz + 0.5f);
            return true;
        }
        return false;
    }
    // ---- door open/close ------------------------------------------------------------

    public void RequestToggleDoor(int x, int y, int z)
    {
        if (!_networked || Multiplayer.IsServer()) { DoToggleDoor(_localId, x, y, z); return; }
        RpcId(1, nameof(ServerToggleDoor), x, y, z);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerToggleDoor(int x, int y, int z)
    {
        if (Multiplayer.IsServer()) DoToggleDoor(Multiplayer.GetRemoteSenderId(), x, y, z);
    }

    private void DoToggleDoor(int peer, int x, int y, int z)
    {
        if (_world == null) return;
        int dim = DimOf(peer);
        // Blocks in the loaded dimension are read from the world directly; other dimensions are
        // read through EditAtInDim.
        ushort b = dim == _world.Dimension ? _world.GetBlock(x, y, z) : _world.EditAtInDim(dim, x, y, z);
        // Fence gates toggle freely; doors go through the claim's door permission below.
        ushort toggled = b switch
        {
            (ushort)BlockId.FenceGate     => (ushort)BlockId.FenceGateOpen,
            (ushort)BlockId.FenceGateOpen => (ushort)BlockId.FenceGate,
            _ => 0,
        };
        // toggled is non-zero only for fence gates. For anything else, DoorToggled supplies the
        // door's other state, and a 0 from it means the block is neither, so nothing changes.
        bool gate = toggled != 0;
        if (!gate) { toggled = Blocks.DoorToggled(b); if (toggled == 0) return; }  // not a door
        // Only doors consult CanUseDoor; fence gates skip the claim check.
        if (!gate && _claims != null && !_claims.CanUseDoor(peer, dim, new Vector3I(x, y, z)))
        { SendToast(peer, "Te drzwi są zamknięte na klucz."); return; }
        // Offline the edit goes straight to the world; in a session it goes through
        // ApplyAndBroadcastEdit.
        if (!_networked) { _world.ApplyEditInDim(dim, x, y, z, toggled); return; }
        ApplyAndBroadcastEdit(dim, x, y, z, toggled);
    }
    // ---- notice boards (shared) ------------------------------------------------------------

    public void RequestSetSign(int x, int y, int z, string text)
    {
        if (!_networked || Multiplayer.IsServer()) { DoSetSign(x, y, z, text); return; }
        RpcId(1, nameof(ServerSetSign), x, y, z, text);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSetSign(int x, int y, int z, string text)
    {
        if (Multiplayer.IsServer()) DoSetSign(x, y, z, text);
    }

    private void DoSetSign(int x, int y, int z, string text)
    {
        // Runs offline or on the host only; clients reach it through ServerSetSign. It stores the
        // text, refreshes props at that column, then sends BroadcastSign so every client repeats
        // both steps.
        _signs?.Set(new Vector3I(x, y, z), text);
        _world?.RefreshPropsAt(x, z);
        if (_networked && Multiplayer.IsServer())
            Rpc(nameof(BroadcastSign), x, y, z, text);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void BroadcastSign(int x, int y, int z, string text)
    {
        _signs?.Set(new Vector3I(x, y, z), text);   // each client mirrors the shared board text
        _world?.RefreshPropsAt(x, z);
    }

    // ---- door privacy — owner only ------------------------------------------------------

    public void RequestSetDoorPrivate(int x, int y, int z)
    {
        if (!_networked || Multiplayer.IsServer()) { DoSetDoorPrivate(_localId, x, y, z); return; }
        RpcId(1, nameof(ServerSetDoorPrivate), x, y, z);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerSetDoorPrivate(int x, int y, int z)
    {
        if (Multiplayer.IsServer()) DoSetDoorPrivate(Multiplayer.GetRemoteSenderId(), x, y, z);
    }

    private void DoSetDoorPrivate(int peer, int x, int y, int z)
    {
        if (_world == null || _claims == null) return;
        int dim = DimOf(peer);
        ushort b = dim == _world.Dimension ? _world.GetBlock(x, y, z) : _world.EditAtInDim(dim, x, y, z);
        // Only door blocks, open or closed, reach the claim service; any other block is ignored
        // without a toast.
        if (!Blocks.IsClosedDoor(b) && !Blocks.IsOpenDoor(b)) return;
        // ToggleDoorPrivate returns null when the peer may not change the door, and otherwise the
        // new private state. Each of the three outcomes sends a different toast.
        var result = _claims.ToggleDoorPrivate(peer, dim, new Vector3I(x, y, z));
        SendToast(peer, result == null ? "Tylko właściciel zmienia tryb drzwi."
            : result.Value ? "Drzwi prywatne (tylko właściciel)." : "Drzwi wspólne (domownicy).");
    }
}
