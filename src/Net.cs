/*
 * Carries the class mod's multiplayer traffic as Unity Netcode named messages. Request methods act
 * at once when the local game is the host, and otherwise send a small request to the host. The
 * host's receivers turn the sender's client id into a player index with PlayerIndexOf and run the
 * same Server method, which checks class and limits, applies the change on the host and
 * rebroadcasts it to every non-host client. EnsureRegistered must run before messages can arrive,
 * and it also resets class, host-setting and revive state for the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ModClasses;

/// <summary>
/// Networking over Unity Netcode named messages (CustomMessagingManager).
///
/// Topology: ModClasses_SetClass / RequestSync / Heal / Noise / Revive / Shout / Health go to the host
/// (which checks, applies and rebroadcasts). Config / Class / Sync / HealTarget / Revived / ShoutFx /
/// Denied / HealthOf go to clients.
/// </summary>
internal static class Net
{
    /// <summary>
    /// Prefix shared by every message name, so the host and clients must use identical strings for
    /// a message to reach its handler.
    /// </summary>
    private const string P = "ModClasses_";
    private const string MsgSetClass = P + "SetClass", MsgRequestSync = P + "RequestSync",
                          MsgHeal = P + "Heal", MsgNoise = P + "Noise", MsgRevive = P + "Revive",
                          MsgShout = P + "Shout",
                          MsgHealth = P + "Health",
                          MsgClass = P + "Class", MsgSync = P + "Sync", MsgConfig = P + "Config",
                          MsgHealTarget = P + "HealTarget", MsgRevived = P + "Revived", MsgShoutFx = P + "ShoutFx",
                          MsgDenied = P + "Denied",
                          MsgHealthOf = P + "HealthOf";

    // Revives used per medic today (host side).
    private static readonly Dictionary<int, int> RevivesUsed = new();

    /// <summary>
    /// Shorthand for the live NetworkManager; it is null outside a session, so every use checks it
    /// first.
    /// </summary>
    private static NetworkManager NM => NetworkManager.Singleton;
    public static bool IsServer => NM != null && NM.IsServer;

    /// <summary>Registers the named-message handlers once per CustomMessagingManager, so a new host/join
    /// registers them again. Class state, host setting values and revive counts are reset for the new
    /// session.</summary>
    public static void EnsureRegistered()
    {
        // Registration is keyed on the CustomMessagingManager instance. Calling this again in the
        // same session does nothing, while a new host or join creates a new manager and falls
        // through.
        if (NM == null || NM.CustomMessagingManager is not { } cmm || ReferenceEquals(_registeredOn, cmm))
            return;
        _registeredOn = cmm;

        // State is cleared before any handler is registered, so no message of the new session can
        // be applied to state left over from the previous one.
        ClassManager.ResetAll();
        Settings.ClearHostValues();
        RevivesUsed.Clear();

        cmm.RegisterNamedMessageHandler(MsgSetClass, OnSetClass);
        cmm.RegisterNamedMessageHandler(MsgRequestSync, OnRequestSync);
        cmm.RegisterNamedMessageHandler(MsgHeal, OnHeal);
        cmm.RegisterNamedMessageHandler(MsgNoise, OnNoise);
        cmm.RegisterNamedMessageHandler(MsgRevive, OnRevive);
        cmm.RegisterNamedMessageHandler(MsgShout, OnShout);
        cmm.RegisterNamedMessageHandler(MsgClass, OnClass);
        cmm.RegisterNamedMessageHandler(MsgSync, OnSync);
        cmm.RegisterNamedMessageHandler(MsgConfig, OnConfig);
        cmm.RegisterNamedMessageHandler(MsgHealTarget, OnHealTarget);
        cmm.RegisterNamedMessageHandler(MsgRevived, OnRevived);
        cmm.RegisterNamedMessageHandler(MsgShoutFx, OnShoutFx);
        cmm.RegisterNamedMessageHandler(MsgDenied, OnDenied);
        cmm.RegisterNamedMessageHandler(MsgHealth, OnHealth);
        cmm.RegisterNamedMessageHandler(MsgHealthOf, OnHealthOf);
    }

    /// <summary>Resets the daily revive counts on the host.</summary>
    public static void OnNewDay()
    {
        // Only the host keeps revive counts, so clients skip the clear.
        if (IsServer) RevivesUsed.Clear();
    }

    /// <summary>Revives left for a medic today.</summary>
    public static int RevivesLeft(int medicIndex) =>
        Mathf.Max(0, Settings.RevivesPerDay.Value - (RevivesUsed.TryGetValue(medicIndex, out int used) ? used : 0));

    // ── Client → host requests ────────────────────────────────────────────────────────────────

    /// <summary>-1 while the local player isn't known yet.</summary>
    private static int LocalIndex => ClassManager.LocalPlayer != null ? (int)ClassManager.LocalPlayer.playerClientId : -1;

    /// <summary>
    /// The class travels as its int value. Payload sizes given to SendToServer and SendTo set the
    /// writer's buffer size, so each size must cover what its delegate writes, here 4 bytes inside
    /// 8.
    /// </summary>
    public static void RequestClass(PlayerClass c)
    {
        if (LocalIndex < 0)
            return;
        // The host requests as its own client id, so a denial here is shown locally by Deny
        // instead of being sent.
        if (IsServer) ServerSetClass(LocalIndex, c, NetworkManager.ServerClientId);
        else SendToServer(MsgSetClass, 8, w => w.WriteValueSafe((int)c));
    }

    /// <summary>
    /// The host already holds the authoritative state, so only clients ask. The empty payload is
    /// enough because the host reads nothing and answers by sender id.
    /// </summary>
    public static void RequestSync()
    {
        if (!IsServer) SendToServer(MsgRequestSync, 8, w => { });
    }

    public static void RequestHeal(int targetIndex)
    {
        if (LocalIndex < 0)
            return;
        // On the host the healer is the local player; a client's request carries only the target,
        // and the host works out the healer from the sender id.
        if (IsServer) ServerHeal(LocalIndex, targetIndex);
        else SendToServer(MsgHeal, 8, w => w.WriteValueSafe(targetIndex));
    }

    public static void RequestRevive(int targetIndex, Vector3 position)
    {
        if (LocalIndex < 0)
            return;
        // The client sends 4 bytes of index plus 12 bytes of Vector3, which fits in the 32-byte
        // buffer.
        if (IsServer) ServerRevive(LocalIndex, targetIndex, position, NetworkManager.ServerClientId);
        else SendToServer(MsgRevive, 32, w =>
        {
            w.WriteValueSafe(targetIndex);
            w.WriteValueSafe(position);
        });
    }

    public static void RequestShout()
    {
        if (LocalIndex < 0)
            return;
        // The shout carries no data; the host decides who shouted from the sender id and checks
        // that player's class.
        if (IsServer) ServerShout(LocalIndex);
        else SendToServer(MsgShout, 8, w => {});
    }

    /// <summary>Runner noise: played locally right away, and sent to the host when this is a client.</summary>
    public static void MakeNoise(Vector3 pos, float range, bool insideClosedShip)
    {
        // The noise plays first on the local machine. On the host nothing more is sent, while a
        // client also sends it so the host can play it there as well.
        PlayNoise(pos, range, insideClosedShip);
        if (!IsServer)
            SendToServer(MsgNoise, 32, w =>
            {
                w.WriteValueSafe(pos);
                w.WriteValueSafe(range);
                w.WriteValueSafe(insideClosedShip);
            });
    }

    /// <summary>Reports the local player's health to the host, which relays it to every client.</summary>
    public static void SendHealth(int health)
    {
        if (LocalIndex < 0)
            return;

        // The host skips the round trip and runs the same clamp-and-relay path as a client's
        // report.
        if (IsServer)
            ServerHealth(LocalIndex, health);
        else
            SendToServer(MsgHealth, 8, w => w.WriteValueSafe(health));
    }
    private static void ServerHealth(int playerIndex, int health)
    {
        // Example: a report of 150 is stored and relayed as 100, and -5 becomes 0.
        health = Mathf.Clamp(health, 0, 100);
        ClassManager.SetHealth(playerIndex, health);
        // SendToAllClients skips the host, which has already stored the value on the line above.
        SendToAllClients(MsgHealthOf, 16, w =>
        {
            w.WriteValueSafe(playerIndex);
            w.WriteValueSafe(health);
        });
    }
    private static void OnHealth(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        reader.ReadValueSafe(out int health);
        // The player index comes from the sender's client id, not from the payload, so a client
        // can only report its own health.
        int playerIndex = PlayerIndexOf(sender);
        if (playerIndex >= 0)
            ServerHealth(playerIndex, health);
    }
    private static void OnHealthOf(ulong sender, FastBufferReader reader)
    {
        // The host has already stored the value in ServerHealth, so it ignores relays.
        if (IsServer) return;
        reader.ReadValueSafe(out int playerIndex);
        reader.ReadValueSafe(out int health);
        ClassManager.SetHealth(playerIndex, health);
    }

    /// <summary>Host: sends its own value of each synced setting to every connected client.</summary>
    public static void BroadcastConfig()
    {
        // A null _registeredOn means EnsureRegistered has not run yet in any session, so no config
        // is sent before the messaging is set up.
        if (!IsServer || _registeredOn == null)
            return;

        foreach (ulong cid in NM.ConnectedClientsIds)
            if (cid != NetworkManager.ServerClientId)
                SendConfig(cid);
    }

    // ── Handlers (host) ───────────────────────────────────────────────────────────────────────

    private static void ServerSetClass(int playerIndex, PlayerClass c, ulong requester)
    {
        // The int came off the wire, so values outside the enum are dropped silently with no
        // denial.
        if (!Enum.IsDefined(typeof(PlayerClass), c)) return;
        if (ClassManager.IsFull(c, playerIndex))
        {
            Deny(requester, Denial.ClassFull);
            return;
        }
        // The host applies the class first and then broadcasts it, because the broadcast does not
        // reach the host itself.
        ClassManager.Apply(playerIndex, c);
        SendToAllClients(MsgClass, 16, w =>
        {
            w.WriteValueSafe(playerIndex);
            w.WriteValueSafe((int)c);
        });
    }

    private static void ServerHeal(int healerIndex, int targetIndex)
    {
        // A heal request from anyone not of the Medecin class is dropped without a denial message.
        if (ClassManager.Get(healerIndex) != PlayerClass.Medecin) return;
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        if (targetIndex < 0 || targetIndex >= players.Length) return;
        PlayerControllerB target = players[targetIndex];
        if (!target.isPlayerControlled || target.isPlayerDead) return;

        // Example: HealAmount 20 and SelfHealMult 0.5 give a self-heal of RoundToInt(10) = 10,
        // while healing someone else uses a multiplier of 1 and gives 20. Stamina is clamped into
        // 0..1 after scaling.
        float mult = targetIndex == healerIndex ? Settings.SelfHealMult.Value : 1f;
        int amount = Mathf.RoundToInt(Settings.HealAmount.Value * mult);
        float stamina = Mathf.Clamp01(Settings.HealStamina.Value * mult);

        // If the target is the host's own player, the heal is applied directly; otherwise only the
        // target's client is sent the heal, addressed by its actualClientId.
        if (ClassManager.IsLocal(target))
            ClassManager.ReceiveHeal(amount, stamina, healerIndex);
        else
            SendTo(target.actualClientId, MsgHealTarget, 16, w =>
            {
                w.WriteValueSafe(amount);
                w.WriteValueSafe(stamina);
                w.WriteValueSafe(healerIndex);
            });
    }

    private static void ServerRevive(int medicIndex, int targetIndex, Vector3 position, ulong requester)
    {
        StartOfRound round = StartOfRound.Instance;
        // The class check comes before any denial, so a non-medic gets no feedback. A medic with
        // no revives left is told NoRevivesLeft even if the target would also be invalid.
        if (ClassManager.Get(medicIndex) != PlayerClass.Medecin) return;
        if (RevivesLeft(medicIndex) <= 0)
        {
            Deny(requester, Denial.NoRevivesLeft);
            return;
        }
        // The target must be an in-range, dead player, and the round must be running: not in ship
        // phase, not leaving, and not with everyone dead.
        if (targetIndex < 0 || targetIndex >= round.allPlayerScripts.Length
            || !round.allPlayerScripts[targetIndex].isPlayerDead
            || round.shipIsLeaving || round.inShipPhase || round.allPlayersDead)
        {
            Deny(requester, Denial.CannotRevive);
            return;
        }
        // The count rises before the revive runs. Example: with RevivesPerDay 1, the first revive
        // stores 1, so RevivesLeft returns 0 and a second request is denied.
        RevivesUsed[medicIndex] = (RevivesUsed.TryGetValue(medicIndex, out int used) ? used : 0) + 1;
        ClassManager.RevivePlayer(targetIndex, position, medicIndex);
        SendToAllClients(MsgRevived, 32, w =>
        {
            w.WriteValueSafe(targetIndex);
            w.WriteValueSafe(position);
            w.WriteValueSafe(medicIndex);
        });

        // Remove the revived player's body.
        Plugin.Instance.StartCoroutine(DespawnBody(targetIndex));
    }

    /// <summary>Finds the revived player's body and despawns it (or destroys it when it isn't spawned).
    /// While someone holds it, retries every 0.1 s for up to about 3 s.</summary>
    private static IEnumerator DespawnBody(int playerIndex)
    {
        // Steps of 0.1 s up to 3 s give about 30 attempts, each a fresh scene search because the
        // body may change hands or disappear between attempts.
        for (float t = 0f; t < 3f; t += 0.1f)
        {
            RagdollGrabbableObject body = null;
            // The body is matched by its player's playerClientId against the revived index, the
            // same numbering LocalIndex uses.
            foreach (RagdollGrabbableObject r in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
                if (r.ragdoll != null && r.ragdoll.playerScript != null
                    && (int)r.ragdoll.playerScript.playerClientId == playerIndex)
                {
                    body = r;
                    break;
                }
            // No matching body means there is nothing to remove, so the retry loop ends at once.
            if (body == null)
                yield break;

            if (!body.isHeld)
            {
                // A spawned network object is despawned through Netcode so clients lose it too;
                // otherwise only the local GameObject is destroyed.
                if (body.NetworkObject != null && body.NetworkObject.IsSpawned)
                    body.NetworkObject.Despawn();
                else
                    UnityEngine.Object.Destroy(body.gameObject);
                yield break;
            }
            // A held body is left alone and checked again; if it is still held when the loop ends,
            // it stays in place.
            yield return new WaitForSeconds(0.1f);
        }
    }

    private static void ServerShout(int playerIndex)
    {
        // Only the Tank class can shout. The effect runs on the host first, and then clients are
        // told to play it.
        if (ClassManager.Get(playerIndex) != PlayerClass.Tank) return;
        ClassController.ShoutEffect(StartOfRound.Instance.allPlayerScripts[playerIndex]);
        SendToAllClients(MsgShoutFx, 8, w => w.WriteValueSafe(playerIndex));
    }

    private static void PlayNoise(Vector3 pos, float range, bool insideClosedShip)
    {
        // The call is skipped while RoundManager.Instance is null.
        RoundManager.Instance?.PlayAudibleNoise(pos, range, 0.8f, 0, insideClosedShip, 0);
    }

    // ── Messages to clients ───────────────────────────────────────────────────────────────────

    public enum Denial { ClassFull = 1, NoRevivesLeft, CannotRevive }

    /// <summary>
    /// The host's own requests arrive with ServerClientId, which no remote client has, so that id
    /// means showing the tip locally.
    /// </summary>
    private static void Deny(ulong clientId, Denial reason)
    {
        // Host requests pass the host's own client id from RequestClass and RequestRevive.
        if (clientId == NetworkManager.ServerClientId) ShowDenial(reason);   // host requesting for itself
        else SendTo(clientId, MsgDenied, 8, w => w.WriteValueSafe((int)reason));
    }

    /// <summary>
    /// Any value other than ClassFull or NoRevivesLeft, including an unknown int from OnDenied,
    /// falls to the last message.
    /// </summary>
    private static void ShowDenial(Denial reason)
    {
        // A refused revive also notifies ClassController, which the other two reasons do not.
        if (reason == Denial.CannotRevive) ClassController.OnReviveRefused();
        string msg = reason switch
        {
            Denial.ClassFull => "Cette classe est déjà prise (limite de l'hôte).",
            Denial.NoRevivesLeft => "Plus de réanimation disponible aujourd'hui.",
            _ => "Réanimation impossible maintenant.",
        };
        HUDManager.Instance?.DisplayTip("Impossible", msg, true);
    }

    /// <summary>
    /// Settings are sent by position, not by name. Example: 10 settings need 4 bytes for the count
    /// plus 10 × 4 for the floats, 44 bytes inside a 48-byte buffer.
    /// </summary>
    private static void SendConfig(ulong clientId) => SendTo(clientId, MsgConfig, 8 + Settings.All.Count * 4, w =>
    {
        w.WriteValueSafe(Settings.All.Count);
        foreach (ISynced s in Settings.All)
            w.WriteValueSafe(s.Local);   // the host's own value
    });

    // ── Message receivers ─────────────────────────────────────────────────────────────────────

    private static void OnSetClass(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        reader.ReadValueSafe(out int c);
        int playerIndex = PlayerIndexOf(sender);
        if (playerIndex >= 0) ServerSetClass(playerIndex, (PlayerClass)c, sender);
    }

    private static void OnRequestSync(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        // A joining client gets the host's settings first and then a snapshot of every known
        // class, each sent as a separate reliable message.
        SendConfig(sender);
        List<(int, int)> entries = new();
        foreach (KeyValuePair<int, PlayerClass> kv in ClassManager.All)
            entries.Add((kv.Key, (int)kv.Value));
        // Example: 3 entries write 4 + 3 × 8 = 28 bytes into a 32-byte buffer.
        SendTo(sender, MsgSync, 8 + entries.Count * 8, w =>
        {
            w.WriteValueSafe(entries.Count);
            foreach ((int index, int c) in entries)
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(c);
            }
        });
    }

    private static void OnHeal(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        reader.ReadValueSafe(out int targetIndex);
        int healerIndex = PlayerIndexOf(sender);
        if (healerIndex >= 0) ServerHeal(healerIndex, targetIndex);
    }

    private static void OnRevive(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        reader.ReadValueSafe(out int targetIndex);
        reader.ReadValueSafe(out Vector3 position);
        int medicIndex = PlayerIndexOf(sender);
        if (medicIndex >= 0) ServerRevive(medicIndex, targetIndex, position, sender);
    }

    private static void OnShout(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        int playerIndex = PlayerIndexOf(sender);
        if (playerIndex >= 0) ServerShout(playerIndex);
    }

    private static void OnNoise(ulong sender, FastBufferReader reader)
    {
        if (!IsServer) return;
        reader.ReadValueSafe(out Vector3 pos);
        reader.ReadValueSafe(out float range);
        reader.ReadValueSafe(out bool insideClosedShip);
        // All three values are read before the class check. Only a Speedrunner's noise is replayed
        // on the host.
        if (ClassManager.Get(PlayerIndexOf(sender)) != PlayerClass.Speedrunner) return;
        // The sender already played the sound locally; the host plays it with a clamped range.
        PlayNoise(pos, Mathf.Clamp(range, 0f, Settings.RunnerNoiseRange.Value * 1.5f), insideClosedShip);
    }

    /// <summary>
    /// Clients apply the host's decision without checks; the host has already applied it in
    /// ServerSetClass.
    /// </summary>
    private static void OnClass(ulong sender, FastBufferReader reader)
    {
        if (IsServer) return;
        reader.ReadValueSafe(out int playerIndex);
        reader.ReadValueSafe(out int c);
        ClassManager.Apply(playerIndex, (PlayerClass)c);
    }

    private static void OnSync(ulong sender, FastBufferReader reader)
    {
        if (IsServer) return;
        reader.ReadValueSafe(out int count);
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out int playerIndex);
            reader.ReadValueSafe(out int c);
            ClassManager.Apply(playerIndex, (PlayerClass)c);
        }
    }

    private static void OnConfig(ulong sender, FastBufferReader reader)
    {
        // Values are matched to Settings.All by index. Extra host values are read and dropped, and
        // settings beyond the host's count keep their current values.
        if (IsServer) return;   // the host is its own authority
        reader.ReadValueSafe(out int count);
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out float v);
            if (i < Settings.All.Count)
                Settings.All[i].SetHost(v);
        }
        // A count mismatch only logs a warning; the values that do line up are still applied.
        if (count != Settings.All.Count)
            Plugin.Log.LogWarning("La version du mod de l'hôte est différente de la tienne : certains réglages peuvent différer.");
    }

    /// <summary>
    /// There is no host check, because the host sends this only to remote clients and handles its
    /// own player's heal directly.
    /// </summary>
    private static void OnHealTarget(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int amount);
        reader.ReadValueSafe(out float stamina);
        reader.ReadValueSafe(out int healerIndex);
        ClassManager.ReceiveHeal(amount, stamina, healerIndex);
    }

    private static void OnRevived(ulong sender, FastBufferReader reader)
    {
        // The host ran RevivePlayer in ServerRevive before broadcasting, so it ignores this
        // message.
        if (IsServer) return;
        reader.ReadValueSafe(out int targetIndex);
        reader.ReadValueSafe(out Vector3 position);
        reader.ReadValueSafe(out int medicIndex);
        ClassManager.RevivePlayer(targetIndex, position, medicIndex);
    }

    private static void OnShoutFx(ulong sender, FastBufferReader reader)
    {
        if (IsServer) return;
        reader.ReadValueSafe(out int playerIndex);
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        // The index is bounds-checked before it is used.
        if (playerIndex >= 0 && playerIndex < players.Length)
            ClassController.ShoutEffect(players[playerIndex]);
    }

    private static void OnDenied(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int r);
        ShowDenial((Denial)r);
    }

    // ── Plumbing ──────────────────────────────────────────────────────────────────────────────

    private static int PlayerIndexOf(ulong clientId)
    {
        // Returns -1 when no round exists or the client id is not in ClientPlayerList; every host
        // receiver drops requests that map to -1.
        StartOfRound round = StartOfRound.Instance;
        return round != null && round.ClientPlayerList.TryGetValue(clientId, out int idx) ? idx : -1;
    }

    private static void SendToServer(string name, int size, Action<FastBufferWriter> write)
        => SendTo(NetworkManager.ServerClientId, name, size, write);

    private static void SendTo(ulong clientId, string name, int size, Action<FastBufferWriter> write)
    {
        // Sends are quietly skipped while no network session or messaging manager exists.
        if (NM == null || NM.CustomMessagingManager is not { } cmm)
            return;
        using FastBufferWriter w = new(size, Allocator.Temp);
        write(w);
        // All messages use reliable delivery, so requests and broadcasts are neither lost nor
        // silently dropped by the transport.
        cmm.SendNamedMessage(name, clientId, w, NetworkDelivery.Reliable);
    }

    private static void SendToAllClients(string name, int size, Action<FastBufferWriter> write)
    {
        // The host is skipped, so every caller applies the change on the host itself before or
        // after broadcasting.
        if (NM == null) return;
        foreach (ulong id in NM.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId)
                SendTo(id, name, size, write);
    }

    /// <summary>
    /// The messaging manager the handlers were last registered on; it is null until the first
    /// registration.
    /// </summary>
    private static CustomMessagingManager _registeredOn;
}
