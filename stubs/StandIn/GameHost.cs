// Stand-in for the game executable's inside: the scene, the frame loop, the game's own sync and the input the typed commands give.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace StandIn
{
    public static partial class GameHost
    {
        /// <summary>Target of a game message meant for every other game.</summary>
        public const ulong Everyone = ulong.MaxValue;
        private static string _player;
        private static TextWriter _out;
        private static readonly List<(ulong from, string name, byte[] data)> Incoming = new();
        private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new();
        private static string _chatText;
        private static int _chatStage;

        private static StartOfRound Round => StartOfRound.Instance;
        private static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
        private static NetworkManager NM => NetworkManager.Singleton;

        /// <summary>Builds this game's scene, then the loader starts the plug-ins of its folder.</summary>
        public static void Boot(string player, string folder, TextWriter output)
        {
            _player = player;
            _out = ManualLogSource.Output = output;
            Paths.PluginPath = Path.Combine(folder, "plugins");
            Paths.ConfigPath = Path.Combine(folder, "config");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            BuildScene();
            Chainloader.Start();
        }

        public static void Host()
        {
            NetworkManager.Singleton = new NetworkManager { IsServer = true };
            NM.ConnectedClientsIds.Add(0);
            TakeSlot(0, _player, 0);
            Connect(0);
        }

        public static void Join(ulong clientId)
        {
            NetworkManager.Singleton = new NetworkManager();
            NM.ConnectedClientsIds.Add(clientId);
            Send(NetworkManager.ServerClientId, "__hello", w => w.Write(_player));
        }

        /// <summary>The host's side of a player leaving: his slot is freed on every game.</summary>
        public static void Disconnect(ulong clientId)
        {
            if (!Round.ClientPlayerList.TryGetValue(clientId, out int slot)) return;
            Round.OnPlayerDC(slot, clientId);
            Broadcast("__left", w => { w.Write(slot); w.Write(clientId); });
        }

        public static void Receive(ulong from, string name, byte[] data) => Incoming.Add((from, name, data));

        public static List<(ulong to, string name, byte[] data)> TakeOutgoing()
        {
            var list = CustomMessagingManager.Outgoing.ToList();
            CustomMessagingManager.Outgoing.Clear();
            return list;
        }

        /// <summary>One frame of 1/30 s: input edges, messages, every Update, coroutines, then the game's own sync.</summary>
        public static void Frame()
        {
            // Time advances by the fixed deltaTime of 1/30 s per frame, unlike Unity, where
            // deltaTime is the measured length of the last frame.
            Time.time += Time.deltaTime;
            Keyboard.current.BeginFrame();
            var messages = Incoming.ToList();
            Incoming.Clear();
            foreach (var (from, name, data) in messages)
            {
                if (name.StartsWith("__")) Guard(() => OnGameMessage(from, name, new BinaryReader(new MemoryStream(data))));
                else if (NM != null && NM.CustomMessagingManager.handlers.TryGetValue(name, out var handler))
                    Guard(() => handler(from, new FastBufferReader(data)));
            }
            TickChat();

            // Only Update is invoked in the frame loop. Unity also runs Start before a behaviour's
            // first Update, plus LateUpdate and FixedUpdate; none of these run here.
            foreach (var go in UnityEngine.Object.Scene.ToList())
                foreach (var c in go.components.ToList())
                    if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed && go.activeInHierarchy && UpdateOf(mb.GetType()) is { } update)
                        Guard(() => update.Invoke(mb, null));

            foreach (var co in MonoBehaviour.Running.ToList())
                if (Time.time >= co.resumeAt && !Guard(() => MonoBehaviour.Step(co)))
                    MonoBehaviour.Running.Remove(co);

            SendState();
        }

        /// <summary>An exception in game code is logged and the frame goes on, as in the engine.</summary>
        private static bool Guard(Func<bool> action)
        {
            try { return action(); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: { } i } ? i : e;
                _out.WriteLine($"[Error  :   Unity] {inner}");
                return false;
            }
        }

        private static void Guard(Action action) => Guard(() => { action(); return true; });

        private static MethodInfo UpdateOf(Type type)
        {
            if (UpdateMethods.TryGetValue(type, out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return UpdateMethods[type] = m;
        }

        // ---------------------------------------------------------------- the scene

        private static void BuildScene()
        {
            var systems = new GameObject("Systems", typeof(GameNetworkManager), typeof(RoundManager), typeof(SoundManager));
            var quickMenu = systems.AddComponent<QuickMenuManager>();
            var round = new GameObject("StartOfRound", typeof(StartOfRound)).GetComponent<StartOfRound>();
            round.allPlayerScripts = new PlayerControllerB[4];
            round.allPlayerObjects = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var go = new GameObject(i == 0 ? "Player" : $"Player ({i})", typeof(NetworkObject), typeof(CharacterController), typeof(AudioSource), typeof(SkinnedMeshRenderer));
                var p = go.AddComponent<PlayerControllerB>();
                p.playerClientId = (ulong)i;
                p.playerUsername = "Player #" + i;
                p.thisController = go.GetComponent<CharacterController>();
                p.movementAudio = p.statusEffectAudio = go.GetComponent<AudioSource>();
                p.thisPlayerModelArms = go.GetComponent<SkinnedMeshRenderer>();
                p.quickMenuManager = quickMenu;
                p.gameplayCamera = Child(go, "Camera", typeof(Camera)).GetComponent<Camera>();
                p.usernameBillboardText = Child(go, "Billboard", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                p.usernameBillboardText.text = p.playerUsername;
                go.transform.position = SpawnPoint(i);
                round.allPlayerScripts[i] = p;
                round.allPlayerObjects[i] = go;
            }
            round.mapScreen = Screen("MapScreen", "MapTexture");
            round.securityCameraScreen = Screen("ShipCameraScreen", "ShipCameraTexture");
            round.insideCameraScreen = Screen("InsideCameraScreen", "InsideCameraTexture");

            var airhorn = new GameObject("Airhorn");
            airhorn.SetActive(false);
            airhorn.AddComponent<NoisemakerProp>().noiseSFX = new[] { new AudioClip { name = "airhorn" } };
            round.allItemsList.itemsList.Add(new Item { itemName = "Airhorn", spawnPrefab = airhorn });

            var hud = new GameObject("HUD", typeof(HUDManager), typeof(TMP_InputField), typeof(AudioLowPassFilter)).GetComponent<HUDManager>();
            hud.chatTextField = hud.GetComponent<TMP_InputField>();
            hud.audioListenerLowPass = hud.GetComponent<AudioLowPassFilter>();
            hud.gasHelmetAnimator = hud.gameObject.AddComponent<Animator>();
            hud.gameOverAnimator = hud.gasHelmetAnimator;
            hud.HUDContainer = Child(hud.gameObject, "HUDContainer", typeof(TextMeshProUGUI));
            hud.HUDContainer.GetComponent<TextMeshProUGUI>().font = new TMP_FontAsset { name = "HUDFont" };
            var inventory = Child(hud.gameObject, "Inventory", typeof(RectTransform));
            var sprite = new Sprite { name = "SlotFrame" };
            hud.itemSlotIconFrames = new Image[4];
            hud.itemSlotIcons = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                var frame = Child(inventory, "Slot" + i, typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)frame.transform;
                rt.anchoredPosition = new Vector2(-90 + 60 * i, 40);
                rt.sizeDelta = new Vector2(40, 40);
                hud.itemSlotIconFrames[i] = frame.GetComponent<Image>();
                hud.itemSlotIconFrames[i].sprite = sprite;
                hud.itemSlotIcons[i] = Child(frame, "Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                hud.itemSlotIcons[i].enabled = false;
            }
        }

        private static GameObject Child(GameObject parent, string name, params Type[] types)
        {
            var go = new GameObject(name, types);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static ManualCameraRenderer Screen(string name, string texture)
        {
            var go = new GameObject(name, typeof(ManualCameraRenderer));
            var screen = go.GetComponent<ManualCameraRenderer>();
            screen.cam = Child(go, name + "Camera", typeof(Camera)).GetComponent<Camera>();
            screen.cam.targetTexture = new RenderTexture { name = texture };
            screen.cam.enabled = false;
            return screen;
        }

        private static Vector3 SpawnPoint(int slot) => new(-3f + 2f * slot, 0f, 0f);

        /// <summary>The map's radar targets are the players in the game.</summary>
        internal static void RefreshRadar()
        {
            var map = Round.mapScreen;
            map.radarTargets = Round.allPlayerScripts.Where(p => p.isPlayerControlled || p.isPlayerDead)
                .Select(p => new TransformAndName { transform = p.transform, name = p.playerUsername }).ToList();
            if (map.targetTransformIndex >= map.radarTargets.Count) map.targetTransformIndex = 0;
        }

        // ---------------------------------------------------------------- the game's own sync

        private static void TakeSlot(int slot, string name, ulong clientId)
        {
            var p = Round.allPlayerScripts[slot];
            p.isPlayerControlled = true;
            p.isPlayerDead = false;
            p.playerUsername = p.usernameBillboardText.text = name;
            p.actualClientId = clientId;
            p.transform.position = SpawnPoint(slot);
            Round.ClientPlayerList[clientId] = slot;
            RefreshRadar();
        }

        private static void Connect(int slot)
        {
            var p = Round.allPlayerScripts[slot];
            p.isLocalOwner = true;
            GameNetworkManager.Instance.localPlayerController = p;
            Round.Start();
            p.ConnectClientToPlayerObject();
        }

        internal static void Write(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static void Write(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static Quaternion ReadRotation(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private static void Send(ulong to, string name, Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream)) write(w);
            CustomMessagingManager.Outgoing.Add((to, name, stream.ToArray()));
        }

        internal static void Broadcast(string name, Action<BinaryWriter> write) => Send(Everyone, name, write);

        /// <summary>Each owner's player state to every game, and the host's round state to the clients.</summary>
        private static void SendState()
        {
            var p = Local;
            if (p != null && p.isPlayerControlled && !p.isPlayerDead)
                Broadcast("__state", w =>
                {
                    w.Write((int)p.playerClientId);
                    Write(w, p.transform.position);
                    Write(w, p.transform.rotation);
                    Write(w, p.gameplayCamera.transform.rotation);
                });
            if (NM != null && NM.IsServer)
                Broadcast("__round", w =>
                {
                    var s = Round;
                    foreach (var b in new[] { s.inShipPhase, s.shipHasLanded, s.shipIsLeaving, s.hangarDoorsClosed, s.allPlayersDead }) w.Write(b);
                    w.Write(s.livingPlayers);
                    w.Write(s.connectedPlayersAmount);
                });
        }

        private static void OnGameMessage(ulong from, string name, BinaryReader r)
        {
            var players = Round.allPlayerScripts;
            switch (name)
            {
                case "__hello" when NM.IsServer:
                    var free = players.FirstOrDefault(p => !p.isPlayerControlled && !p.isPlayerDead);
                    if (free == null) return;
                    int slot = (int)free.playerClientId;
                    string joiner = r.ReadString();
                    TakeSlot(slot, joiner, from);
                    NM.ConnectedClientsIds.Add(from);
                    Round.connectedPlayersAmount = NM.ConnectedClientsIds.Count - 1;
                    Round.livingPlayers++;
                    var inGame = players.Where(p => p.isPlayerControlled || p.isPlayerDead).ToList();
                    Send(from, "__welcome", w =>
                    {
                        w.Write(slot);
                        w.Write(inGame.Count);
                        foreach (var p in inGame) { w.Write((int)p.playerClientId); w.Write(p.playerUsername); w.Write(p.actualClientId); }
                    });
                    foreach (var id in NM.ConnectedClientsIds.Where(id => id != 0 && id != from))
                        Send(id, "__joined", w => { w.Write(slot); w.Write(joiner); w.Write(from); });
                    break;
                case "__welcome":
                    int mine = r.ReadInt32();
                    for (int n = r.ReadInt32(); n > 0; n--) TakeSlot(r.ReadInt32(), r.ReadString(), r.ReadUInt64());
                    Connect(mine);
                    break;
                case "__joined":
                    TakeSlot(r.ReadInt32(), r.ReadString(), r.ReadUInt64());
                    break;
                case "__left":
                    Round.OnPlayerDC(r.ReadInt32(), r.ReadUInt64());
                    break;
                case "__state":
                    var other = players[r.ReadInt32()];
                    if (other == Local) return;
                    other.transform.position = ReadVector(r);
                    other.transform.rotation = ReadRotation(r);
                    other.gameplayCamera.transform.rotation = ReadRotation(r);
                    break;
                case "__died":
                    var dead = players[r.ReadInt32()];
                    if (!dead.isPlayerDead) dead.Die(ReadVector(r));
                    break;
                case "__round" when !NM.IsServer:
                    var s = Round;
                    s.inShipPhase = r.ReadBoolean();
                    s.shipHasLanded = r.ReadBoolean();
                    s.shipIsLeaving = r.ReadBoolean();
                    s.hangarDoorsClosed = r.ReadBoolean();
                    s.allPlayersDead = r.ReadBoolean();
                    s.livingPlayers = r.ReadInt32();
                    s.connectedPlayersAmount = r.ReadInt32();
                    break;
                case "__chat":
                    HUDManager.Instance.chat.Add(r.ReadString());
                    break;
            }
        }

        /// <summary>The chat stays open one frame with its text, then is submitted.</summary>
        private static void TickChat()
        {
            if (_chatStage == 1 && Local != null)
            {
                Local.isTypingChat = true;
                HUDManager.Instance.chatTextField.text = _chatText;
                _chatStage = 2;
            }
            else if (_chatStage == 2)
            {
                _chatStage = 0;
                Guard(() => HUDManager.Instance.SubmitChat_performed());
            }
        }
    }
}
