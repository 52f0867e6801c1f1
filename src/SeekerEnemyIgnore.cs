using Photon.Pun;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HideAndSeekMonster;

/// <summary>Normal enemies must not aggro the disguised seeker for the whole round.</summary>
internal static class SeekerEnemyIgnore
{
    public static bool IsSeeker(PlayerAvatar p)
    {
        HideAndSeekManager m = HideAndSeekManager.Instance;
        // Unlike SeekerProtection, this does not depend on the invincibility setting. Enemies
        // ignore the seeker in every active round.
        return p != null && m != null && m.RoundActive && m.Seeker == p;
    }
}

/// <summary>Per-enemy aggro: EnemyVision fires VisionTrigger when a player comes into view.</summary>
[HarmonyPatch(typeof(EnemyVision), "VisionTrigger")]
internal static class SeekerVisionPatch
{
    /// <summary>
    /// Prefix parameter names must match the patched method's own names ("player" here, "_player"
    /// below). Returning false skips the original, so no aggro starts.
    /// </summary>
    static bool Prefix(PlayerAvatar player) { return !SeekerEnemyIgnore.IsSeeker(player); }
}

/// <summary>Group directors point every enemy of that type at the player they detect even if one enemy can't see that player.</summary>
[HarmonyPatch]
internal static class SeekerGroupTargetPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (System.Type t in new[] { typeof(EnemyGnomeDirector), typeof(EnemyBangDirector) })
        {
            // A director without SetTarget(PlayerAvatar) is left out instead of making the whole
            // patch class fail.
            MethodInfo m = HarmonyLib.AccessTools.Method(t, "SetTarget", new[] { typeof(PlayerAvatar) });
            if (m != null) yield return m;
        }
    }

    static bool Prefix(PlayerAvatar _player) { return !SeekerEnemyIgnore.IsSeeker(_player); }
}
