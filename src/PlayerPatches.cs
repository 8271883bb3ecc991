/*
 * Harmony patches on PlayerControllerB that apply class rules. The local player's controller runs
 * before and after the game's Update, and slot limits are enforced for every player. Damage is
 * scaled on the owning client, and slot searches and scrolling stay within the class's usable
 * slots. On connection the patch registers networking, requests a sync and asks for the configured
 * default class.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ModClasses;

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class PlayerPatches
{
    private const int UtilitySlot = 50; // Utility Belt: slot réservé à l'utilitaire

    // ------------------------------------------------------------------
    //  cycle du joueur
    // ------------------------------------------------------------------

    [HarmonyPatch("Update"), HarmonyPrefix]
    private static void UpdatePrefix(PlayerControllerB __instance, out float __state)
    {
        // The pre-update sprintMeter travels through __state to the postfix.
        __state = __instance.sprintMeter; // relu après la vraie mécanique, pour tout corriger
        if (ClassManager.IsLocal(__instance))
            ClassController.BeforeUpdate(__instance);
    }

    [HarmonyPatch("Update"), HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance, float __state)
    {
        // Runs for every player, not only the local one.
        ClassManager.EnforceSlots(__instance);
        if (ClassManager.IsLocal(__instance))
            ClassController.AfterUpdate(__instance, __state);
    }

    [HarmonyPatch("ConnectClientToPlayerObject"), HarmonyPostfix]
    private static void ConnectPostfix()
    {
        Net.EnsureRegistered();
        Net.RequestSync();
        if (Settings.DefaultClass.Value != PlayerClass.Aucune)
            Net.RequestClass(Settings.DefaultClass.Value);
    }

    // ------------------------------------------------------------------
    //  dégâts : Tank +20%, dernier souffle
    // ------------------------------------------------------------------

    [HarmonyPatch("DamagePlayer"), HarmonyPrefix]
    private static void DamagePrefix(PlayerControllerB __instance, ref int damageNumber)
    {
        // Skipped on clients that do not own the player, for dead players, and for zero or
        // negative damage.
        if (!__instance.IsOwner || __instance.isPlayerDead || damageNumber <= 0)
            return; // les valeurs de santé locales ne comptent que sur l'owner

        PlayerClass cls = ClassManager.Get(__instance);
        float factor = ClassInfo.DamageMultiplier(cls);
        if (factor != 1f)
            damageNumber = Mathf.Max(1, Mathf.RoundToInt(damageNumber * factor));

        // A tank above 1 health whose hit would be lethal is left at 1 health, but only while
        // LastStandUsed is false, and this sets it. For example, 30 health and 45 damage become 29
        // damage.
        if (cls == PlayerClass.Tank && Settings.TankLastStand.Value && !ClassController.LastStandUsed
            && __instance.health > 1 && __instance.health - damageNumber <= 0)
        {
            damageNumber = __instance.health - 1;
            ClassController.LastStandUsed = true;
            HUDManager.Instance?.DisplayTip("Dernier souffle !", "Tu as survécu à un coup mortel. Ça ne marchera plus aujourd'hui.", true);
        }
    }

    // ------------------------------------------------------------------
    //  emplacements utilisables (le slot 50, Utility Belt, fonctionne partout)
    // ------------------------------------------------------------------

    [HarmonyPatch("FirstEmptyItemSlot"), HarmonyPostfix]
    private static void FirstEmptyPostfix(PlayerControllerB __instance, ref int __result)
    {
        int usable = ClassInfo.UsableSlots(ClassManager.Get(__instance));
        // The result is left alone for the utility slot, when the class can use every slot, or
        // when vanilla already picked an allowed slot.
        if (__result == UtilitySlot || usable >= __instance.ItemSlots.Length || __result < usable)
            return;

        // Otherwise the held slot is preferred if it is allowed and empty, then the lowest empty
        // allowed slot; the result is -1 when all allowed slots are full.
        __result = -1;
        if (__instance.currentItemSlot < usable && __instance.ItemSlots[__instance.currentItemSlot] == null)
            __result = __instance.currentItemSlot;
        else
            for (int i = 0; i < usable; i++)
                if (__instance.ItemSlots[i] == null)
                {
                    __result = i;
                    break;
                }
    }

    [HarmonyPatch("NextItemSlot"), HarmonyPostfix]
    private static void NextItemSlotPostfix(PlayerControllerB __instance, bool forward, ref int __result)
    {
        int usable = ClassInfo.UsableSlots(ClassManager.Get(__instance));
        if (usable >= __instance.ItemSlots.Length)
            return;

        int current = __instance.currentItemSlot;
        if (current == UtilitySlot)
        {
            // From the utility slot, scrolling re-enters the allowed range at its first or last
            // slot.
            __result = forward ? 0 : usable - 1; // on revient dans le cycle vanilla
            return;
        }
        if (current >= usable)
        {
            __result = 0; // slot interdit, on revient en sûreté
            return;
        }
        // Wraps inside the allowed slots: with 2 usable, forward from 1 gives 0 and backward from
        // 0 gives 1.
        __result = forward ? (current + 1) % usable : (current - 1 + usable) % usable;
    }
}
