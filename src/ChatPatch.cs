/*
 * Intercepts submitted chat lines that start with "class" or "classe" after any leading '/' or
 * '!'. It clears the field and runs the command locally, so the line is not sent as chat.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace ModClasses;

/// <summary>Commandes dans le chat vanilla : /class, /classe.</summary>
[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
internal static class ChatPatch
{
    private static void Prefix(HUDManager __instance)
    {
        string raw = __instance.chatTextField.text?.Trim() ?? "";
        string lower = raw.ToLowerInvariant().TrimStart('/', '!');
        string arg;
        // "classe" is tested before "class" because "class" is its prefix; in the other order
        // "/classe tank" would leave "e tank" as the argument.
        if (lower.StartsWith("classe"))
            arg = raw.TrimStart('/', '!').Substring(6);
        else if (lower.StartsWith("class"))
            arg = raw.TrimStart('/', '!').Substring(5);
        else
            return;

        // This prefix runs before the vanilla submit, so the original handler then finds an empty
        // field.
        __instance.chatTextField.text = "";
        HandleCommand(arg.Trim());
    }

    private static void HandleCommand(string arg)
    {
        var me = ClassManager.LocalPlayer;
        if (me == null)
            return;

        if (string.IsNullOrEmpty(arg))
        {
            Tip("Classe actuelle : " + ClassInfo.DisplayName(ClassManager.Get(me)),
                $"[{Settings.MenuKey.Value}] menu des classes, ou /classe tank | speedrunner | medecin | technicien | mule | aucune");
            return;
        }
        // A failed parse and a non-null error from TryChooseClass both end in a tip.
        if (!ClassInfo.TryParse(arg, out PlayerClass chosen))
        {
            Tip("Classe inconnue", "tank, speedrunner, medecin, technicien, mule, aucune");
            return;
        }
        string error = ClassController.TryChooseClass(chosen);
        if (error != null)
            Tip("Impossible", error);
    }

    private static void Tip(string header, string body) => HUDManager.Instance.DisplayTip(header, body, false, false, "");
}
