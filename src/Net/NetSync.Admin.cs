/*
 * Runs text admin commands on the host or dedicated server and relays client edits and class
 * reports. RunAdminCommand splits a line into tokens and resolves the target player by "#id" or by
 * name. It then either calls the host's own player directly or sends an authority-only RPC to that
 * client, and returns a reply string for the caller. Per-peer dictionaries and flag sets are
 * shared across commands; for example, /tp and /tphere read _peerPositions, and TeleportPeer
 * writes to it. Block edits from clients reach the server through RequestEdit, which checks
 * dimension, reach and CanEditHere before ApplyAndBroadcastEdit.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QubeQraft.World;
using QubeQraft.Items;
using QubeQraft.Audio;

namespace QubeQraft.Net;

public partial class NetSync : Node
{
    /// Komenda admina (host / serwer dedykowany).
    /// <param name="invoker">peerId wykonującego — 1 dla hosta / serwera (ciało lokalne).</param>
    /// <param name="line">np. "kick #4 koniec zabawy"</param>
    public string RunAdminCommand(int invoker, string line)
    {
        // Null, empty or whitespace-only input returns null rather than a reply.
        if (string.IsNullOrWhiteSpace(line))
            return null;
        // Leading slashes are stripped and runs of spaces are dropped, so "/kick  #4 koniec
        // zabawy" becomes ["kick", "#4", "koniec", "zabawy"].
        var a = line.Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0)
            return null;

        // Only the command word is lowercased; the arguments keep their case for name matching,
        // dungeon keys and IP text.
        var cmd = a[0].ToLowerInvariant();
        switch (cmd)
        {
            case "help":
                return "Komendy:\n"
                    + "/list /kick <gracz> [powód] /broadcast <tekst>\n"
                    + "/give <gracz> <przedmiot|id> [ile] /heal [gracz] /exp <gracz> <pd>\n"
                    + "/currency <gracz> <gold|gems|marks> <ile> /levelup [gracz] /kit [gracz]\n"
                    + "/spawnmob <mob> [ile] /gamemode <survival|creative> [gracz] /kill <gracz>\n"
                    + "/tp <gracz> <x y z | gracz> /tphere <gracz|all>\n"
                    + "/god|/fly|/noclip [gracz] [on|off] /invis [gracz] [on|off]\n"
                    + "/ban <gracz> [powód] /banip <gracz|ip> [powód] /unban <ip|id> /banlist\n"
                    + "/newworld [seed] [nazwa] — nowy świat (stary zostaje w plikach)\n"
                    + "/time <day|noon|dawn|dusk|night|0..1> — pora dnia dla wszystkich\n"
                    + "/dungeon <klucz|build klucz|demolish|locate> /chest — struktury (host)\n"
                    + "/save /stop /help";

            case "list":
            {
                // The header count comes from _peerNames. Each row shows the peer id, the name or
                // a placeholder, the class key or "?", and " [OP]" when IsAdmin is true.
                var sb = new StringBuilder($"Gracze online: {_peerNames.Count}");
                foreach (var kv in _peerNames)
                {
                    var cls = _peerClasses.TryGetValue(kv.Key, out var c) ? c : "?";
                    var adm = IsAdmin(kv.Key) ? " [OP]" : "";
                    sb.Append($"\n  #{kv.Key}  {(_string(kv.Value) ? kv.Value : "(bez nazwy)")}  ({cls}){adm}");
                }
                return sb.ToString();
            }

            case "kick":
            {
                if (a.Length < 2)
                    return "Użycie: /kick <gracz|#id> [powód]";
                int target = ResolveTarget(a[1]);
                if (target < 0)
                    return "Nie znaleziono gracza: " + a[1];
                // Peer id 1 is the server's own body, so it cannot be disconnected this way.
                if (target == 1)
                    return "Nie można wyrzucić hosta.";
                // The reason is rebuilt from the remaining tokens joined by single spaces, so
                // extra spaces in the input are lost.
                string reason = a.Length > 2 ? string.Join(' ', a[2..]) : "wyrzucony przez admina";
                // The toast is sent to the target before DisconnectPeer runs, so it is queued
                // ahead of the disconnect.
                RpcId(target, MethodName.ClientToast, $"Wyrzucony: {reason}");
                Multiplayer.MultiplayerPeer?.DisconnectPeer(target);
                return $"Wyrzucono #{target} ({PeerLabel(target)}) — {reason}";
            }

            case "broadcast":
            case "say":
            {
                if (a.Length < 2)
                    return "Użycie: /broadcast <tekst>";
                string text = string.Join(' ', a[1..]);
                // This goes to the connected peers, and the next line shows the same toast on the
                // host's own player directly.
                Rpc(MethodName.ClientToast, "[Serwer] " + text);
                _localPlayer?.ShowToast("[Serwer] " + text, null);
                return "Rozgłoszono: " + text;
            }

            case "time":
            {
                if (a.Length < 2)
                    return "Użycie: /time <day|noon|dawn|dusk|night|midnight|0..1>";
                // Accepts named times or a number, which is wrapped into 0..1; see
                // TryParseTimeOfDay.
                if (!TryParseTimeOfDay(a[1], out float tod))
                    return "Nieznana pora: " + a[1] + " (day/noon/dawn/dusk/night lub 0..1)";
                // The time is sent to the clients and also applied to the host's local player, and
                // then a toast is shown the same two ways.
                Rpc(MethodName.ClientSetTimeOfDay, tod);
                _localPlayer?.ApplyTimeOfDay(tod);
                Rpc(MethodName.ClientToast, "[Serwer] Pora dnia: " + a[1].ToLowerInvariant());
                _localPlayer?.ShowToast("[Serwer] Pora dnia: " + a[1].ToLowerInvariant());
                return $"Ustawiono porę dnia: {tod:0.00} ({a[1].ToLowerInvariant()})";
            }

            case "give":
            {
                if (a.Length < 3)
                    return "Użycie: /give <gracz|#id> <przedmiot|id> [ile]";
                // Index 1 is the target slot; "me" or "self" there targets the invoker.
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza: " + a[1];
                if (!TryParseItem(a[2], out int itemId))
                    return "Nieznany przedmiot: " + a[2];
                // The count defaults to 1 and cannot go below 1: "/give Ann 5 0" gives 1, "-3"
                // gives 1, and a missing or non-numeric fourth token gives 1.
                int cnt = a.Length > 3 && int.TryParse(a[3], out int c) ? Math.Max(1, c) : 1;
                // Casting to ItemId makes the reply show the enum name rather than the number.
                return ApplyPower(t, $"Dano {cnt}× {(ItemId)itemId} → {PeerLabel(t)}",
                    () => _localPlayer.AdminGive(itemId, cnt),
                    () => RpcId(t, MethodName.ClientAdminGive, itemId, cnt));
            }

            case "heal":
            {
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza.";
                return ApplyPower(t, $"Uleczono {PeerLabel(t)}",
                    () => _localPlayer.AdminHeal(),
                    () => RpcId(t, MethodName.ClientAdminHeal));
            }

            case "exp":
            {
                // The amount must parse as a long before the target is resolved, and negative
                // values are passed through unchanged.
                if (a.Length < 3 || !long.TryParse(a[2], out long xp))
                    return "Użycie: /exp <gracz> <ilość>";
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza: " + a[1];
                return ApplyPower(t, $"Dodano {xp} PD → {PeerLabel(t)}",
                    () => _localPlayer.AdminExp(xp),
                    () => RpcId(t, MethodName.ClientAdminExp, xp));
            }

            case "gamemode" or "gm":
            {
                if (a.Length < 2)
                    return "Użycie: /gamemode <survival|creative> [gracz]";
                // Any mode word starting with "c" or "C" selects creative, and every other word
                // selects survival.
                bool cr = a[1].StartsWith("c", StringComparison.OrdinalIgnoreCase);
                // The target sits at index 2 here because index 1 holds the mode.
                int t = TargetOrSelf(invoker, a, 2);
                if (t < 0)
                    return "Nie znaleziono gracza.";
                return ApplyPower(t, $"Tryb {(cr ? "kreatywny" : "przetrwanie")} → {PeerLabel(t)}",
                    () => _localPlayer.AdminSetGamemode(cr),
                    () => RpcId(t, MethodName.ClientAdminGamemode, cr));
            }

            case "kill":
            {
                if (a.Length < 2)
                    return "Użycie: /kill <gracz|#id>";
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza: " + a[1];
                return ApplyPower(t, $"Zabito {PeerLabel(t)}",
                    () => _localPlayer.AdminKill(),
                    () => RpcId(t, MethodName.ClientAdminKill));
            }

            case "teleport" or "tp":
            {
                if (a.Length < 3)
                    return "Użycie: /tp <gracz> <x> <y> <z>  albo  /tp <gracz> <docelowy-gracz>";
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza: " + a[1];
                // z liczbami x y z
                Vector3 pos;
                // Coordinates are used only when five or more tokens are present and all three
                // parse. Otherwise a[2] is treated as a destination player.
                if (a.Length >= 5 && float.TryParse(a[2], out float x) && float.TryParse(a[3], out float y)
                    && float.TryParse(a[4], out float z))
                {
                    pos = new Vector3(x, y, z);
                }
                else
                {
                    // docelowy gracz zamiast koordynatów
                    int target = ResolveTarget(a[2]);
                    // A destination player is usable only if the server has a last known position
                    // for it in _peerPositions.
                    if (target < 0 || !_peerPositions.TryGetValue(target, out pos))
                        return "Nie znaleziono celu: " + a[2];
                }
                // The reply formats each coordinate with no decimals, so 10.6 is shown as 11.
                return TeleportPeer(t, pos, $"Przeniesiono {PeerLabel(t)} → {pos.X:0},{pos.Y:0},{pos.Z:0}");
            }

            case "tphere" or "bring":
            {
                if (a.Length < 2)
                    return "Użycie: /tphere <gracz|#id|all>";
                // cel = ostatnia znana pozycja invokera
                if (!_peerPositions.TryGetValue(invoker, out var dest))
                    return "Twoja pozycja nieznana (serwer dedykowany nie ma ciała — użyj /tp z koordami).";
                // "all" moves every peer in _peerNames except the invoker, and moved counts the
                // peers that TeleportPeer was called for.
                if (a[1].Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    int moved = 0;
                    foreach (int id in new List<int>(_peerNames.Keys))
                        if (id != invoker) { TeleportPeer(id, dest, null); moved++; }
                    return $"Ściągnięto {moved} graczy do siebie.";
                }
                int target = ResolveTarget(a[1]);
                if (target < 0)
                    return "Nie znaleziono gracza: " + a[1];
                return TeleportPeer(target, dest, $"Ściągnięto {PeerLabel(target)} do siebie.");
            }

            case "god":
                // /god, /fly and /noclip share FlagCommand, each with its own server-side set that
                // records which peers have the flag on.
                return FlagCommand(invoker, a, _godPeers, nameof(ClientAdminGod),
                    local => _localPlayer.SetGod(local), "God");

            case "fly":
                return FlagCommand(invoker, a, _flyPeers, nameof(ClientAdminFly),
                    local => _localPlayer.SetFly(local), "Lot");

            case "noclip":
                return FlagCommand(invoker, a, _noclipPeers, nameof(ClientAdminNoclip),
                    local => _localPlayer.SetNoclip(local), "Noclip");

            case "vanish" or "invis":
            {
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza.";
                // An explicit on or off anywhere in the line wins. Otherwise the flag toggles
                // against the current _invisiblePeers membership.
                bool on = ParseOnOff(a, !_invisiblePeers.Contains(t));
                if (on)
                    _invisiblePeers.Add(t);
                else
                    _invisiblePeers.Remove(t);
                // The server keeps the state in _invisiblePeers, and each client hides or shows
                // that peer's avatar in ClientAvatarVisible.
                Rpc(MethodName.ClientAvatarVisible, t, !on);   // widoczność = !invisible, dla wszystkich
                return $"Niewidzialność {(on ? "ON" : "OFF")} → {PeerLabel(t)}";
            }

            case "currency" or "money":
            {
                // The amount must be an int and may be negative. The currency kind is lowercased
                // but not checked against the three names here.
                if (a.Length < 4 || !int.TryParse(a[3], out int amt))
                    return "Użycie: /currency <gracz> <gold|gems|marks> <ile>";
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza: " + a[1];
                string kind = a[2].ToLowerInvariant();
                // The sign is added only for non-negative amounts: 50 gives "+50 gold" and -20
                // gives "-20 gold".
                return ApplyPower(t, $"{(amt >= 0 ? "+" : "")}{amt} {kind} → {PeerLabel(t)}",
                    () => _localPlayer.GainCurrency(kind, amt),
                    () => RpcId(t, MethodName.ClientAdminCurrency, kind, amt));
            }

            case "levelup":
            {
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza.";
                return ApplyPower(t, $"Level up → {PeerLabel(t)}",
                    () => _localPlayer.CheatLevelUp(),
                    () => RpcId(t, MethodName.ClientAdminLevelUp));
            }

            case "kit" or "givekit":
            {
                int t = TargetOrSelf(invoker, a, 1);
                if (t < 0)
                    return "Nie znaleziono gracza.";
                return ApplyPower(t, $"Zestaw testowy → {PeerLabel(t)}",
                    () => _localPlayer.CheatGiveTestGear(),
                    () => RpcId(t, MethodName.ClientAdminKit));
            }

            case "spawnmob":
            {
                if (a.Length < 2)
                    return "Użycie: /spawnmob <mob> [ile]";
                if (_mobs == null)
                    return "Brak menedżera mobów.";
                // Mobs spawn around the invoker's last known position, so an invoker without a
                // body position cannot use this.
                if (!_peerPositions.TryGetValue(invoker, out var at))
                    return "Twoja pozycja nieznana (serwer dedykowany — użyj na hoście/kliencie z ciałem).";
                // The count is clamped to 1..20: "0" gives 1, "99" gives 20, and a missing or
                // non-numeric value gives 1.
                int n = a.Length > 2 && int.TryParse(a[2], out int c) ? Math.Clamp(c, 1, 20) : 1;
                for (int i = 0; i < n; i++)
                {
                    // Mobs are laid out on a 5-wide grid around the invoker. For example, i=7
                    // gives offset x = 7%5-2 = 0 and z = 7/5-2 = -1, and i=0 gives (-2, -2).
                    var at2 = at + new Vector3(i % 5 - 2, 0f, i / 5 - 2);
                    _mobs.SpawnForDungeon(a[1], at2, 1f, -1, false);
                }
                return $"Zespawnowano {n}× {a[1]}";
            }
            case "loch" or "dungeon":
            {
                // All dungeon subcommands act through the host's local player, so a dedicated
                // server with no body is refused.
                if (_localPlayer == null)
                    return "Lochy: tylko host z ciałem gracza (nie serwer dedykowany).";
                // A bare "/dungeon" means build with no key, which passes null to
                // CheatBuildDungeon.
                string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "build";
                switch (sub)
                {
                    case "demolish" or "rozbierz":
                        _localPlayer.CheatDemolishDungeon();
                        return "Rozbieram loch w miejscu hosta (jeśli jest).";
                    case "locate" or "find" or "znajdz":
                        _localPlayer.CheatLocateDungeon();
                        return "Namierzam najbliższy auto-loch (host → TP).";
                    case "build":
                    {
                        string key = a.Length > 2 ? a[2] : null;
                        _localPlayer.CheatBuildDungeon(key);
                        return "Buduję loch" + (key != null ? " „" + key + "”" : "") + " w miejscu hosta.";
                    }
                    default:
                    {
                        // „/dungeon es_dungeon” = build klucz
                        string key = a[1];
                        // The key is taken from a[1] as typed, keeping its case, whereas sub was
                        // lowercased only for matching.
                        _localPlayer.CheatBuildDungeon(key);
                        return "Buduję loch „" + key + "” w miejscu hosta.";
                    }
                }
            }

            case "chest" or "spawnchest":
            {
                // Chest spawning works only through the host's local player.
                if (_localPlayer == null)
                    return "Skrzynia: tylko host z ciałem gracza.";
                _localPlayer.CheatSpawnChest();
                return "Postawiono skrzynię z lootem (host).";
            }

            case "ban":
            {
                if (a.Length < 2)
                    return "Użycie: /ban <gracz|#id> [powód]";
                int target = ResolveTarget(a[1]);
                if (target < 0)
                    return "Nie znaleziono gracza: " + a[1];
                if (target == 1)
                    return "Nie można zbanować hosta.";
                string reason = a.Length > 2 ? string.Join(' ', a[2..]) : "zbanowany przez admina";
                // ban na identity (jeśli gracz ma) + ban na IP
                string id = _peerIdentities.TryGetValue(target, out var i) ? i : null;
                string ip = PeerIp(target);
                // Each ban entry is added only when its value is known. The identity comes from
                // _peerIdentities and the address from PeerIp, so a ban may record one, both or
                // neither.
                if (!string.IsNullOrEmpty(id))
                    BanList.Add("id", id, reason);
                if (!string.IsNullOrEmpty(ip))
                    BanList.Add("ip", ip, reason);
                // The ban notice is sent before DisconnectPeer, in the same order used by kick.
                RpcId(target, MethodName.ClientBanned, reason);
                Multiplayer.MultiplayerPeer?.DisconnectPeer(target);
                return $"Zbanowano {PeerLabel(target)} (id+ip) — {reason}";
            }

            case "banip":
            {
                if (a.Length < 2)
                    return "Użycie: /banip <gracz|#id|ip> [powód]";
                string reason = a.Length > 2 ? string.Join(' ', a[2..]) : "ban IP";
                // gracz lub goły IP
                int target = ResolveTarget(a[1]);
                string ip;
                // When the argument resolves to a connected player, that player's address is
                // banned and the player is disconnected.
                if (target >= 0)
                {
                    ip = PeerIp(target);
                    RpcId(target, MethodName.ClientBanned, reason);
                    Multiplayer.MultiplayerPeer?.DisconnectPeer(target);
                }
                else
                {
                    // Text that matches no player is stored as the address itself, without any
                    // format check here.
                    ip = a[1];
                }
                if (string.IsNullOrEmpty(ip))
                    return "Nie ustalono adresu IP.";
                BanList.Add("ip", ip, reason);
                return $"Zbanowano IP {ip} — {reason}";
            }

            case "pardon" or "unban":
            {
                if (a.Length < 2)
                    return "Użycie: /unban <ip|id>";
                // BanList.Remove returns a count, and any count above zero is reported as a
                // successful unban.
                int removed = BanList.Remove(a[1]);
                return removed > 0 ? $"Odbanowano {a[1]}." : "Nie ma bana: " + a[1];
            }

            case "banlist":
            {
                // Each row is printed as "type:value" followed by the reason.
                var sb = new StringBuilder($"Bany: {BanList.Entries.Count}");
                foreach (var e in BanList.Entries)
                    sb.Append($"\n  {e.Type}:{e.Value}  {e.Reason}");
                return sb.ToString();
            }

            case "save":
                // Saving happens only if the SaveAll delegate is set.
                SaveAll?.Invoke();
                return "Zapisano świat.";

            case "newworld" or "reset":
            {
                // A null ResetWorld delegate means this process cannot reset the world.
                if (ResetWorld == null)
                    return "Reset świata niedostępny (tylko serwer dedykowany).";
                // An explicit numeric seed is used as given. Otherwise two GD.Randi values are
                // combined as (first << 16) XOR second and cast to long.
                long seed = a.Length > 1 && long.TryParse(a[1], out long sd)
                    ? sd : (long)(((ulong)GD.Randi() << 16) ^ GD.Randi());
                string name = a.Length > 2 ? a[2] : null;
                // Clients are warned before ResetWorld runs, because the reset reloads the server.
                Rpc(MethodName.ClientToast, "Serwer tworzy NOWY świat — połącz się ponownie za chwilę.");
                _localPlayer?.ShowToast("Tworzę nowy świat…");
                ResetWorld(seed, name);
                return $"Nowy świat (seed {seed}{(name != null ? ", nazwa " + name : "")}). "
                    + "Stary zostaje w plikach; serwer się przeładuje.";
            }

            case "stop":
                // Clients are told first. StopServer is used when set, and otherwise the scene
                // tree is asked to quit.
                Rpc(MethodName.ClientToast, "Serwer się wyłącza…");
                (StopServer ?? (() => GetTree().Quit()))();
                return "Zatrzymywanie serwera…";

            default:
                return "Nieznana komenda: /" + cmd + "  (spróbuj /help)";
        }
    }

    /// <summary>
    /// True for any non-null, non-empty string; used by /list to pick a display name.
    /// </summary>
    static bool _string(string s) => !string.IsNullOrEmpty(s);

    /// <summary>
    /// Returns a peer id, or -1 when nothing matches. The host id 1 is accepted by "#1" even when
    /// it has no entry in _peerNames.
    /// </summary>
    int ResolveTarget(string token)
    {
        if (string.IsNullOrEmpty(token))
            return -1;
        // "#4" is accepted only when 4 is a known peer or the host. If the text after "#" is not a
        // number, the whole token falls through to name matching.
        if (token.StartsWith('#') && int.TryParse(token[1..], out int id))
            return _peerNames.ContainsKey(id) || id == 1 ? id : -1;
        // Names are compared case-insensitively, and the first match in _peerNames enumeration
        // order is returned.
        foreach (var kv in _peerNames)
            if (string.Equals(kv.Value, token, StringComparison.OrdinalIgnoreCase))
                return kv.Key;
        return -1;
    }

    /// <summary>
    /// Falls back to "#id" when the peer has no stored name or an empty one.
    /// </summary>
    string PeerLabel(int peer) => _peerNames.TryGetValue(peer, out var n) && !string.IsNullOrEmpty(n) ? n : $"#{peer}";

    /// Host (1) → lokalna postać; inne id → RPC do gracza.
    string ApplyPower(int target, string ok, Action local, Action remote)
    {
        // Only peer 1 uses the local callback. Every other id gets the remote RPC, and the success
        // text is returned in both cases unless the host has no body.
        if (target == 1)
        {
            if (_localPlayer == null)
                return "Host (serwer dedykowany) nie ma postaci — wskaż gracza.";
            local();
        }
        else
            remote();
        return ok;
    }

    /// <summary>
    /// Returns the invoker when the slot is missing or holds on, off, me or self, so "/god on"
    /// applies to the caller. Otherwise the result comes from ResolveTarget and may be -1.
    /// </summary>
    int TargetOrSelf(int invoker, string[] a, int idx)
    {
        if (a.Length > idx && !IsOnOffToken(a[idx]) && !a[idx].Equals("me", StringComparison.OrdinalIgnoreCase)
            && !a[idx].Equals("self", StringComparison.OrdinalIgnoreCase))
            return ResolveTarget(a[idx]);
        return invoker;
    }

    static bool IsOnOffToken(string s) =>
        s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("off", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scans every token, including the command word, and the first on or off decides. When neither
    /// appears, the fallback is returned, which callers use to toggle.
    /// </summary>
    static bool ParseOnOff(string[] a, bool fallback)
    {
        foreach (var w in a)
        {
            if (w.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (w.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return fallback;
    }

    /// <summary>
    /// A number is accepted only if casting it to ItemId and back leaves it unchanged and it is a
    /// defined member. A name is parsed case-insensitively, and its value is returned through a
    /// ushort cast.
    /// </summary>
    static bool TryParseItem(string token, out int itemId)
    {
        if (int.TryParse(token, out itemId))
            return (int)(ItemId)itemId == itemId && Enum.IsDefined(typeof(ItemId), (ItemId)itemId);
        if (Enum.TryParse(typeof(ItemId), token, true, out var v))
        {
            itemId = (ushort)(ItemId)v;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Day fractions run from 0 at midnight through 0.25 at dawn and 0.5 at noon to 0.75 at dusk.
    /// </summary>
    static bool TryParseTimeOfDay(string token, out float tod)
    {
        switch (token.ToLowerInvariant())
        {
            case "dawn" or "świt" or "swit" or "sunrise":
                tod = 0.25f; return true;
            case "noon" or "day" or "midday" or "południe" or "poludnie":
                tod = 0f + 0.5f; return true;
            case "dusk" or "evening" or "sunset" or "zmierzch":
                tod = 0.75f; return true;
            case "noc" or "północ" or "polnoc" or "midnight" or "night":
                tod = 0f; return true;
            default:
                if (float.TryParse(token, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out tod))
                {
                    // Numbers are parsed with the invariant culture and wrapped into 0..1: 1.25
                    // becomes 0.25 and -0.25 becomes 0.75.
                    tod = Mathf.PosMod(tod, 1f);
                    return true;
                }
                tod = 0f;
                return false;
        }
    }

    /// <summary>
    /// The stored position is overwritten before the move is applied, so later /tp or /tphere
    /// lookups see the new spot at once.
    /// </summary>
    string TeleportPeer(int target, Vector3 dest, string ok)
    {
        _peerPositions[target] = dest;
        return ApplyPower(target, ok,
            () => _localPlayer.AdminTeleport(dest.X, dest.Y, dest.Z),
            () => RpcId(target, MethodName.ClientAdminTeleport, dest.X, dest.Y, dest.Z));
    }

    /// <summary>
    /// Shared by god, fly and noclip. The target comes from slot 1, the state is set explicitly or
    /// toggled in the given set, and then it is applied locally or through the named RPC.
    /// </summary>
    string FlagCommand(int invoker, string[] a, HashSet<int> set, string rpcName, Action<bool> localSetter, string label)
    {
        int target = TargetOrSelf(invoker, a, 1);
        if (target < 0)
            return "Nie znaleziono gracza.";
        bool on = ParseOnOff(a, !set.Contains(target));
        if (on)
            set.Add(target);
        else
            set.Remove(target);
        return ApplyPower(target, $"{label} {(on ? "ON" : "OFF")} → {PeerLabel(target)}",
            () => localSetter(on),
            () => RpcId(target, rpcName, on));
    }

    /// <summary>
    /// These receivers accept calls only from the multiplayer authority and are not run on the
    /// sender, which is why ApplyPower calls the host's player directly. Each one does nothing when
    /// there is no local player.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminGive(int itemId, int count) => _localPlayer?.AdminGive(itemId, count);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminHeal() => _localPlayer?.AdminHeal();

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminExp(long amount) => _localPlayer?.AdminExp(amount);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminGamemode(bool creative) => _localPlayer?.AdminSetGamemode(creative);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminKill() => _localPlayer?.AdminKill();

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminTeleport(float x, float y, float z) => _localPlayer?.AdminTeleport(x, y, z);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminGod(bool on) => _localPlayer?.SetGod(on, false);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminNoclip(bool on) => _localPlayer?.SetNoclip(on);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminFly(bool on) => _localPlayer?.SetFly(on);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminCurrency(string kind, int amount) => _localPlayer?.GainCurrency(kind, amount);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminLevelUp() => _localPlayer?.CheatLevelUp();

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAdminKit() => _localPlayer?.CheatGiveTestGear();

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientSetTimeOfDay(float t) => _localPlayer?.ApplyTimeOfDay(t);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ClientAvatarVisible(int peerId, bool visible)
    {
        // A client never hides its own avatar.
        if (peerId == _localId)
            return;
        if (visible)
        {
            _hiddenPeers.Remove(peerId);
            return;
        }
        // Hidden peers are recorded, and any avatar already created for them is removed and freed.
        _hiddenPeers.Add(peerId);
        if (_avatars.Remove(peerId, out var gone))
            gone.QueueFree();
    }

    /// Player reports its class. Server stores it; clients send it via RPC.
    public void ReportClass(string classKey)
    {
        // The key is always kept locally. Offline play or the server stores it under the local id,
        // and a client forwards it only when it can send and the key is non-empty.
        _localClassKey = classKey;
        if (!_networked || Multiplayer.IsServer())
        {
            _peerClasses[_localId] = classKey;
            return;
        }
        if (_canSend && !string.IsNullOrEmpty(classKey))
            RpcId(1, MethodName.ServerReportClass, classKey);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void ServerReportClass(string classKey)
    {
        if (!Multiplayer.IsServer())
            return;
        // The class is stored under the RPC's actual sender id, so a client can only set its own
        // entry.
        int peer = Multiplayer.GetRemoteSenderId();
        _peerClasses[peer] = classKey;
    }

    void OnServerDisconnected()
    {
        GD.Print("Disconnected from server.");
        // Clearing _canSend stops SubmitEdit and ReportClass from sending, and clearing the
        // deadline ends any pending join wait.
        _canSend        = false;
        _joinDeadlineMs = 0;
        ConnectionLost?.Invoke();
    }

    // ---- RPC ----

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void InitClient(long seed, int theme)
    {
        // Receiving the seed means the join completed, so the deadline is cleared before the world
        // is seeded and activated.
        _joinDeadlineMs = 0;
        _world.SetSeed(seed, (WorldTheme)theme);
        _world.Active = true;
        // The BuilderPlot theme additionally raises EnterBuilderMode.
        if (theme == (int)WorldTheme.BuilderPlot)
            EnterBuilderMode?.Invoke();
    }

    /// <summary>
    /// Edits arrive as parallel arrays, where entry i is block ids[i] at (xs[i], ys[i], zs[i]).
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void LoadEdits(int[] xs, int[] ys, int[] zs, int[] ids)
        => _world.ImportEdits(xs, ys, zs, ids);

    /// <summary>
    /// The local peer reads the live world dimension. Other peers use _peerDimensions, defaulting
    /// to 0 when no entry exists.
    /// </summary>
    int DimOf(int peer) => peer == _localId ? _world?.Dimension ?? 0 : _peerDimensions.GetValueOrDefault(peer);

    /// <summary>
    /// Edits take one of three paths: offline edits apply straight to the world, the server applies
    /// and broadcasts, and a client sends a request to the server.
    /// </summary>
    public void SubmitEdit(int x, int y, int z, ushort id)
    {
        int dim = _world?.Dimension ?? 0;
        if (!_networked)
        {
            if (CanEditHere(_localId, dim, x, y, z))
            {
                // The chest step runs before the block is overwritten by ApplyEdit.
                MaybeDrainChest(dim, x, y, z, id);
                _world.ApplyEdit(x, y, z, id);
            }
            return;
        }
        // While _canSend is false, for example after a disconnect, networked edits are dropped
        // silently.
        if (!_canSend)
            return;
        // A client sends the block id as an int, and the server range-checks it before casting
        // back to ushort.
        if (Multiplayer.IsServer())
        {
            if (CanEditHere(_localId, dim, x, y, z))
                ApplyAndBroadcastEdit(dim, x, y, z, id);
        }
        else
            RpcId(1, MethodName.RequestEdit, dim, x, y, z, (int)id);
    }

    /// <summary>
    /// Any peer may call this, but only the server acts, and it checks the range, dimension,
    /// position, reach and permissions in that order.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    public void RequestEdit(int dim, int x, int y, int z, int id)
    {
        if (!Multiplayer.IsServer())
            return;
        int sender = Multiplayer.GetRemoteSenderId();
        // The id travels as an int, so values outside 0..65535 are refused before the ushort cast.
        if (id < ushort.MinValue || id > ushort.MaxValue)
            return;
        // The edit must be in the dimension the server believes the sender is in.
        if (dim != DimOf(sender))
            return;
        if (!_peerPositions.TryGetValue(sender, out var p))
            return;
        // Reach is measured to the block centre. For example, a sender at (0,64,0) editing block
        // (3,64,4) is measured to (3.5,64.5,4.5), a distance of about 5.72.
        var blk = new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
        // Reach is measured from the last known position to the block centre, up to MaxEditReach.
        // A sender with no known position is ignored.
        if (p.DistanceTo(blk) > MaxEditReach)
            return;
        if (!CanEditHere(sender, dim, x, y, z))
            return;
        ApplyAndBroadcastEdit(dim, x, y, z, (ushort)id);
    }

    /// Could the local player edit here (bedrock, hub, claims)?
    public bool CanLocalPlayerEdit(int x, int y, int z) => CanEditHere(_localId, _world?.Dimension ?? 0, x, y, z);

    /// <summary>
    /// Checks run in order: blocks at or below bedrock and blocks in a protected hub area are
    /// refused. If the ruleset turns house protection off, the edit is allowed; otherwise it is
    /// allowed when there are no claims or when the claims allow it.
    /// </summary>
    bool CanEditHere(int peer, int dim, int x, int y, int z)
    {
        if (y <= WorldParams.BedrockY)
            return false;
        if (_world != null && _world.IsHubProtectedInDim(dim, x, z))
            return false;
        if (_ruleset != null && !_ruleset.HouseProtection)
            return true;
        return _claims == null || _claims.CanEdit(peer, dim, x, y, z);
    }
}
