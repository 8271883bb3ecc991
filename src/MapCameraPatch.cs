using HarmonyLib;

namespace ModClasses;

/// <summary>Garde active la caméra affichée sur la tablette du technicien.</summary>
[HarmonyPatch(typeof(ManualCameraRenderer), "Update")]
internal static class MapCameraPatch
{
    private static void Postfix(ManualCameraRenderer __instance)
    {
        // As a postfix, this overrides whatever vanilla Update did to this camera during the
        // frame.
        if (__instance == Overlay.TabletScreen && __instance.cam != null)
            __instance.cam.enabled = true;
    }
}
