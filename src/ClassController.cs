/*
 * Applies the local player's class every frame and turns the ability key into class actions.
 * BeforeUpdate scales movement speed from a per-player base speed that is captured once.
 * AfterUpdate rescales stamina loss, syncs health, runs the tablet battery, HUD slots, nametags
 * and the mod menu, then reads the ability key as a press, a hold (0.8 s) or a tap (released
 * sooner). Each action goes to that class's heal or revive, dash, shout, hack or auto-pickup.
 * Apart from BaseSpeed, the cooldown, dash, hack and pickup state are single static fields shared
 * by these methods rather than values kept per player.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace ModClasses;

internal static class ClassController
{
    /// <summary>
    /// Each player's movementSpeed is stored the first time it is seen, so the class multiplier
    /// always applies to that original value; without it, the multiplier would compound every
    /// frame.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, float> BaseSpeed = new Dictionary<PlayerControllerB, float>();
    /// <summary>
    /// Starts at -1 so the first AfterUpdate sends health at once, unless health is itself -1.
    /// </summary>
    private static int _lastSentHealth = -1;
    private const float HoldThreshold = 0.8f;
    /// <summary>
    /// A value of -1 means no ability-key press is being tracked.
    /// </summary>
    private static float _pressStart = -1f;
    /// <summary>
    /// One cooldown is shared by heal, dash and shout, so using one ability also blocks the others
    /// until this time.
    /// </summary>
    private static float _abilityReadyAt;
    private static float _nextNoiseAt;
    private static float _sprintDuration;
    private static float _dashTimeLeft;
    private static Vector3 _dashDir;
    private static float _nextTagUpdate;
    private static bool _wasLanded;
    private static float _nextHealthSync;
    /// <summary>
    /// Set once the hold action has fired, so that holding longer does not fire it again and the
    /// release is not also counted as a tap.
    /// </summary>
    private static bool _holdConsumed;

    // Technicien (tablette)
    public static TabletView Tablet { get; private set; } = TabletView.Off;
    public static bool TabletOpen => Tablet != TabletView.Off;

    /// <summary>
    /// Clears the tablet, any hack, auto-pickup and the cooldown, so a new class starts with its
    /// ability ready; the tablet battery level is kept.
    /// </summary>
    public static void OnLocalClassChanged()
    {
        Tablet = TabletView.Off;
        _hackTarget = null;
        _autoPickup = false;
        _abilityReadyAt = 0f;
    }

    public static void BeforeUpdate(PlayerControllerB p)
    {
        if (!BaseSpeed.TryGetValue(p, out var baseSpeed))
        {
            baseSpeed = p.movementSpeed;
            BaseSpeed[p] = baseSpeed;
        }

        // The multiplier always applies to the cached base, for example a base of 4.6 with a
        // multiplier of 1.2 gives 5.52.
        p.movementSpeed = baseSpeed * SpeedMultiplier(p, ClassManager.Get(p));
    }

    private static float SpeedMultiplier(PlayerControllerB p, PlayerClass c)
    {
        switch (c)
        {
            case PlayerClass.Speedrunner when p.isSprinting:
            {
                // Speedrunner sprint boost fades with load: carryWeight 1.5 gives an overload of
                // 52.5, and with a weight limit of 105 the result is keep 0.5, so a sprint
                // multiplier of 2 becomes 1.5. The limit is floored at 1 so it is never divided by
                // zero.
                var overload = Mathf.Max(0f, (p.carryWeight - 1f) * 105f);
                var keep = 1f - Mathf.Clamp01(overload / Mathf.Max(1f, Settings.RunnerWeightLimit.Value));
                return 1f + (Settings.RunnerSprintMult.Value - 1f) * keep;
            }
            case PlayerClass.Tank:
            {
                // Worked example: weight 1.5 with a penalty of 0.5 gives 1.5 / 1.25 = 1.2. A
                // penalty of 1 always gives 1, and a penalty of 0 gives the full weight. The
                // penalty is clamped to 0..1.
                var weight = Mathf.Max(1f, p.carryWeight);
                return weight / (1f + (weight - 1f) * Mathf.Clamp01(Settings.TankWeightPenalty.Value));
            }
            case PlayerClass.Mule:
            {
                // Slowdown begins past 4 items and reaches MuleSlowAtFull at 8; 6 items gives the
                // halfway value. Lerp clamps, so more than 8 items stays at the full slowdown.
                var over = ClassManager.ItemCount(p) - 4;
                if (over > 0) return Mathf.Lerp(1f, Settings.MuleSlowAtFull.Value, over / 4f);
                break;
            }
        }
        return 1f;
    }

    public static void AfterUpdate(PlayerControllerB p, float sprintMeterBefore)
    {
        var c = ClassManager.Get(p);

        // Endurance selon la classe : on corrige la perte après coup.
        var lost = sprintMeterBefore - p.sprintMeter;
        var drainMult = ClassInfo.StaminaDrainMultiplier(c);
        if (lost > 0f && drainMult != 1f)
            p.sprintMeter = Mathf.Clamp01(sprintMeterBefore - lost * drainMult);

        TrackDays();
        // Health is sent when it changes and also every 3 s as a refresh. A dead player sends 0.
        if (p.health != _lastSentHealth || Time.time >= _nextHealthSync)
        {
            _lastSentHealth = p.health;
            _nextHealthSync = Time.time + 3f;
            Net.SendHealth(p.isPlayerDead ? 0 : p.health);
        }
        UpdateBattery(c);
        // Passes the total slot count and the usable count, capped so it never exceeds the real
        // number of slots.
        HudSlots.Apply(p.ItemSlots.Length, Mathf.Min(ClassInfo.UsableSlots(c), p.ItemSlots.Length));
        // Nametags are rebuilt at most twice a second rather than every frame.
        if (Time.time >= _nextTagUpdate)
        {
            _nextTagUpdate = Time.time + 0.5f;
            UpdateClassTags();
        }

        // Menu du mod : ouvrable y compris en spectateur.
        Overlay.Tick(p, c);
        var kb = UnityEngine.InputSystem.Keyboard.current;
        // IsBusy ignores the mod menu here, so the same key can close the menu it opened.
        if (kb != null && kb[Settings.MenuKey.Value].wasPressedThisFrame && !IsBusy(p, true))
            Overlay.ToggleMenu();

        // A dead or uncontrolled player loses the tablet and any hack, and skips all ability
        // handling. The menu above still works, for example while spectating.
        if (p.isPlayerDead || !p.isPlayerControlled)
        {
            Tablet = TabletView.Off;
            _hackTarget = null;
            return;
        }

        // These ticks run before the busy check, so an active dash and auto-pickup keep going
        // while chat or a menu is open. The hack target is then cleared just below when busy.
        if (c == PlayerClass.Speedrunner) SpeedrunnerTick(p);
        if (c == PlayerClass.Mule && _autoPickup) AutoPickupTick(p);
        if (c == PlayerClass.Technicien && _hackTarget != null) HackTick(p);

        // While busy, a tracked press is forgotten and any hack is cancelled, so a key release
        // after closing chat is not read as a tap.
        if (IsBusy(p) || kb == null)
        {
            _pressStart = -1f;
            _hackTarget = null;
            return;
        }

        if (c == PlayerClass.Technicien && kb[Settings.TabletKey.Value].wasPressedThisFrame) CycleTablet();

        var key = kb[Settings.AbilityKey.Value];
        // A press acts at once for every class. The hold fires once after 0.8 s of holding. The
        // tap fires only on a release before the hold fired. The release also cancels a hack, so
        // the Technicien must keep the key down until the hack finishes.
        if (key.wasPressedThisFrame)
        {
            _pressStart = Time.time;
            _holdConsumed = false;
            OnAbilityPressed(p, c);
        }
        else if (key.isPressed && _pressStart >= 0f && !_holdConsumed && Time.time - _pressStart >= HoldThreshold)
        {
            _holdConsumed = true;
            OnAbilityHeld(p, c);
        }
        else if (key.wasReleasedThisFrame && _pressStart >= 0f)
        {
            if (!_holdConsumed) OnAbilityTapped(p, c);
            _pressStart = -1f;
            _hackTarget = null;
        }
    }

    /// <summary>
    /// The local player counts as busy while typing in chat, at the terminal, in the game's quick
    /// menu, or, unless ignoreMenu is set, in the mod menu.
    /// </summary>
    public static bool IsBusy(PlayerControllerB p, bool ignoreMenu = false)
    {
        return p.isTypingChat || p.inTerminalMenu || (!ignoreMenu && Overlay.MenuOpen) ||
               (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen);
    }

    /// <summary>
    /// Runs only on the frame shipHasLanded goes from false to true, so the daily last stand and
    /// revive count are reset once per landing. A missing StartOfRound counts as not landed.
    /// </summary>
    private static void TrackDays()
    {
        var s = StartOfRound.Instance;
        var landed = s != null && s.shipHasLanded;
        if (landed && !_wasLanded)
        {
            LastStandUsed = false;
            _revivesUsedLocal = 0;
            Net.OnNewDay();
        }
        _wasLanded = landed;
    }

    private static void OnAbilityPressed(PlayerControllerB p, PlayerClass c)
    {
        switch (c)
        {
            case PlayerClass.Medecin: MedicAbility(p); break;
            case PlayerClass.Speedrunner: Dash(p); break;
            case PlayerClass.Tank: Shout(p); break;
            case PlayerClass.Technicien:
                // In radar view the key switches the radar target. With another tablet view open
                // it does nothing, and with the tablet closed it starts a hack.
                if (Tablet == TabletView.Radar) StartOfRound.Instance.mapScreen.SwitchRadarTargetForward(true);
                else if (!TabletOpen) StartHack(p);
                break;
        }
    }

    private static void OnAbilityTapped(PlayerControllerB p, PlayerClass c)
    {
        if (c == PlayerClass.Mule) StartAutoPickup(p);
    }

    private static void OnAbilityHeld(PlayerControllerB p, PlayerClass c)
    {
        if (c == PlayerClass.Mule)
        {
            _autoPickup = false;
            if (ClassManager.ItemCount(p) == 0) return;
            p.DropAllHeldItemsAndSyncNonexact();
            Tip("La Mule", "Tu lâches tout.");
        }
    }

    /// <summary>
    /// The remaining time is rounded up, so 2.1 s left shows as 3s.
    /// </summary>
    private static bool CheckCooldown(string header)
    {
        if (Time.time >= _abilityReadyAt) return true;
        Tip(header, $"Pas encore prêt ({Mathf.CeilToInt(_abilityReadyAt - Time.time)}s).");
        return false;
    }

    private static void MedicAbility(PlayerControllerB p)
    {
        // Holding a player's body takes the revive path, which ignores the heal cooldown.
        if (p.currentlyHeldObjectServer is RagdollGrabbableObject r && r.ragdoll != null && r.ragdoll.playerScript != null) { TryRevive(p, r); return; }

        if (!CheckCooldown("Soin")) return;
        // With nobody in range or in the aim cone, the heal falls back to the medic. It is refused
        // without starting the cooldown if the medic is already at 100 health and at least 95%
        // stamina.
        var target = FindLookedAtPlayer(p, Settings.HealRange.Value) ?? p;
        if (target == p && p.health >= 100 && p.sprintMeter >= 0.95f)
        {
            Tip("Soin", "Vise un joueur pour lui rendre PV et endurance.");
            return;
        }

        _abilityReadyAt = Time.time + Settings.HealCooldown.Value;
        Net.RequestHeal((int)target.playerClientId);
        Tip("Soin", target == p ? "Tu te soignes (efficacité réduite)." : $"Tu soignes {target.playerUsername}.");
    }

    private static int _revivesUsedLocal;

    /// <summary>The host refused the revive for the moment, so it is not one of the day's.</summary>
    public static void OnReviveRefused() => _revivesUsedLocal = Mathf.Max(0, _revivesUsedLocal - 1);

    private static void TryRevive(PlayerControllerB p, RagdollGrabbableObject body)
    {
        var dead = body.ragdoll.playerScript;
        // The checks run in order: revives disabled, not in the ship, target alive, then the daily
        // limit. Only when all pass is a revive counted and requested.
        if (Settings.RevivesPerDay.Value <= 0) { Tip("Réanimation", "Désactivée par l'hôte."); return; }
        if (!p.isInHangarShipRoom) { Tip("Réanimation", "Ramène le corps dans le vaisseau."); return; }
        if (!dead.isPlayerDead) { Tip("Réanimation", "Ce joueur n'est pas mort."); return; }
        if (_revivesUsedLocal >= Settings.RevivesPerDay.Value) { Tip("Réanimation", "Plus de réanimation disponible aujourd'hui."); return; }
        // Counted locally when the request is sent, and given back if the host refuses it for the
        // moment. The body is dropped first and the revive point is 0.8 m ahead.
        _revivesUsedLocal++;
        p.DiscardHeldObject();
        Net.RequestRevive((int)dead.playerClientId, p.transform.position + p.transform.forward * 0.8f);
    }

    /// <summary>
    /// Picks the nearest living, controlled player other than p, aiming at a point one unit above
    /// their position. The dot test of 0.75 keeps targets within about 41 degrees of the view
    /// direction. A target exactly at range is excluded because the comparison is strict.
    /// </summary>
    private static PlayerControllerB FindLookedAtPlayer(PlayerControllerB p, float range)
    {
        var cam = p.gameplayCamera.transform;
        PlayerControllerB best = null;
        var bestDist = range;
        foreach (var other in StartOfRound.Instance.allPlayerScripts)
        {
            if (other == p || !other.isPlayerControlled || other.isPlayerDead) continue;
            var to = other.transform.position + Vector3.up - cam.position;
            var dist = to.magnitude;
            if (dist < bestDist && Vector3.Dot(cam.forward, to.normalized) > 0.75f)
            {
                bestDist = dist;
                best = other;
            }
        }
        return best;
    }

    private static void Dash(PlayerControllerB p)
    {
        if (!CheckCooldown("Dash")) return;
        var cost = Settings.RunnerDashStamina.Value;
        // An exhausted player, or one with less stamina than the cost, cannot dash; the cooldown
        // is not started.
        if (p.isExhausted || p.sprintMeter < cost)
        {
            Tip("Dash", "Pas assez d'endurance.");
            return;
        }

        // On a ladder or in a special animation the dash is dropped silently, with no stamina cost
        // and no cooldown.
        if (p.isClimbingLadder || p.inSpecialInteractAnimation) return;

        // Only the horizontal part of the camera direction is kept, so looking up or down does not
        // dash into the air or the ground.
        var dir = p.gameplayCamera.transform.forward;
        dir.y = 0f;
        _dashDir = dir.normalized;
        // The dash lasts 0.2 s at 22 units/s, about 4.4 units in total, and SpeedrunnerTick moves
        // the player along it.
        _dashTimeLeft = 0.2f;
        p.sprintMeter -= cost;
        _abilityReadyAt = Time.time + Settings.RunnerDashCooldown.Value;
    }

    private static void SpeedrunnerTick(PlayerControllerB p)
    {
        if (_dashTimeLeft > 0f)
        {
            // Each step is capped by the time left, so the total distance stays 4.4 units whatever
            // the frame rate.
            var step = Mathf.Min(_dashTimeLeft, Time.deltaTime);
            _dashTimeLeft -= step;
            if (p.thisController.enabled) p.thisController.Move(_dashDir * 22f * step);
        }

        // Sprinting makes noise every 0.5 s. Its range grows from 0.5x to 1.5x the setting over 6
        // s of continuous sprint, so 3 s gives 1.0x. Stopping the sprint resets the duration. The
        // noise is marked muffled inside the ship with the doors closed.
        _sprintDuration = p.isSprinting ? _sprintDuration + Time.deltaTime : 0f;
        if (p.isSprinting && Time.time >= _nextNoiseAt)
        {
            _nextNoiseAt = Time.time + 0.5f;
            var range = Settings.RunnerNoiseRange.Value * Mathf.Lerp(0.5f, 1.5f, Mathf.Clamp01(_sprintDuration / 6f));
            var muffled = p.isInHangarShipRoom && StartOfRound.Instance.hangarDoorsClosed;
            Net.MakeNoise(p.transform.position, range, muffled);
        }
    }

    private static void Shout(PlayerControllerB p)
    {
        if (!CheckCooldown("Cri")) return;
        // The cooldown starts when the request is sent, whatever the shout then does.
        _abilityReadyAt = Time.time + Settings.TankShoutCooldown.Value;
        Net.RequestShout();
        Tip("Cri", "Les monstres proches sont immobilisés !");
    }

    /// Côté de tous : effet sur les ennemis du lieu + son.
    public static void ShoutEffect(PlayerControllerB p)
    {
        PlayShoutSound(p);

        var enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
        if (enemies == null) return;
        // The configured range is capped at 40, so a larger setting cannot stun enemies across the
        // whole level.
        var range = Mathf.Min(Settings.TankShoutRange.Value, 40f);
        foreach (var e in enemies)
        {
            if (e == null || e.isEnemyDead) continue;
            if (Vector3.Distance(e.transform.position, p.transform.position) > range) continue;
            e.SetEnemyStunned(true, Settings.TankShoutStunTime.Value, p);
        }
    }

    private static AudioClip? _shoutClip;
    private static bool _shoutClipSearched;

    private static void PlayShoutSound(PlayerControllerB p)
    {
        // The item list is searched only once. If no airhorn noisemaker is found, the clip stays
        // null and the shout plays no sound from then on.
        if (!_shoutClipSearched)
        {
            _shoutClipSearched = true;
            foreach (var item in StartOfRound.Instance.allItemsList.itemsList)
            {
                var go = item?.spawnPrefab;
                var noise = go != null ? go.GetComponent<NoisemakerProp>() : null;
                if (noise != null && noise.noiseSFX != null && noise.noiseSFX.Length > 0 &&
                    item.itemName.ToLower().Contains("airhorn"))
                {
                    _shoutClip = noise.noiseSFX[0];
                    break;
                }
            }
        }

        if (_shoutClip != null && p.movementAudio != null)
            p.movementAudio.PlayOneShot(_shoutClip, 1f);
    }

    // ───── Tablette du Technicien ─────

    private static void CycleTablet()
    {
        // Opening the tablet needs at least 3 s of battery, while closing it is always allowed.
        // The views cycle Off, Radar, Exterieur, Interieur, then back to Off.
        if (!TabletOpen && _battery < 3f)
        {
            Tip("Tablette", "Batterie trop faible.");
            return;
        }
        Tablet = Tablet == TabletView.Off ? TabletView.Radar
               : Tablet == TabletView.Radar ? TabletView.Exterieur
               : Tablet == TabletView.Exterieur ? TabletView.Interieur
               : TabletView.Off;
    }

    /// <summary>
    /// The maximum is floored at 1 so a setting of 0 does not divide by zero.
    /// </summary>
    public static float BatteryFraction => Mathf.Clamp01(_battery / Mathf.Max(1f, Settings.TabletBattery.Value));

    /// <summary>
    /// -1 means not yet filled; the first UpdateBattery sets it to the full capacity.
    /// </summary>
    private static float _battery = -1f;

    private static void UpdateBattery(PlayerClass c)
    {
        var max = Mathf.Max(1f, Settings.TabletBattery.Value);
        if (_battery < 0f) _battery = max;
        // Any class other than Technicien has its tablet forced closed, for example after a class
        // change.
        if (c != PlayerClass.Technicien) Tablet = TabletView.Off;

        if (TabletOpen)
        {
            // An open tablet drains one unit per second, so TabletBattery is the open time in
            // seconds. Hitting zero closes the tablet. A closed tablet recharges at TabletRecharge
            // per second, up to the maximum.
            _battery -= Time.deltaTime;
            if (_battery <= 0f)
            {
                _battery = 0f;
                Tablet = TabletView.Off;
                Tip("Tablette", "Batterie vide.");
            }
        }
        else
        {
            _battery = Mathf.Min(max, _battery + Settings.TabletRecharge.Value * Time.deltaTime);
        }
    }

    private static void StartHack(PlayerControllerB p)
    {
        // Each Closest call returns null when nothing matches, so the ?? chain falls to the next
        // kind. Doors use a wide cone (dot 0.2), with 2 extra units for big doors. Mines and other
        // terminal objects need a narrow cone (dot 0.8) within the trap range. The last group
        // excludes big doors, objects on cooldown and terminal objects attached to a mine.
        var cam = p.gameplayCamera.transform;
        var range = Settings.TechDoorRange.Value;

        // Priorité aux portes verrouillées, puis aux portes blindées (grandes), puis aux mines, puis aux tourelles/lances-mines.
        Component? target =
            Closest(Object.FindObjectsOfType<DoorLock>(), d => d.isLocked && !d.isPickingLock, cam, range, 0.2f) ??
            Closest(Object.FindObjectsOfType<TerminalAccessibleObject>(), t => t.isBigDoor, cam, range + 2f, 0.2f) ??
            Closest(Object.FindObjectsOfType<Landmine>(), m => m.mineActivated, cam, Settings.TechTrapRange.Value, 0.8f) ??
            (Component?)Closest(Object.FindObjectsOfType<TerminalAccessibleObject>(),
                t => !t.isBigDoor && !t.inCooldown && t.GetComponentInChildren<Landmine>() == null && t.GetComponentInParent<Landmine>() == null,
                cam, Settings.TechTrapRange.Value, 0.8f);

        if (target == null)
        {
            Tip("Technicien", "Rien à pirater à proximité.");
            return;
        }

        // Choosing a new target always restarts progress from zero.
        _hackTarget = target;
        _hackProgress = 0f;
    }

    private static void HackTick(PlayerControllerB p)
    {
        if (_hackTarget == null) return;

        var isMine = _hackTarget is Landmine;
        var isSmallTrap = isMine || (_hackTarget is TerminalAccessibleObject tao && !tao.isBigDoor);
        // The allowed distance matches the range used to pick the target, plus one unit of slack
        // so small movements do not cancel the hack.
        var maxRange = isSmallTrap ? Settings.TechTrapRange.Value : Settings.TechDoorRange.Value + (_hackTarget is DoorLock ? 0f : 2f);
        if (Vector3.Distance(p.gameplayCamera.transform.position, _hackTarget.transform.position) > maxRange + 1f)
        {
            _hackTarget = null;
            Tip("Technicien", "Trop loin, piratage annulé.");
            return;
        }

        // Progress is a fraction of the hack time, floored at 0.1 s. A 4 s setting adds 0.25 per
        // second and completes after 4 s of holding.
        _hackProgress += Time.deltaTime / Mathf.Max(0.1f, Settings.TechHackTime.Value);
        if (_hackProgress < 1f) return;

        // On completion a locked door is unlocked, an armed mine is switched off, and any other
        // terminal object has its terminal function called.
        switch (_hackTarget)
        {
            case DoorLock door:
                if (door.isLocked) door.UnlockDoorSyncWithServer();
                Tip("Technicien", "Porte déverrouillée.");
                break;
            case Landmine mine:
                if (mine.mineActivated) mine.ToggleMine(false);
                Tip("Technicien", "Mine désactivée définitivement.");
                break;
            case TerminalAccessibleObject term:
                term.CallFunctionFromTerminal();
                Tip("Technicien", term.isBigDoor ? "Porte blindée activée." : "Tourelle désactivée temporairement.");
                break;
        }
        _hackTarget = null;
        // Clearing the press makes the later key release do nothing, since it needs a tracked
        // press.
        _pressStart = -1f;
    }

    /// <summary>
    /// -1 means no hack is running, which GetStatus uses to show the battery instead.
    /// </summary>
    public static float HackProgress => _hackTarget != null ? Mathf.Clamp01(_hackProgress) : -1f;
    private static Component? _hackTarget;
    private static float _hackProgress;

    /// <summary>
    /// Returns the nearest active candidate that passes the filter, lies strictly closer than
    /// range, and lies inside the cone set by minDot around the camera's forward direction.
    /// </summary>
    private static T? Closest<T>(T[] candidates, System.Func<T, bool> filter, Transform cam, float range, float minDot)
        where T : Component
    {
        T? best = null;
        var bestDist = range;
        foreach (var c in candidates)
        {
            if (c == null || !c.gameObject.activeInHierarchy || !filter(c)) continue;
            var to = c.transform.position - cam.position;
            var dist = to.magnitude;
            if (dist < bestDist && Vector3.Dot(cam.forward, to.normalized) > minDot)
            {
                bestDist = dist;
                best = c;
            }
        }
        return best;
    }

    // ───── La Mule ─────

    private static bool _autoPickup;
    private static float _autoPickupEnd;
    private static float _nextPickupAt;

    /// <summary>
    /// A tap gives a 6 s window of automatic pickup, and the first attempt may happen immediately.
    /// </summary>
    private static void StartAutoPickup(PlayerControllerB p)
    {
        _autoPickup = true;
        _autoPickupEnd = Time.time + 6f;
        _nextPickupAt = 0f;
    }

    private static void AutoPickupTick(PlayerControllerB p)
    {
        if (Time.time > _autoPickupEnd)
        {
            _autoPickup = false;
            return;
        }

        // Attempts are spaced 0.15 s apart and wait while a grab or special animation is playing.
        // After a successful grab the next attempt waits 0.5 s.
        if (Time.time < _nextPickupAt || p.isGrabbingObjectAnimation || p.inSpecialInteractAnimation) return;
        _nextPickupAt = Time.time + 0.15f;

        if (p.twoHanded)
        {
            _autoPickup = false;
            Tip("La Mule", "Tu portes un objet à deux mains.");
            return;
        }

        var cam = p.gameplayCamera.transform;
        GrabbableObject? target = null;
        // Looks for the nearest free, spawned, grabbable item within 3 units of the camera, in any
        // direction. Player bodies are skipped, so they are never auto-grabbed.
        var bestDist = 3f;
        var grabbables = Object.FindObjectsOfType<GrabbableObject>();
        foreach (var g in grabbables)
        {
            if (g == null || g.isHeld || g.isPocketed || !g.grabbable || g.deactivated) continue;
            if (g is RagdollGrabbableObject) continue;
            if (!g.gameObject.activeInHierarchy || g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
            var dist = Vector3.Distance(cam.position, g.transform.position);
            if (dist < bestDist)
            {
                bestDist = dist;
                target = g;
            }
        }

        if (target == null)
        {
            _autoPickup = false;
            return;
        }

        // A result of -1 from FirstEmptyItemSlot means no free slot, which ends auto-pickup.
        if (p.FirstEmptyItemSlot(target) == -1)
        {
            _autoPickup = false;
            Tip("La Mule", "Inventaire plein.");
            return;
        }

        var col = target.GetComponent<Collider>();
        var point = col != null ? col.bounds.center : target.transform.position;
        // The camera is turned toward the item's collider centre for the BeginGrabObject call, and
        // its rotation is restored in the same frame, so the grab is made as if the player were
        // looking at the item.
        var savedRot = cam.rotation;
        cam.rotation = Quaternion.LookRotation(point - cam.position);
        p.BeginGrabObject();
        cam.rotation = savedRot;

        // If no grab animation started, the grab failed and auto-pickup stops rather than retrying
        // every 0.15 s.
        if (!p.isGrabbingObjectAnimation)
        {
            _autoPickup = false;
            return;
        }
        _nextPickupAt = Time.time + 0.5f;
    }

    // ───── HUD joueur (infos de classe au-dessus des barres vanilles) ─────

    public static void GetStatus(PlayerControllerB p, PlayerClass c, out string text, out float bar)
    {
        // A bar of -1 means no bar is drawn. Cooldown bars fill from 0 to 1 as the wait elapses: a
        // 10 s cooldown with 4 s left gives 0.6.
        text = "";
        bar = -1f;
        var cd = Mathf.Max(0f, _abilityReadyAt - Time.time);
        var key = Settings.AbilityKey.Value.ToString();
        switch (c)
        {
            case PlayerClass.Medecin:
                text = cd > 0f ? $"Soin : {cd:0}s" : $"Soin prêt [{key}]";
                if (Settings.RevivesPerDay.Value > 0)
                    text += $"   Réanimations : {Mathf.Max(0, Settings.RevivesPerDay.Value - _revivesUsedLocal)}";
                bar = cd > 0f ? 1f - cd / Mathf.Max(0.1f, Settings.HealCooldown.Value) : -1f;
                break;
            case PlayerClass.Speedrunner:
                text = cd > 0f ? $"Dash : {cd:0}s" : $"Dash prêt [{key}]";
                bar = cd > 0f ? 1f - cd / Mathf.Max(0.1f, Settings.RunnerDashCooldown.Value) : -1f;
                break;
            case PlayerClass.Tank:
                text = cd > 0f ? $"Cri : {cd:0}s" : $"Cri prêt [{key}]";
                if (Settings.TankLastStand.Value) text += LastStandUsed ? "   Dernier souffle : utilisé" : "   Dernier souffle : prêt";
                bar = cd > 0f ? 1f - cd / Mathf.Max(0.1f, Settings.TankShoutCooldown.Value) : -1f;
                break;
            case PlayerClass.Technicien:
                text = $"Batterie tablette : {BatteryFraction * 100f:0}%";
                // A running hack replaces the battery text and bar with its progress.
                if (HackProgress >= 0f)
                {
                    text = "Piratage...";
                    bar = HackProgress;
                }
                else
                {
                    bar = BatteryFraction;
                }
                break;
            case PlayerClass.Mule:
                text = $"Charge : {ClassManager.ItemCount(p)}/{p.ItemSlots.Length}" + (_autoPickup ? "   Ramassage..." : "");
                break;
        }
    }

    /// <summary>
    /// Reset on each landing by TrackDays and shown in the Tank's status line.
    /// </summary>
    public static bool LastStandUsed;

    /// <summary>
    /// Rebuilds nametags for every player other than the local one. It adds a coloured class line
    /// when tags are enabled, plus a health line when the local player is a Medecin. The text is
    /// assigned only when it changes.
    /// </summary>
    private static void UpdateClassTags()
    {
        var round = StartOfRound.Instance;
        if (round == null) return;
        var iAmMedic = ClassManager.Get(ClassManager.LocalPlayer) == PlayerClass.Medecin;
        foreach (var p in round.allPlayerScripts)
        {
            if (p == null || p.usernameBillboardText == null || ClassManager.IsLocal(p)) continue;
            var c = ClassManager.Get(p);
            var lines = new List<string>();
            if (Settings.ShowClassTags.Value && c != PlayerClass.Aucune)
                lines.Add($"<color=#{ClassInfo.Hex(c)}>{ClassInfo.DisplayName(c)}</color>");
            if (iAmMedic) lines.Add(Overlay.HealthText(p));
            var label = lines.Count == 0 ? p.playerUsername : p.playerUsername + "\n<size=65%>" + string.Join("  ", lines) + "</size>";
            if (p.usernameBillboardText.text != label)
                p.usernameBillboardText.text = label;
        }
    }

    /// Retourne un message d'erreur local, ou null si rien n'empêche le changement de classe.
    public static string? TryChooseClass(PlayerClass c)
    {
        // Choosing the current class again returns null without a request. The checks run in
        // order: in a match, in orbit if required, empty inventory, then a free place in the
        // class. Only when all pass is the change requested, and null is returned.
        var player = ClassManager.LocalPlayer;
        if (player == null) return "Pas en partie.";
        if (ClassManager.Get(player) == c) return null;
        if (Settings.ChangeOnlyInOrbit.Value && !StartOfRound.Instance.inShipPhase) return "Tu ne peux changer de classe qu'en orbite.";
        if (!ClassManager.InventoryEmpty(player)) return "Vide ton inventaire avant de changer de classe.";
        if (ClassManager.IsFull(c, (int)player.playerClientId)) return "Cette classe est déjà prise.";
        Net.RequestClass(c);
        return null;
    }

    public static void Tip(string header, string body)
    {
        // Does nothing when HUDManager.Instance is null.
        HUDManager.Instance?.DisplayTip(header, body);
    }
}
