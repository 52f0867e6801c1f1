/*
 * Keeps the local seeker from using the map tool while a round runs. Blocked is the shared
 * condition. One patch makes every input query for the MapTool key report "not pressed", and
 * another clears the map controller's open flags before each Update. Both return straight away
 * when Blocked is false, so hiders, or anyone outside a round, keep normal map input.
 */
using Photon.Pun;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HideAndSeekMonster;

/// <summary>During a round the seeker may not use the map. The key handler plus an Update-time close make it impossible.</summary>
internal static class SeekerMapBlock
{
    /// <summary>
    /// True only on the client whose local player is the current seeker during an active round. On
    /// other machines the same round gives false.
    /// </summary>
    public static bool Blocked
    {
        get
        {
            HideAndSeekManager m = HideAndSeekManager.Instance;
            return m != null && m.RoundActive && m.Seeker != null && GameRefs.IsLocal(m.Seeker);
        }
    }
}

/// <summary>Block the map-tool toggle key.</summary>
[HarmonyPatch]
internal static class SeekerMapInputPatch
{
    /// <summary>
    /// Picks methods by name and signature: a bool return and one InputKey parameter. It takes
    /// instance methods declared on InputManager and static methods on SemiFunc, and the same
    /// Prefix runs for all of them.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        string[] names = { "KeyDown", "KeyUp", "KeyHold", "InputToggleGet" };
        foreach (MethodInfo m in typeof(InputManager).GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic))
        {
            if (System.Array.IndexOf(names, m.Name) < 0) continue;
            if (m.ReturnType != typeof(bool)) continue;
            ParameterInfo[] p = m.GetParameters();
            if (p.Length != 1 || p[0].ParameterType != typeof(InputKey)) continue;
            yield return m;
        }

        foreach (MethodInfo m in typeof(SemiFunc).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (m.Name != "InputDown" && m.Name != "InputUp" && m.Name != "InputHold") continue;
            if (m.ReturnType != typeof(bool)) continue;
            ParameterInfo[] p = m.GetParameters();
            if (p.Length != 1 || p[0].ParameterType != typeof(InputKey)) continue;
            yield return m;
        }
    }

    /// <summary>
    /// Setting __result to false and returning false skips the original method, so the map key
    /// reads as not pressed. Any other key, or an unblocked state, runs the game's own code.
    /// </summary>
    static bool Prefix(InputKey key, ref bool __result)
    {
        if (key != InputKey.MapTool || !SeekerMapBlock.Blocked) return true;
        __result = false;
        return false;
    }
}

/// <summary>Safety net that closes the map while it is open during the round.</summary>
[HarmonyPatch(typeof(MapToolController), "Update")]
internal static class SeekerMapClosePatch
{
    /// <summary>
    /// Runs before the controller's Update, so the flags are cleared before that frame's map logic
    /// reads them.
    /// </summary>
    static void Prefix(MapToolController __instance)
    {
        if (!SeekerMapBlock.Blocked || __instance == null) return;
        PlayerAvatar owner = Compat.Get<PlayerAvatar>(__instance, "PlayerAvatar");
        // A controller with no resolved owner is treated like the local one and is closed as well.
        if (owner != null && !GameRefs.IsLocal(owner)) return;
        // Both fields are written by name through Compat, with mapToggled and Active set to false
        // together.
        Compat.Set(__instance, "mapToggled", false);
        Compat.Set(__instance, "Active", false);
    }
}
