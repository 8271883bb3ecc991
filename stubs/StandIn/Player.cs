// Stand-in for the game's player controller: walking, sprinting, stamina, damage, death and items.
using System.Runtime.CompilerServices;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        internal const float EyeHeight = 1.6f, SprintFactor = 2.25f, SprintTime = 11f, RegainTime = 20f, GrabDistance = 4f;

        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isSprinting, isExhausted, isInHangarShipRoom, isTypingChat, inTerminalMenu;
        public int health = 100;
        public float sprintMeter = 1f, movementSpeed = 4.6f, carryWeight = 1f;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isGrabbingObjectAnimation, twoHanded, inSpecialInteractAnimation, isClimbingLadder;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public AudioSource movementAudio, statusEffectAudio;
        public TextMeshProUGUI usernameBillboardText;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public DeadBodyInfo deadBody;

        // Fields that reviving resets; the stand-in only keeps them.
        public bool disableLookInput, disableMoveInput, disableInteract, bleedingHeavily, criticallyInjured, clampLooking,
            inVehicleAnimation, overridePoisonValue, hasBeenCriticallyInjured, isInElevator, isInsideFactory,
            parentedToElevatorLastFrame, setPositionOfDeadPlayer, activatingItem, inShockingMinigame,
            freeRotationInInteractAnimation, disableSyncInAnimation, holdingWalkieTalkie, speakingToWalkieTalkie,
            isSinking, isUnderwater, voiceMuffledByEnemy, hasBegunSpectating;
        public Light nightVisionRadar, helmetLight;
        public EnemyAI enemyWaitingForBodyRagdoll, inAnimationWithEnemy;
        public Transform overrideGameOverSpectatePivot;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public float sinkingValue, hinderedMultiplier = 1f, isInGameOverAnimation;
        public int isMovementHindered, sourcesCausingSinking;
        public Vector3 externalForceAutoFade;
        public AudioReverbPreset reverbPreset;
        public PlayerControllerB spectatedPlayerScript;

        private GrabbableObject _grabbing;
        private float _grabTimer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float dt = Time.deltaTime;
            isInHangarShipRoom = StartOfRound.IsInShip(transform.position);
            if (_grabbing != null && (_grabTimer -= dt) <= 0f) FinishGrab();
            foreach (var item in ItemSlots)
                if (item != null) item.transform.position = transform.position;

            if (IsOwner && isPlayerControlled && !isPlayerDead)
            {
                var kb = Keyboard.current;
                bool moving = !disableMoveInput && !isTypingChat && kb[Key.W].isPressed;
                isSprinting = moving && kb[Key.LeftShift].isPressed && !isExhausted;
                if (isSprinting)
                {
                    sprintMeter = Mathf.Clamp01(sprintMeter - dt / SprintTime);
                    if (sprintMeter <= 0f) isExhausted = true;
                }
                else
                {
                    sprintMeter = Mathf.Clamp01(sprintMeter + dt / RegainTime);
                    if (isExhausted && sprintMeter >= 0.2f) isExhausted = false;
                }
                if (moving)
                {
                    var dir = transform.forward;
                    dir.y = 0f;
                    thisController.Move(dir.normalized * (movementSpeed / carryWeight * (isSprinting ? SprintFactor : 1f) * dt));
                }
                if (!disableInteract && !isTypingChat)
                {
                    if (kb[Key.E].wasPressedThisFrame) BeginGrabObject();
                    if (kb[Key.G].wasPressedThisFrame) DiscardHeldObject();
                }
            }
            gameplayCamera.transform.position = transform.position + Vector3.up * EyeHeight;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            HUDManager.Instance.UpdateHealthUI(health, true);
            if (health > 0) return;
            DropAllHeldItemsAndSyncNonexact();
            Die(transform.position);
            GameHost.Broadcast("__died", w => { w.Write((int)playerClientId); GameHost.Write(w, transform.position); });
        }

        /// <summary>Death on this game: a body where the player fell, holding a grabbable ragdoll.</summary>
        internal void Die(Vector3 at)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            var go = new GameObject("Corps de " + playerUsername);
            go.transform.position = at;
            deadBody = go.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            var ragdoll = go.AddComponent<RagdollGrabbableObject>();
            ragdoll.ragdoll = deadBody;
            ragdoll.itemProperties = new Item { itemName = go.name, weight = 0.3f, twoHanded = true };
            go.AddComponent<NetworkObject>();
            var round = StartOfRound.Instance;
            if (NetworkManager.Singleton.IsServer)
            {
                round.livingPlayers = Mathf.Max(0, round.livingPlayers - 1);
                round.allPlayersDead = round.livingPlayers == 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FirstEmptyItemSlot(GrabbableObject item)
        {
            if (currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null) return i;
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int NextItemSlot(bool forward) => (currentItemSlot + (forward ? 1 : ItemSlots.Length - 1)) % ItemSlots.Length;

        internal void Scroll(bool forward) => SwitchToItemSlot(NextItemSlot(forward));

        private void SwitchToItemSlot(int slot)
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            currentlyHeldObjectServer = slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : null;
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isPocketed = false;
            twoHanded = currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties.twoHanded;
        }

        /// <summary>Starts grabbing what the camera points at within reach; the item lands in a slot 0.2 s later.</summary>
        public void BeginGrabObject()
        {
            if (isGrabbingObjectAnimation || twoHanded || isPlayerDead) return;
            var cam = gameplayCamera.transform;
            GrabbableObject best = null;
            float bestDist = GrabDistance;
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            {
                if (!g.grabbable || g.isHeld) continue;
                var to = g.transform.position - cam.position;
                if (to.magnitude < bestDist && Vector3.Dot(cam.forward, to.normalized) > 0.95f)
                {
                    bestDist = to.magnitude;
                    best = g;
                }
            }
            if (best == null) return;
            _grabbing = best;
            _grabTimer = 0.2f;
            isGrabbingObjectAnimation = true;
        }

        private void FinishGrab()
        {
            var item = _grabbing;
            _grabbing = null;
            isGrabbingObjectAnimation = false;
            int slot = FirstEmptyItemSlot(item);
            if (item == null || item.isHeld || slot < 0) return;
            ItemSlots[slot] = item;
            item.isHeld = true;
            item.playerHeldBy = this;
            carryWeight += item.itemProperties.weight;
            SwitchToItemSlot(slot);
        }

        public void DiscardHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            Drop(item);
            currentlyHeldObjectServer = null;
            twoHanded = false;
        }

        public void DropAllHeldItemsAndSyncNonexact()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null) Drop(ItemSlots[i]);
                ItemSlots[i] = null;
            }
            currentlyHeldObjectServer = null;
            twoHanded = false;
            carryWeight = 1f;
        }

        private void Drop(GrabbableObject item)
        {
            item.isHeld = item.isPocketed = false;
            item.playerHeldBy = null;
            item.transform.position = transform.position;
            carryWeight = Mathf.Max(1f, carryWeight - item.itemProperties.weight);
        }

        public void TeleportPlayer(Vector3 pos) => transform.position = pos;
        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;
        /// <summary>
        /// These six methods have empty bodies in this stub, so blood, rotation, model, crouch,
        /// jetpack controls and audio listener stay as they are. The game's versions change those
        /// parts of the player.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood) { }
        public void ResetZAndXRotation() { }
        public void DisablePlayerModel(GameObject playerObject, bool enable, bool disableLocalArms) { }
        public void Crouch(bool crouch) { }
        public void DisableJetpackControlsLocally() { }
        public void ChangeAudioListenerToObject(GameObject addToObject) { }
    }
}
