using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ModClasses
{
    /// <summary>
    /// Agrandit la barre d'inventaire du HUD quand l'inventaire du joueur est plus grand
    /// que la barre d'origine. Les cadres (et, si besoin, les icônes) d'origine sont clonés
    /// et empilés au-dessus de leur slot source, une rangée par page ; seuls les slots
    /// d'indice inférieur à « visible » restent affichés.
    ///
    /// Les clones sont parentés au même conteneur que leur cadre d'origine.
    /// </summary>
    internal static class HudSlots
    {
        /// <summary>
        /// The HUD instance the original arrays were read from.
        /// </summary>
        private static HUDManager? _hud;
        private static List<GameObject> Spawned = new List<GameObject>();
        /// <summary>
        /// The HUD's own arrays are kept so they can be put back. Clones are never used as
        /// templates.
        /// </summary>
        private static Image[]? _origFrames;
        private static Image[]? _origIcons;
        private static int _total = -1;
        private static int _visible = -1;

        public static void Apply(int total, int visible)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;

            if (hud != _hud)
            {
                // Nouveau HUD (démarrage, partie recommencée) : tableaux d'origine à relire.
                _hud = hud;
                _origFrames = hud.itemSlotIconFrames;
                _origIcons = hud.itemSlotIcons;
                // Clones tied to a replaced HUD are dropped from the list without Destroy.
                Spawned.Clear();
                _total = _visible = -1;
            }
            if (_origFrames == null || _origFrames.Length == 0) return;
            // Same sizes: nothing is rebuilt and no clones are recreated.
            if (total == _total && visible == _visible) return;

            _total = total;
            _visible = visible;

            foreach (var go in Spawned)
                if (go != null) Object.Destroy(go);
            Spawned.Clear();

            int original = _origFrames.Length;
            if (total <= original)
            {
                // No extra slots are needed, so the HUD gets its original arrays back.
                hud.itemSlotIconFrames = _origFrames;
                hud.itemSlotIcons = _origIcons;
            }
            else
            {
                var frames = new Image[total];
                var icons = new Image[total];
                System.Array.Copy(_origFrames, frames, original);
                System.Array.Copy(_origIcons, icons, original);

                // Sprite d'un cadre non sélectionné, pour que les slots ajoutés s'affichent comme libres.
                var player = ClassManager.LocalPlayer;
                int currentSlot = player != null ? player.currentItemSlot : 0;
                // Example: with 4 original frames and slot 1 selected, slot 2's sprite is used.
                var template = _origFrames[(currentSlot + 1) % original].sprite;

                for (int n = original; n < total; n++)
                {
                    // Example: with 4 original frames, n = 9 gives base slot 1 and page 2.
                    int baseIndex = n % original;
                    int page = n / original;
                    var source = _origFrames[baseIndex];
                    var sourceIcon = _origIcons[baseIndex];
                    var sourceFrameRT = (RectTransform)source.transform;
                    // delta = (height × |scaleY| + 10) × page. Example: height 40, scale 1, page 2
                    // gives 100 units up.
                    float delta = (sourceFrameRT.rect.height * Mathf.Abs(sourceFrameRT.localScale.y) + 10f) * page;

                    var go = Object.Instantiate(source.gameObject, source.transform.parent);
                    go.name = "ModClasses_Slot" + n;
                    ((RectTransform)go.transform).anchoredPosition = sourceFrameRT.anchoredPosition + new Vector2(0f, delta);
                    Spawned.Add(go);
                    frames[n] = go.GetComponent<Image>();
                    frames[n].sprite = template;

                    Image icon;
                    // An icon inside its frame was already cloned with it, so it is found in the
                    // clone by the same path.
                    if (sourceIcon.transform.IsChildOf(source.transform))
                    {
                        icon = go.transform.Find(RelativePath(source.transform, sourceIcon.transform)).GetComponent<Image>();
                    }
                    else
                    {
                        // Icône hors du cadre : elle est clonée à part pour chaque slot.
                        var goIcon = Object.Instantiate(sourceIcon.gameObject, sourceIcon.transform.parent);
                        ((RectTransform)goIcon.transform).anchoredPosition = ((RectTransform)sourceIcon.transform).anchoredPosition + new Vector2(0f, delta);
                        Spawned.Add(goIcon);
                        icon = goIcon.GetComponent<Image>();
                    }
                    // Added slots start with no icon shown.
                    icon.sprite = null;
                    icon.enabled = false;
                    icons[n] = icon;
                }

                hud.itemSlotIconFrames = frames;
                hud.itemSlotIcons = icons;
            }

            for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
            {
                // Slots at or past "visible" are hidden, original ones included. Icons outside
                // their frame need their own toggle.
                bool active = i < visible;
                hud.itemSlotIconFrames[i].gameObject.SetActive(active);
                if (!hud.itemSlotIcons[i].transform.IsChildOf(hud.itemSlotIconFrames[i].transform))
                    hud.itemSlotIcons[i].gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Path from root (excluded) to child, in Transform.Find form. Example: "Inner/Icon".
        /// </summary>
        private static string RelativePath(Transform root, Transform child)
        {
            string s = child.name;
            for (var t = child.parent; t != null && t != root; t = t.parent)
                s = t.name + "/" + s;
            return s;
        }
    }
}
