// Stand-in for the game's own classes around the player: round, HUD, items, enemies, doors, traps and cameras.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class AudioReverbPreset { }

public class Item
{
    public string itemName;
    public GameObject spawnPrefab;
    public float weight;
    public bool twoHanded;
}

public class AllItemsList
{
    public List<Item> itemsList = new();
}

public class TransformAndName
{
    public Transform transform;
    public string name;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public GameObject[] allPlayerObjects;
    public ManualCameraRenderer mapScreen, securityCameraScreen, insideCameraScreen;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, hangarDoorsClosed = true, allPlayersDead;
    public int livingPlayers = 1, connectedPlayersAmount;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public AllItemsList allItemsList = new();
    public AudioReverbPreset shipReverb = new();

    private void Awake() => Instance = this;

    /// <summary>The ship's room, around the origin where players start.</summary>
    internal static bool IsInShip(Vector3 p) => p.x >= -6f && p.x <= 6f && p.z >= -6f && p.z <= 6f && p.y >= -1f && p.y <= 5f;

    /// <summary>Runs once the game has hosted or joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Frees the slot of a player who left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        var p = allPlayerScripts[playerObjectNumber];
        if (p.deadBody != null) Object.Destroy(p.deadBody.gameObject);
        if (NetworkManager.Singleton.IsServer && !p.isPlayerDead) livingPlayers--;
        p.isPlayerControlled = p.isPlayerDead = false;
        p.playerUsername = "Player #" + playerObjectNumber;
        p.health = 100;
        ClientPlayerList.Remove(clientId);
        // This list is writable here and trimmed by hand, whereas Netcode's ConnectedClientsIds is
        // a read-only list that the library keeps itself.
        NetworkManager.Singleton.ConnectedClientsIds.Remove(clientId);
        if (NetworkManager.Singleton.IsServer) connectedPlayersAmount = NetworkManager.Singleton.ConnectedClientsIds.Count - 1;
        GameHost.RefreshRadar();
    }

    /// <summary>
    /// These are empty in this stub, while the game's methods of these names change extrapolation,
    /// weight, spectating, camera and voice state.
    /// </summary>
    public void SetPlayerObjectExtrapolate(bool enable) { }
    public void SendChangedWeightEvent() { }
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer) { }
    public void SwitchCamera(Camera newCamera) { }
    public void UpdatePlayerVoiceEffects() { }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TMP_InputField chatTextField;
    public Image[] itemSlotIconFrames, itemSlotIcons;
    public GameObject HUDContainer;
    public Animator gasHelmetAnimator, gameOverAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public float spitOnCameraAlpha, cadaverFilter;
    /// <summary>Tips and chat lines shown since the last screen dump.</summary>
    internal readonly List<string> tips = new(), chat = new();

    private void Awake() => Instance = this;

    /// <summary>Each slot's icon shows when the local player holds an item there.</summary>
    private void Update()
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        if (p == null) return;
        for (int i = 0; i < itemSlotIcons.Length; i++)
            itemSlotIcons[i].enabled = i < p.ItemSlots.Length && p.ItemSlots[i] != null;
    }

    /// <summary>
    /// isWarning, useSave and prefsKey are ignored, so each call adds a tip, where the game's
    /// version can use the saved key to show a tip only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "") =>
        tips.Add(headerText + " | " + bodyText);

    /// <summary>Posts the chat field's text to every game's chat and empties it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed()
    {
        var p = GameNetworkManager.Instance.localPlayerController;
        string text = chatTextField.text;
        chatTextField.text = "";
        if (p != null) p.isTypingChat = false;
        if (string.IsNullOrWhiteSpace(text) || p == null) return;
        string line = p.playerUsername + ": " + text;
        chat.Add(line);
        GameHost.Broadcast("__chat", w => w.Write(line));
    }

    /// <summary>
    /// These are empty here, so no health, visor, spectate or HUD change shows; the screen dump
    /// reads health from the player instead.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer) { }
    public void SetCracksOnVisor(float amount) { }
    public void RemoveSpectateUI() { }
    public void HideHUD(bool hide) { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    /// <summary>Escape opens and closes the game menu, which frees the cursor.</summary>
    private void Update()
    {
        if (!Keyboard.current[Key.Escape].wasPressedThisFrame) return;
        isMenuOpen = !isMenuOpen;
        Cursor.lockState = isMenuOpen ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = isMenuOpen;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;
    public float[] playerVoicePitchTargets = new float[4];
    private void Awake() => Instance = this;
    public void SetPlayerPitch(float pitch, int playerObjNum) { }
    public void SetDiageticMixerSnapshot(int snapshotID = 0, float transitionTime = 1f) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    private void Awake() => Instance = this;

    /// <summary>Enemies within range hear the noise; inside the closed ship the range is halved.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        foreach (var e in SpawnedEnemies)
            if (e != null && Vector3.Distance(e.transform.position, noisePosition) <= noiseRange)
                e.noisesHeard++;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    internal int noisesHeard;

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null) =>
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;

    private void Update()
    {
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true, isHeld, isPocketed, deactivated;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
}

public class NoisemakerProp : GrabbableObject
{
    public AudioClip[] noiseSFX;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
}

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked = true, isPickingLock;
    /// <summary>
    /// This changes only this game's flag, unlike the game's method, which passes the unlock
    /// through the server to every client.
    /// </summary>
    public void UnlockDoorSyncWithServer() => isLocked = false;
}

/// <summary>A big door (opened or closed from the terminal), else a turret the terminal disables for a while.</summary>
public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, inCooldown;
    internal bool isDoorOpen;
    private float _cooldownLeft;

    public void CallFunctionFromTerminal()
    {
        if (inCooldown) return;
        if (isBigDoor) isDoorOpen = !isDoorOpen;
        else
        {
            inCooldown = true;
            _cooldownLeft = 7f;
        }
    }

    private void Update()
    {
        if (inCooldown && (_cooldownLeft -= Time.deltaTime) <= 0f) inCooldown = false;
    }
}

public class Landmine : NetworkBehaviour
{
    public bool mineActivated = true;
    public void ToggleMine(bool enabled) => mineActivated = enabled;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public List<TransformAndName> radarTargets = new();
    public int targetTransformIndex;

    /// <summary>The screen's camera only draws when something keeps it on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (cam != null) cam.enabled = false;
    }

    /// <summary>
    /// callRPC is ignored, so only this game's index moves, where the game sends the change to the
    /// other clients when it is true.
    /// </summary>
    public void SwitchRadarTargetForward(bool callRPC)
    {
        if (radarTargets.Count > 0) targetTransformIndex = (targetTransformIndex + 1) % radarTargets.Count;
    }
}
