/*
 * Keeps each player's chosen class and the last known health of other players, keyed by player
 * index, and applies what follows from a class change. Apply stores or removes the class, then
 * EnforceSlots grows or shrinks that player's ItemSlots array to the class's inventory size; only
 * a real change for the local player triggers ClassController and a tip. Count and IsFull enforce
 * the per-class cap from Settings. ReceiveHeal changes only the local player, while RevivePlayer
 * resets a dead player's fields one by one, plus camera, HUD and audio on the owner's machine.
 * ResetAll clears the three shared collections together.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ModClasses
{
    /// <summary>
    /// État des classes pour les joueurs de la partie, indexé par playerClientId.
    /// </summary>
    internal static class ClassManager
    {
        /// <summary>
        /// Key is playerClientId cast to int. Apply removes the entry instead of storing Aucune, so
        /// a missing key is how "no class" is represented.
        /// </summary>
        private static readonly Dictionary<int, PlayerClass> Classes = new Dictionary<int, PlayerClass>();
        // Joueurs dont l'inventaire a été temporairement agrandi.
        private static readonly HashSet<PlayerControllerB> Expanded = new HashSet<PlayerControllerB>();

        /// <summary>
        /// Exposes the live dictionary, not a copy, so it reflects later Apply and ResetAll calls.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, PlayerClass>> All => Classes;

        /// <summary>
        /// An index with no entry reads as Aucune.
        /// </summary>
        public static PlayerClass Get(int playerIndex)
            => Classes.TryGetValue(playerIndex, out var c) ? c : PlayerClass.Aucune;

        /// <summary>
        /// A null player reads as Aucune instead of throwing.
        /// </summary>
        public static PlayerClass Get(PlayerControllerB? p)
            => p == null ? PlayerClass.Aucune : Get((int)p.playerClientId);

        /// <summary>
        /// Null while there is no network manager or no local player controller yet.
        /// </summary>
        public static PlayerControllerB? LocalPlayer
            => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Reference comparison with the local controller; false whenever no local player exists.
        /// </summary>
        public static bool IsLocal(PlayerControllerB? p)
            => p != null && p == LocalPlayer;

        /// <summary>Nombre de joueurs encore « engagés » dans une classe, hors le joueur indiqué.</summary>
        public static int Count(PlayerClass c, int exceptIndex = -1)
        {
            // Null outside a round; in that case every matching entry counts as engaged.
            var scripts = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            int n = 0;
            foreach (KeyValuePair<int, PlayerClass> kv in Classes)
            {
                if (kv.Value != c || kv.Key == exceptIndex) continue;
                // An entry counts when its player cannot be checked (no scripts, or index past the
                // array) or is controlled or dead, so only slots that are neither are dropped.
                // Example: entries 0, 1 and 3 all in class X, player 3 neither controlled nor
                // dead: Count(X) is 2.
                bool engaged = scripts == null || kv.Key >= scripts.Length
                               || scripts[kv.Key].isPlayerControlled || scripts[kv.Key].isPlayerDead;
                if (engaged) n++;
            }
            return n;
        }

        public static bool IsFull(PlayerClass c, int forPlayer)
        {
            // A cap of 0 or less disables the limit, and Aucune is never full. forPlayer is
            // excluded so a player already in class c does not count against themselves. Example:
            // cap 2, two other engaged players in c: full.
            int max = Settings.MaxPerClass.Value;
            return c != PlayerClass.Aucune && max > 0 && Count(c, forPlayer) >= max;
        }

        public static void ResetAll()
        {
            Classes.Clear();
            Expanded.Clear();
            Health.Clear();
        }

        // --- PV connus des autres joueurs ---
        private static readonly Dictionary<int, int> Health = new Dictionary<int, int>();

        /// <summary>
        /// Overwrites any earlier value for that index; GetHealth reads it only for non-local
        /// players.
        /// </summary>
        public static void SetHealth(int playerIndex, int health) => Health[playerIndex] = health;

        public static int GetHealth(PlayerControllerB p)
        {
            // Dead players report 0, the local player reports its live field, and others report
            // the last SetHealth value or, if none was received, their own health field.
            if (p.isPlayerDead) return 0;
            if (IsLocal(p)) return p.health;
            return Health.TryGetValue((int)p.playerClientId, out int h) ? h : p.health;
        }

        public static void Apply(int playerIndex, PlayerClass c)
        {
            // Read before the dictionary changes so the comparison below sees the old class.
            PlayerClass prev = Get(playerIndex);
            if (c == PlayerClass.Aucune) Classes.Remove(playerIndex);
            else Classes[playerIndex] = c;

            var scripts = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            // The class is recorded even when the player script is unavailable; only the slots and
            // notification are skipped.
            if (scripts == null || playerIndex < 0 || playerIndex >= scripts.Length) return;
            var p = scripts[playerIndex];

            // Runs even when the class is unchanged, so a repeated Apply retries a shrink that was
            // earlier blocked by held items.
            EnforceSlots(p);

            // Same class: no callback and no tip.
            if (prev == c) return;

            if (IsLocal(p))
            {
                ClassController.OnLocalClassChanged();
                HUDManager.Instance?.DisplayTip("Classe : " + ClassInfo.DisplayName(c), ClassInfo.Description(c));
            }
        }

        /// <summary>Agrandit l'inventaire du joueur selon sa classe ; le réduit quand la place est libre.</summary>
        public static void EnforceSlots(PlayerControllerB? p)
        {
            if (p == null || p.ItemSlots == null) return;
            // Growing keeps existing items in place and adds null slots; such players are recorded
            // in Expanded. Shrinking only happens for players in Expanded and only when every slot
            // past the wanted size is empty, otherwise nothing changes until a later call.
            // Example: wanted 4, length 6, an item in slot 5: left at 6.
            int wanted = ClassInfo.InventorySize(Get(p));

            if (wanted > p.ItemSlots.Length)
            {
                var slots = p.ItemSlots;
                System.Array.Resize(ref slots, wanted);
                p.ItemSlots = slots;
                Expanded.Add(p);
            }
            else if (wanted < p.ItemSlots.Length && Expanded.Contains(p))
            {
                // Ne réduire que si les slots libérés sont vides.
                for (int i = wanted; i < p.ItemSlots.Length; i++)
                    if (p.ItemSlots[i] != null) return;

                var slots = p.ItemSlots;
                System.Array.Resize(ref slots, wanted);
                p.ItemSlots = slots;
                // The selected slot would point past the shortened array, so it falls back to slot
                // 0.
                if (p.currentItemSlot >= wanted) p.currentItemSlot = 0;
                Expanded.Remove(p);
            }
        }

        /// <summary>Vrai si aucun slot de l'inventaire n'est occupé.</summary>
        public static bool InventoryEmpty(PlayerControllerB p)
        {
            // Expects ItemSlots to be non-null, unlike EnforceSlots which checks it.
            foreach (var item in p.ItemSlots)
                if (item != null) return false;
            return true;
        }

        public static int ItemCount(PlayerControllerB p)
        {
            int n = 0;
            foreach (var item in p.ItemSlots) if (item != null) n++;
            return n;
        }

        /// <summary>Soin reçu d'un soigneur.</summary>
        public static void ReceiveHeal(int amount, float stamina, int healerIndex)
        {
            var p = LocalPlayer;
            // Only the local player is healed; on other machines the call does nothing.
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) return;

            // Stamina is added then clamped to 0..1, and health to 0..100. Example: health 80 plus
            // 30 gives 100.
            p.sprintMeter = Mathf.Clamp01(p.sprintMeter + stamina);
            if (stamina > 0f) p.isExhausted = false;

            p.health = Mathf.Clamp(p.health + amount, 0, 100);
            HUDManager.Instance?.UpdateHealthUI(p.health, false);

            p.bleedingHeavily = false;
            // Cleared through the game's method rather than the field, so its side effects run
            // too.
            if (p.criticallyInjured) p.MakeCriticallyInjured(false);

            // Assumes StartOfRound.Instance exists at this point; an out-of-range healer index
            // shows "?".
            var scripts = StartOfRound.Instance.allPlayerScripts;
            string healer = healerIndex >= 0 && healerIndex < scripts.Length ? scripts[healerIndex].playerUsername : "?";
            // A player healing themselves gets no tip.
            if (healerIndex != (int)p.playerClientId)
                HUDManager.Instance?.DisplayTip("Soigné !", $"{healer} t'a rendu {amount} PV et de l'endurance.");
        }

        /// <summary>
        /// Réanime un joueur mort. Reconstitue ce que StartOfRound.ReviveDeadPlayers remet à zéro,
        /// pour ce seul joueur et en personnel seulement (pas d'état global de la manche).
        /// </summary>
        public static void RevivePlayer(int playerIndex, Vector3 position, int medicIndex)
        {
            var som = StartOfRound.Instance;
            if (som == null || playerIndex < 0 || playerIndex >= som.allPlayerScripts.Length) return;

            var p = som.allPlayerScripts[playerIndex];
            // A living target is a no-op, so a repeated revive request changes nothing.
            if (!p.isPlayerDead) return;

            // A failure partway is logged, fields already set stay set, and the confirmation tip
            // below is still shown.
            try
            {
                p.ResetPlayerBloodObjects(true);
                p.isClimbingLadder = false;
                p.clampLooking = false;
                p.inVehicleAnimation = false;
                p.overridePoisonValue = false;
                p.disableMoveInput = false;
                p.disableLookInput = false;
                p.disableInteract = false;
                p.ResetZAndXRotation();
                p.thisController.enabled = true;
                p.health = 100;
                p.hasBeenCriticallyInjured = false;
                if (p.nightVisionRadar != null) p.nightVisionRadar.enabled = false;

                // The revived player is placed back as alive and inside the ship before being
                // teleported.
                p.isPlayerDead = false;
                p.enemyWaitingForBodyRagdoll = null;
                p.isPlayerControlled = true;
                p.isInElevator = true;
                p.isInHangarShipRoom = true;
                p.isInsideFactory = false;
                p.parentedToElevatorLastFrame = false;
                p.overrideGameOverSpectatePivot = null;
                som.SetPlayerObjectExtrapolate(false);

                p.TeleportPlayer(position);
                p.setPositionOfDeadPlayer = false;
                p.DisablePlayerModel(som.allPlayerObjects[playerIndex], true, true);
                if (p.helmetLight != null) p.helmetLight.enabled = false;
                p.Crouch(false);
                p.criticallyInjured = false;
                if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false);
                p.bleedingHeavily = false;
                p.activatingItem = false;
                p.twoHanded = false;
                p.inShockingMinigame = false;
                p.inSpecialInteractAnimation = false;
                p.freeRotationInInteractAnimation = false;
                p.disableSyncInAnimation = false;
                p.inAnimationWithEnemy = null;
                p.holdingWalkieTalkie = false;
                p.speakingToWalkieTalkie = false;
                p.isSinking = false;
                p.isUnderwater = false;
                p.sinkingValue = 0f;
                if (p.statusEffectAudio != null) p.statusEffectAudio.Stop();
                p.DisableJetpackControlsLocally();
                if (p.mapRadarDotAnimator != null) p.mapRadarDotAnimator.SetBool("dead", false);
                p.externalForceAutoFade = Vector3.zero;
                p.carryWeight = 1f;
                p.voiceMuffledByEnemy = false;

                // État propre au joueur réanimé.
                if (p.IsOwner)
                {
                    // Only the owning machine restores its own camera, audio listener, spectate UI
                    // and HUD.
                    var hud = HUDManager.Instance;
                    hud.SetCracksOnVisor(100f);
                    hud.gasHelmetAnimator.SetBool("gasEmitting", false);
                    p.hasBegunSpectating = false;
                    hud.RemoveSpectateUI();
                    hud.gameOverAnimator.SetTrigger("revive");
                    p.hinderedMultiplier = 1f;
                    p.isMovementHindered = 0;
                    p.sourcesCausingSinking = 0;
                    p.reverbPreset = som.shipReverb;
                    som.SendChangedWeightEvent();
                    p.spectatedPlayerScript = null;
                    p.isInGameOverAnimation = 0f;
                    hud.audioListenerLowPass.enabled = false;
                    hud.spitOnCameraAlpha = 1f;
                    hud.cadaverFilter = 0f;
                    som.SetSpectateCameraToGameOverMode(false, p);
                    som.SwitchCamera(p.gameplayCamera);
                    p.ChangeAudioListenerToObject(p.gameplayCamera.gameObject);
                    p.thisPlayerModelArms.enabled = true;
                    hud.HideHUD(false);
                    hud.UpdateHealthUI(100, false);
                    if (SoundManager.Instance != null)
                    {
                        SoundManager.Instance.earsRingingTimer = 0f;
                        SoundManager.Instance.SetDiageticMixerSnapshot();
                    }
                }

                // Voice pitch for this player index is reset on every machine, not just the
                // owner's.
                if (SoundManager.Instance != null)
                {
                    SoundManager.Instance.playerVoicePitchTargets[playerIndex] = 1f;
                    SoundManager.Instance.SetPlayerPitch(1f, playerIndex);
                }
                // The corpse object is destroyed so the revived player and their body do not both
                // exist.
                if (p.deadBody != null)
                {
                    Object.Destroy(p.deadBody.gameObject);
                    p.deadBody = null;
                }

                // Incremented but capped at connectedPlayersAmount + 1. Example: 3 connected and 4
                // living stays 4.
                som.livingPlayers = Mathf.Min(som.livingPlayers + 1, som.connectedPlayersAmount + 1);
                som.allPlayersDead = false;
                som.UpdatePlayerVoiceEffects();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Erreur pendant la réanimation de {p.playerUsername} : {e}");
            }

            // Confirmation pour tous, y compris pour le joueur réanimé.
            var scripts = som.allPlayerScripts;
            // An out-of-range medic index is shown as "?".
            string medic = medicIndex >= 0 && medicIndex < scripts.Length ? scripts[medicIndex].playerUsername : "?";
            HUDManager.Instance?.DisplayTip("Réanimation", medic + " a réanimé " + p.playerUsername + " !");
        }
    }
}
