/*
 * Draws the mod's HUD on its own screen-space overlay canvas: class name, ability status with a
 * progress bar, a team list, the technician tablet view and a clickable class menu. Nothing is
 * created until the first Tick that finds HUDManager.Instance. After that, each Tick refreshes the
 * labels, rebuilds the team list at most every half second, shows or hides the tablet and keeps
 * the menu in sync. All widgets sit in static fields that Build fills once. Opening the menu frees
 * the cursor and blocks look, move and interact.
 */
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModClasses;

/// <summary>Le HUD et le menu des classes, construits en UGUI sur un canvas en surimpression.</summary>
internal static class Overlay
{
    /// <summary>
    /// Stays null until Build runs with a HUDManager present; Tick retries the build on each call
    /// until then.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Borrowed from the first TextMeshProUGUI under the HUD container so overlay text matches the
    /// game; when none is found, Text keeps the TMP default font.
    /// </summary>
    private static TMP_FontAsset _font;
    /// <summary>
    /// BuildMenu fills this with one tuple per selectable class, in display order, and TickMenu
    /// reads it to recolour each card and update its count line.
    /// </summary>
    private static readonly List<(PlayerClass cls, Image card, TextMeshProUGUI count)> Cards = new();

    // ---------------------------------------------------------------- public API

    /// <summary>Vrai quand le menu de choix de classe est ouvert.</summary>
    public static bool MenuOpen => _menu != null && _menu.activeSelf;

    /// <summary>La caméra affichée sur la tablette du technicien, selon la vue choisie.</summary>
    public static ManualCameraRenderer TabletScreen
    {
        // Maps the current tablet view to one of StartOfRound's three camera renderers. Any other
        // view gives null, which hides the tablet panel and leaves MapCameraPatch with nothing to
        // force on.
        get
        {
            var s = StartOfRound.Instance;
            if (s == null)
                return null;
            return ClassController.Tablet switch
            {
                TabletView.Radar => s.mapScreen,
                TabletView.Exterieur => s.securityCameraScreen,
                TabletView.Interieur => s.insideCameraScreen,
                _ => null
            };
        }
    }

    public static void Tick(PlayerControllerB p, PlayerClass c)
    {
        if (_root == null)
            Build();
        // Build returns early when the HUD is not ready, so this second check keeps the still-null
        // widgets from being used.
        if (_root == null)
            return;

        _classLabel.text = c == PlayerClass.Aucune
            ? $"<size=70%>[{Settings.MenuKey.Value}] choisir une classe</size>"
            : "<color=#" + ClassInfo.Hex(c) + ">" + ClassInfo.DisplayName(c) + "</color>";

        ClassController.GetStatus(p, c, out string status, out float frac);
        // Dead players keep the class label but lose the status text and the bar.
        _statusLabel.text = p.isPlayerDead ? "" : status;

        // A negative fraction from GetStatus means there is no gauge to show, so the bar is
        // hidden.
        _bar.SetActive(frac >= 0f && !p.isPlayerDead);
        // The fill spans from its parent's left edge to anchorMax.x, so 0.25 fills 60 of the bar's
        // 240 units; values above 1 are clamped to a full bar.
        if (frac >= 0f)
            _barFill.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);

        // _nextListUpdate starts at zero, so the first Tick fills the list at once; later rebuilds
        // come every 0.5 seconds.
        if (Time.time >= _nextListUpdate)
        {
            _nextListUpdate = Time.time + 0.5f;
            UpdatePlayerList();
        }
        TickTablet();
        TickMenu(p);
    }

    // ---------------------------------------------------------------- liste des joueurs

    private static float _nextListUpdate;

    private static void UpdatePlayerList()
    {
        var s = StartOfRound.Instance;
        if (!Settings.ShowPlayerList.Value || s == null)
        {
            _playerList.text = "";
            return;
        }
        // Only a medic's list carries everyone's health.
        bool seesHealth = ClassManager.Get(ClassManager.LocalPlayer) == PlayerClass.Medecin;
        var sb = new StringBuilder("<size=80%><color=#FF8C33>ÉQUIPE</color></size>\n");
        foreach (var p in s.allPlayerScripts)
        {
            // Skips empty entries and player objects not in use, but keeps dead players, who are
            // shown struck through in grey.
            if (p == null || (!p.isPlayerControlled && !p.isPlayerDead))
                continue;
            PlayerClass cls = ClassManager.Get(p);
            string classText = cls == PlayerClass.Aucune
                ? "<color=#888888>sans classe</color>"
                : "<color=#" + ClassInfo.Hex(cls) + ">" + ClassInfo.DisplayName(cls) + "</color>";
            string name = p.isPlayerDead ? "<color=#777777><s>" + p.playerUsername + "</s></color>" : p.playerUsername;
            if (ClassManager.IsLocal(p))
                name = "<b>" + name + "</b>";
            sb.Append(name).Append("  ").Append(classText);
            if (seesHealth)
                sb.Append("  ").Append(HealthText(p));
            sb.Append('\n');
        }
        _playerList.text = sb.ToString();
    }

    /// <summary>
    /// Dead players read "mort". Otherwise health of 60 or more is green, 25 to 59 is yellow and
    /// lower is red, so 30 shows as yellow "30 PV".
    /// </summary>
    public static string HealthText(PlayerControllerB p)
    {
        if (p.isPlayerDead)
            return "<color=#777777>mort</color>";
        int hp = ClassManager.GetHealth(p);
        string col = hp >= 60 ? "5CFF6E" : hp >= 25 ? "FFD23F" : "FF4F4F";
        return $"<color=#{col}>{hp} PV</color>";
    }

    // ---------------------------------------------------------------- tablette

    private static void TickTablet()
    {
        ManualCameraRenderer cam = TabletScreen;
        bool show = cam != null && cam.cam != null;
        // The panel is toggled only when the wanted state differs from the current one.
        if (_tablet.activeSelf != show)
            _tablet.SetActive(show);
        if (!show)
            return;

        // Reassigned each tick, so switching views picks up the other camera's render texture with
        // no extra bookkeeping.
        _screen.texture = cam.cam.targetTexture;
        string view = ClassController.Tablet switch
        {
            TabletView.Radar => "RADAR : " + RadarTargetName(cam),
            TabletView.Exterieur => "CAMÉRA EXTÉRIEURE",
            _ => "CAMÉRA INTÉRIEURE"
        };
        string help = ClassController.Tablet == TabletView.Radar
            ? $"[{Settings.AbilityKey.Value}] cible  [{Settings.TabletKey.Value}] vue suivante"
            : $"[{Settings.TabletKey.Value}] vue suivante";
        // The battery fraction is shown as a whole percent: 0.456 prints "46%".
        _tabletLabel.text = $"{view}   <size=65%>{help}   Batterie {ClassController.BatteryFraction * 100f:0}%</size>";
    }

    private static string RadarTargetName(ManualCameraRenderer map)
    {
        // An empty name covers a missing target list or an index outside it.
        if (map.radarTargets == null || map.targetTransformIndex < 0 || map.targetTransformIndex >= map.radarTargets.Count)
            return "";
        return map.radarTargets[map.targetTransformIndex].name;
    }

    // ---------------------------------------------------------------- menu de classe

    public static void ToggleMenu()
    {
        // Does nothing before Build has created the menu.
        if (_menu == null)
            return;
        SetMenu(!_menu.activeSelf, true);
    }

    /// <summary>
    /// Opening and closing both clear the last click error. Passing relockCursor as false leaves
    /// the cursor untouched, which TickMenu does when the game menu or terminal closed the menu.
    /// </summary>
    private static void SetMenu(bool open, bool relockCursor)
    {
        var me = ClassManager.LocalPlayer;
        _menu.SetActive(open);
        _menuError = null;
        // A menu opened while dead stays open; only dying with it open closes it.
        _openedDead = open && me != null && me.isPlayerDead;
        if (me != null)
        {
            // These flags follow the menu state directly, so closing hands look, move and interact
            // back to the player.
            me.disableLookInput = open;
            me.disableMoveInput = open;
            me.disableInteract = open;
        }
        if (open)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else if (relockCursor)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }

    private static string _menuError;
    private static bool _openedDead;

    private static void TickMenu(PlayerControllerB p)
    {
        if (!MenuOpen)
            return;

        // Le menu se ferme si le menu de jeu, le terminal ou le chat s'ouvre, ou si le joueur meurt.
        bool gameMenu = p.quickMenuManager != null && p.quickMenuManager.isMenuOpen;
        // The menu closes when the quick menu, chat or terminal is open, or when the player died
        // after opening it.
        if (gameMenu || (p.isPlayerDead && !_openedDead) || p.isTypingChat || p.inTerminalMenu)
        {
            // The cursor is relocked only when chat or death closed the menu.
            SetMenu(false, !gameMenu && !p.inTerminalMenu);
            return;
        }

        // on garde le curseur libre tant que le menu est ouvert
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        PlayerClass mine = ClassManager.Get(p);
        int max = Settings.MaxPerClass.Value;
        foreach (var (cls, card, count) in Cards)
        {
            // The count adds one on the player's own card, so with taken at 2 and a limit of 3 the
            // chosen card reads "3/3".
            int taken = ClassManager.Count(cls, (int)p.playerClientId);
            bool chosen = cls == mine;
            // Fullness is checked only for cards other than the player's class, so the current
            // class is never marked PLEINE.
            bool full = !chosen && ClassManager.IsFull(cls, (int)p.playerClientId);
            // A limit of zero or below prints a plain head count instead of a ratio.
            string n = max > 0 ? $"{taken + (chosen ? 1 : 0)}/{max}" : $"{taken + (chosen ? 1 : 0)} joueur(s)";
            count.text = chosen ? "<color=#7CFF7C>CHOISIE</color>  " + n : full ? "<color=#FF6060>PLEINE</color>  " + n : n;
            card.color = chosen ? new Color(0.18f, 0.30f, 0.18f, 0.97f)
                      : full ? new Color(0.25f, 0.10f, 0.10f, 0.97f)
                      : new Color(0.12f, 0.12f, 0.12f, 0.97f);
        }
        // Only one message shows at a time. A click error from TryChooseClass wins, then the orbit
        // rule, then the empty-inventory rule.
        string error = _menuError;
        if (error == null && Settings.ChangeOnlyInOrbit.Value && !StartOfRound.Instance.inShipPhase)
            error = "Changement de classe possible seulement en orbite.";
        if (error == null && !ClassManager.InventoryEmpty(p))
            error = "Vide ton inventaire pour changer de classe.";
        _menuFooter.text = (error != null ? "<color=#FF8060>" + error + "</color>\n" : "\n")
                         + $"<size=80%>Clique sur une classe  •  [{Settings.MenuKey.Value}] fermer</size>";
    }

    private static void OnCardClicked(PlayerClass c)
    {
        // On success the menu closes and the cursor relocks. On failure it stays open, and the
        // next TickMenu shows the error in the footer.
        _menuError = ClassController.TryChooseClass(c);
        if (_menuError == null)
            SetMenu(false, true);
    }

    // ---------------------------------------------------------------- construction UGUI

    private static void Build()
    {
        HUDManager hud = HUDManager.Instance;
        if (hud == null)
            return;
        _font = hud.HUDContainer != null ? hud.HUDContainer.GetComponentInChildren<TextMeshProUGUI>(true)?.font : null;

        _root = new GameObject("ModClasses_Overlay");
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; // dessiné par-dessus le reste de l'interface
        // A sorting order of 50 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 50;
        var scaler = _root.AddComponent<CanvasScaler>();
        // Scaling against 1920x1080 with an even width/height blend means every size and offset
        // below is in reference units.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        _root.AddComponent<GraphicRaycaster>();

        // The three parts are built after the canvas so they parent under _root.
        BuildStatus();
        BuildTablet();
        BuildMenu();
    }

    private static TextMeshProUGUI _classLabel, _statusLabel;
    private static GameObject _bar;
    private static RectTransform _barFill;
    private static TextMeshProUGUI _playerList;

    private static void BuildStatus()
    {
        _classLabel = Text(_root.transform, 26, TextAlignmentOptions.BottomLeft);
        // Anchored and pivoted at the bottom-left corner; the bar, status label and class label
        // stack upward at 26, 40 and 64 units from the bottom.
        Place(_classLabel.rectTransform, new Vector2(0, 0), new Vector2(24, 64), new Vector2(600, 40));

        _statusLabel = Text(_root.transform, 18, TextAlignmentOptions.BottomLeft);
        Place(_statusLabel.rectTransform, new Vector2(0, 0), new Vector2(24, 40), new Vector2(700, 28));
        _statusLabel.color = new Color(1, 1, 1, 0.85f);

        _bar = Panel(_root.transform, new Color(0, 0, 0, 0.6f));
        Place((RectTransform)_bar.transform, new Vector2(0, 0), new Vector2(24, 26), new Vector2(240, 8));
        // The fill starts with zero width, and Tick resizes it.
        _barFill = (RectTransform)Panel(_bar.transform, new Color(1f, 0.55f, 0.2f, 0.95f)).transform;
        _barFill.anchorMin = Vector2.zero;
        _barFill.anchorMax = new Vector2(0, 1);
        _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
        // Hidden until Tick sees a non-negative fraction.
        _bar.SetActive(false);

        _playerList = Text(_root.transform, 18, TextAlignmentOptions.TopRight);
        // Anchored top-right, so the negative offsets move the list inward from that corner.
        Place(_playerList.rectTransform, new Vector2(1, 1), new Vector2(-24, -24), new Vector2(420, 400));
        _playerList.color = new Color(1, 1, 1, 0.9f);
    }

    private static GameObject _tablet;
    private static RawImage _screen;
    private static TextMeshProUGUI _tabletLabel;

    private static void BuildTablet()
    {
        _tablet = Panel(_root.transform, new Color(0.08f, 0.08f, 0.08f, 0.95f));
        var r = (RectTransform)_tablet.transform;
        // Pivot and anchors share the right-middle point, so the panel sits 40 units in from the
        // right edge and 40 above centre.
        r.pivot = r.anchorMax = r.anchorMin = new Vector2(1f, 0.5f);
        r.anchoredPosition = new Vector2(-40, 40);
        r.sizeDelta = new Vector2(680, 600);

        var screenObj = new GameObject("Screen", typeof(RectTransform), typeof(RawImage));
        screenObj.transform.SetParent(_tablet.transform, false);
        var sr = (RectTransform)screenObj.transform;
        sr.anchorMin = Vector2.zero;
        sr.anchorMax = Vector2.one;
        sr.offsetMin = new Vector2(16, 16);
        // The camera feed is inset 16 units on three sides and 56 from the top, which leaves a
        // band for the label.
        sr.offsetMax = new Vector2(-16, -56);
        _screen = screenObj.GetComponent<RawImage>();

        _tabletLabel = Text(_tablet.transform, 22, TextAlignmentOptions.MidlineLeft);
        var tl = _tabletLabel.rectTransform;
        tl.anchorMin = new Vector2(0, 1);
        tl.anchorMax = new Vector2(1, 1);
        tl.pivot = new Vector2(0.5f, 1);
        tl.offsetMin = new Vector2(20, -52);
        tl.offsetMax = new Vector2(-20, -8);
        _tabletLabel.color = new Color(0.4f, 1f, 0.4f);

        // Hidden until TickTablet finds a camera.
        _tablet.SetActive(false);
    }

    private static GameObject _menu;
    private static TextMeshProUGUI _menuFooter;

    private static void BuildMenu()
    {
        // Cleared first so a rebuild starts from an empty list.
        Cards.Clear();
        _menu = Panel(_root.transform, new Color(0.03f, 0.03f, 0.03f, 0.92f));
        var mr = (RectTransform)_menu.transform;
        mr.pivot = mr.anchorMax = mr.anchorMin = new Vector2(0.5f, 0.5f);
        mr.sizeDelta = new Vector2(1240, 600);

        var title = Text(_menu.transform, 40, TextAlignmentOptions.Center);
        title.text = "CHOISIS TA CLASSE";
        title.color = new Color(1f, 0.55f, 0.2f);
        var tr = title.rectTransform;
        tr.anchorMin = new Vector2(0, 1);
        tr.anchorMax = new Vector2(1, 1);
        tr.pivot = new Vector2(0.5f, 1);
        tr.anchoredPosition = new Vector2(0, -16);
        tr.sizeDelta = new Vector2(0, 56);

        // Cards are 228 wide with 12 between them, centred on the menu. With five classes the row
        // is 1188 wide and the card centres run -480, -240, 0, 240 and 480.
        float totalW = ClassInfo.Selectable.Length * 228 + (ClassInfo.Selectable.Length - 1) * 12;
        float x = -totalW / 2f + 114;
        foreach (var cls in ClassInfo.Selectable)
        {
            var card = Panel(_menu.transform, new Color(0.12f, 0.12f, 0.12f, 0.97f));
            var ct = (RectTransform)card.transform;
            ct.pivot = ct.anchorMax = ct.anchorMin = new Vector2(0.5f, 0.5f);
            ct.sizeDelta = new Vector2(228, 420);
            ct.anchoredPosition = new Vector2(x, 6);
            var image = card.GetComponent<Image>();

            var button = card.AddComponent<Button>();
            button.targetGraphic = image;
            // cls is a fresh variable on each foreach pass, so each listener keeps its own class.
            button.onClick.AddListener(() => OnCardClicked(cls));

            var bar = Panel(card.transform, ClassInfo.Color(cls));
            var br = (RectTransform)bar.transform;
            br.anchorMin = new Vector2(0, 1);
            br.anchorMax = new Vector2(1, 1);
            br.pivot = new Vector2(0.5f, 1);
            br.sizeDelta = new Vector2(0, 6);
            // The colour strip ignores raycasts, so clicks on it reach the card's button.
            bar.GetComponent<Image>().raycastTarget = false;

            var name = Text(card.transform, 28, TextAlignmentOptions.Center);
            name.text = ClassInfo.DisplayName(cls);
            name.color = ClassInfo.Color(cls);
            var nr = name.rectTransform;
            nr.anchorMin = new Vector2(0, 1);
            nr.anchorMax = new Vector2(1, 1);
            nr.offsetMin = new Vector2(10, -60);
            nr.offsetMax = new Vector2(-10, -14);

            var desc = Text(card.transform, 17, TextAlignmentOptions.TopLeft);
            desc.text = ClassInfo.Description(cls);
            desc.enableWordWrapping = true;
            Stretch(desc.rectTransform, 14, 50, -14, -70);

            var count = Text(card.transform, 18, TextAlignmentOptions.Center);
            var cr = count.rectTransform;
            cr.anchorMin = new Vector2(0, 0);
            cr.anchorMax = new Vector2(1, 0);
            cr.offsetMin = new Vector2(10, 12);
            cr.offsetMax = new Vector2(-10, 44);

            // Keeps the card image and count label so TickMenu can update them.
            Cards.Add((cls, image, count));
            x += 240;
        }

        _menuFooter = Text(_menu.transform, 20, TextAlignmentOptions.Center);
        var fr = _menuFooter.rectTransform;
        fr.anchorMin = new Vector2(0, 0);
        fr.anchorMax = new Vector2(1, 0);
        fr.pivot = new Vector2(0.5f, 0);
        fr.anchoredPosition = new Vector2(0, 14);
        fr.sizeDelta = new Vector2(0, 60);

        // Hidden until ToggleMenu opens it.
        _menu.SetActive(false);
    }

    // ---------------------------------------------------------------- helpers UGUI

    private static GameObject Panel(Transform parent, Color color)
    {
        var go = new GameObject("Panel", typeof(RectTransform), typeof(Image));
        // With worldPositionStays false, the new object keeps its local layout values instead of
        // having them recomputed for the parent.
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = color;
        return go;
    }

    private static TextMeshProUGUI Text(Transform parent, float size, TextAlignmentOptions align)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (_font != null)
            t.font = _font;
        t.fontSize = size;
        t.alignment = align;
        t.enableWordWrapping = false;
        // Labels never catch raycasts, so text on a card does not block its button. Wrapping is
        // off by default, and the card description turns it back on.
        t.raycastTarget = false;
        return t;
    }

    private static void Place(RectTransform r, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        // One point serves as both anchors and pivot, so pos is an offset from that point and size
        // is absolute.
        r.anchorMin = r.anchorMax = r.pivot = anchor;
        r.anchoredPosition = pos;
        r.sizeDelta = size;
    }

    /// <summary>
    /// Stretches the rect to its parent with fixed insets; right and top are passed negative to
    /// move those edges inward.
    /// </summary>
    private static void Stretch(RectTransform r, float left, float bottom, float right, float top)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(left, bottom);
        r.offsetMax = new Vector2(right, top);
    }
}
