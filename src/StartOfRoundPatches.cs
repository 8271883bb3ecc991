/*
 * Registers networking when a round starts and resets a disconnected player's class to Aucune by
 * player object number.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace ModClasses;

[HarmonyPatch(typeof(StartOfRound))]
internal static class StartOfRoundPatches
{
    [HarmonyPatch("Start"), HarmonyPostfix]
    private static void StartPostfix() => Net.EnsureRegistered();

    [HarmonyPatch("OnPlayerDC"), HarmonyPostfix]
    private static void OnPlayerDCPostfix(int playerObjectNumber)
    {
        ClassManager.Apply(playerObjectNumber, PlayerClass.Aucune);
    }
}
