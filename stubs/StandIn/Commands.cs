// Stand-in for the player's input and eyes: carries out the typed commands and prints the screen and the world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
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
        /// <summary>Carries out one typed command on this game and returns what it prints.</summary>
        public static string Command(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? line.Trim()[(words[0].Length + 1)..].Trim() : "";
            var p = Local;
            switch (words[0])
            {
                case "press":
                case "hold":
                case "release":
                    // A change waits for the key's changes already queued, one frame each.
                    var key = Enum.Parse<Key>(rest, true);
                    var pending = Keyboard.current.pending;
                    int after = pending.Where(e => e.key == key).Select(e => e.frames + 1).DefaultIfEmpty(0).Max();
                    pending.Add((after, key, words[0] != "release"));
                    if (words[0] == "press") pending.Add((after + 1, key, false));
                    return null;
                case "click":
                    var button = Buttons().FirstOrDefault(b => Plain(b.GetComponentInChildren<TextMeshProUGUI>()?.text ?? "").StartsWith(rest, StringComparison.OrdinalIgnoreCase));
                    if (button == null) return $"{_player}: no button \"{rest}\" shown";
                    // The listeners run at once, with no check that the button is interactable,
                    // whereas a real pointer click in Unity's UI fires onClick only on an active,
                    // interactable button.
                    button.onClick.Invoke();
                    return null;
                case "chat":
                    _chatText = rest;
                    _chatStage = 1;
                    return null;
                case "scroll":
                    p?.Scroll(rest == "down");
                    return null;
                case "look" when p != null && !p.disableLookInput:
                    p.gameplayCamera.transform.position = p.transform.position + Vector3.up * PlayerControllerB.EyeHeight;
                    var to = Vector(words, 1) - p.gameplayCamera.transform.position;
                    p.gameplayCamera.transform.rotation = Quaternion.LookRotation(to);
                    p.transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z));
                    return null;
                case "goto":
                    p?.TeleportPlayer(Vector(words, 1));
                    return null;
                case "hurt":
                    p?.DamagePlayer(int.Parse(rest));
                    return null;
                case "set":
                    var entry = ConfigFile.Files.SelectMany(f => f.Entries).FirstOrDefault(e =>
                        e.Section.Equals(words[1], StringComparison.OrdinalIgnoreCase) && e.Key.Equals(words[2], StringComparison.OrdinalIgnoreCase));
                    if (entry == null) return $"{_player}: no setting {words[1]} {words[2]}";
                    entry.Text = words[3];
                    return null;
                case "screen": return ScreenDump();
                case "world": return WorldDump();
                case "spawn": return Spawn(words);
                case "land":
                    Round.inShipPhase = Round.hangarDoorsClosed = false;
                    Round.shipHasLanded = true;
                    return null;
                case "orbit":
                    Round.inShipPhase = Round.hangarDoorsClosed = true;
                    Round.shipHasLanded = false;
                    return null;
                case "doors":
                    Round.hangarDoorsClosed = rest == "closed";
                    return null;
            }
            return $"{_player}: cannot {line}";
        }

        private static Vector3 Vector(string[] words, int at) => new(F(words[at]), F(words[at + 1]), F(words[at + 2]));
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static string Spawn(string[] words)
        {
            var go = new GameObject(words[2]);
            go.transform.position = Vector(words, 3);
            switch (words[1])
            {
                case "enemy": RoundManager.Instance.SpawnedEnemies.Add(go.AddComponent<EnemyAI>()); break;
                case "door": go.AddComponent<DoorLock>(); break;
                case "bigdoor": go.AddComponent<TerminalAccessibleObject>().isBigDoor = true; break;
                case "mine": go.AddComponent<Landmine>(); break;
                case "turret": go.AddComponent<TerminalAccessibleObject>(); break;
                case "item":
                    go.AddComponent<GrabbableObject>().itemProperties = new Item
                    {
                        itemName = words[2],
                        weight = words.Length > 6 ? F(words[6]) : 0f,
                        twoHanded = words.Contains("twohanded")
                    };
                    go.AddComponent<NetworkObject>();
                    break;
                default:
                    UnityEngine.Object.Destroy(go);
                    return $"{_player}: cannot spawn {words[1]}";
            }
            return null;
        }

        // ---------------------------------------------------------------- what the player sees

        private static IEnumerable<Transform> Canvases() =>
            UnityEngine.Object.Scene.Where(g => g.transform.parent == null && g.activeInHierarchy && g.GetComponent<Canvas>() != null).Select(g => g.transform);

        private static IEnumerable<Button> Buttons() => Canvases().SelectMany(Descendants).Select(t => t.GetComponent<Button>()).Where(b => b != null);

        private static IEnumerable<Transform> Descendants(Transform t) =>
            t.gameObject.activeSelf ? new[] { t }.Concat(t.children.SelectMany(Descendants)) : Enumerable.Empty<Transform>();

        private static string Plain(string richText) => Regex.Replace(richText, "<[^>]*>", "");
        private static string Flat(string text) => text.Trim().Replace("\n", " / ");

        private static string ScreenDump()
        {
            var sb = new StringBuilder($"== {_player} screen ==\n");
            var p = Local;
            var hud = HUDManager.Instance;
            if (p != null)
            {
                sb.Append($"health: {p.health}{(p.isPlayerDead ? " (dead)" : "")}\n");
                sb.Append($"stamina: {p.sprintMeter * 100f:0}%{(p.isExhausted ? " (exhausted)" : "")}\n");
                var held = p.currentlyHeldObjectServer;
                sb.Append($"held: {(held != null ? held.itemProperties.itemName + (p.twoHanded ? " (two-handed)" : "") : "nothing")}\n");
                for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
                {
                    var frame = hud.itemSlotIconFrames[i];
                    if (!frame.gameObject.activeInHierarchy) continue;
                    var item = i < p.ItemSlots.Length ? p.ItemSlots[i] : null;
                    sb.Append($"slot {i + 1} at {((RectTransform)frame.transform).anchoredPosition}: {(item != null ? item.itemProperties.itemName : "free")}{(i == p.currentItemSlot ? " <" : "")}\n");
                }
            }
            foreach (var t in Canvases().SelectMany(Descendants))
            {
                if (!t.gameObject.activeInHierarchy || t.GetComponentInParent<Button>() is { } owner && owner.transform != t) continue;
                if (t.GetComponent<Button>() != null)
                    sb.Append("button: " + string.Join(" | ", Descendants(t).Select(d => d.GetComponent<TextMeshProUGUI>()).Where(x => x != null && x.text != "").Select(x => Flat(x.text))) + "\n");
                else if (t.GetComponent<TextMeshProUGUI>() is { } text && text.text.Trim() != "")
                    sb.Append("text: " + Flat(text.text) + "\n");
                else if (t.GetComponent<Image>() != null && t is RectTransform r && r.anchorMin.x == 0 && r.anchorMin.y == 0 && r.anchorMax.y == 1 && t.parent.GetComponent<Image>() != null)
                    sb.Append($"bar: {r.anchorMax.x * 100f:0}%\n");
                else if (t.GetComponent<RawImage>() is { texture: { } tex })
                {
                    var cam = UnityEngine.Object.FindObjectsOfType<ManualCameraRenderer>().FirstOrDefault(m => m.cam.targetTexture == tex);
                    sb.Append($"screen: {tex.name}, camera {(cam != null && cam.cam.enabled ? "on" : "off")}\n");
                }
            }
            foreach (var other in Round.allPlayerScripts.Where(o => o != p && (o.isPlayerControlled || o.isPlayerDead)))
                sb.Append($"tag {other.playerUsername}: {Flat(other.usernameBillboardText.text)}\n");
            foreach (var tip in hud.tips) sb.Append("tip: " + Flat(tip) + "\n");
            foreach (var chat in hud.chat) sb.Append("chat: " + chat + "\n");
            foreach (var sound in AudioSource.Heard) sb.Append("sound: " + sound + "\n");
            hud.tips.Clear();
            hud.chat.Clear();
            AudioSource.Heard.Clear();
            sb.Append($"cursor: {(Cursor.lockState == CursorLockMode.None ? "free" : "locked")}\n");
            return sb.ToString().TrimEnd();
        }

        private static string WorldDump()
        {
            var s = Round;
            var sb = new StringBuilder($"== {_player} world ==\n");
            sb.Append($"round: {(s.inShipPhase ? "orbit" : s.shipHasLanded ? "landed" : "leaving")}, doors {(s.hangarDoorsClosed ? "closed" : "open")}, living {s.livingPlayers}\n");
            foreach (var p in s.allPlayerScripts.Where(o => o.isPlayerControlled || o.isPlayerDead))
                sb.Append($"player {p.playerUsername} at {p.transform.position}: {(p.isPlayerDead ? "dead" : p.health + " HP")}{(p.isInHangarShipRoom ? ", in the ship" : "")}\n");
            foreach (var go in UnityEngine.Object.Scene.Where(g => g.activeInHierarchy))
            {
                string at = $"{go.name} at {go.transform.position}";
                if (go.GetComponent<EnemyAI>() is { } e)
                    sb.Append($"enemy {at}: {(e.stunNormalizedTimer > 0f ? $"stunned {e.stunNormalizedTimer:0.0}s" : "not stunned")}, heard {e.noisesHeard} noise(s)\n");
                else if (go.GetComponent<DoorLock>() is { } d)
                    sb.Append($"door {at}: {(d.isLocked ? "locked" : "unlocked")}\n");
                else if (go.GetComponent<TerminalAccessibleObject>() is { } t)
                    sb.Append(t.isBigDoor ? $"bigdoor {at}: {(t.isDoorOpen ? "open" : "closed")}\n" : $"turret {at}: {(t.inCooldown ? "disabled" : "active")}\n");
                else if (go.GetComponent<Landmine>() is { } m)
                    sb.Append($"mine {at}: {(m.mineActivated ? "armed" : "disarmed")}\n");
                else if (go.GetComponent<RagdollGrabbableObject>() is { } body)
                    sb.Append($"body of {body.ragdoll.playerScript.playerUsername} at {go.transform.position}: {(body.isHeld ? "held by " + body.playerHeldBy.playerUsername : "on the ground")}\n");
                else if (go.GetComponent<GrabbableObject>() is { } item)
                    sb.Append($"item {at}: {(item.isHeld ? "held by " + item.playerHeldBy.playerUsername : "on the ground")}\n");
            }
            return sb.ToString().TrimEnd();
        }
    }
}
