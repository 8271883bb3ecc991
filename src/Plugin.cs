/*
 * BepInEx starts this plug-in. Awake stores the instance and logger for other code, binds every
 * setting before the Harmony patches are applied so they can be read as soon as a patch runs, then
 * patches this whole assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ModClasses;

/// <summary>Le plug-in : lie les réglages et applique les patchs.</summary>
[BepInPlugin(Guid, "ModClasses", Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "ModClasses", Version = "1.0.0";

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Settings.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"ModClasses {Version} chargé : {Settings.All.Count} réglages de partie.");
    }
}
