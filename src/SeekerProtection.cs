/*
 * Decides whether a player is the protected seeker right now, and uses that in prefixes that
 * cancel damage and death. Protection holds only while a round is active,
 * SeekerInvincibleThisRound is set, and the avatar equals the manager's Seeker. Because each
 * prefix returns false, the original hurt or death method does not run at all on this client.
 */
using Photon.Pun;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HideAndSeekMonster;

/// <summary>Single shared answer: "Is this player the invincible monster right now?"</summary>
internal static class SeekerProtection
{
    public static bool Protects(PlayerAvatar avatar)
    {
        HideAndSeekManager m = HideAndSeekManager.Instance;
        // Any missing piece (no manager, no round, invincibility off this round, null avatar or no
        // seeker) gives false, so damage goes through.
        if (m == null || !m.RoundActive || !m.SeekerInvincibleThisRound || avatar == null || m.Seeker == null) return false;
        return avatar == m.Seeker;
    }

    public static bool Protects(PlayerHealth health)
    {
        if (health == null) return false;
        // Maps a health component to its avatar through the "playerAvatar" field. A null result
        // falls through to false.
        return Protects(Compat.Get<PlayerAvatar>(health, "playerAvatar"));
    }
}

/// <summary>No damage to the protected monster: blocks every hurt handler of PlayerHealth.</summary>
[HarmonyPatch]
internal static class SeekerHealthPatch
{
    /// <summary>
    /// Collects every overload named Hurt, HurtOther, HurtOtherRPC or Death that is declared on
    /// PlayerHealth, so the same check covers all of them.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodInfo m in typeof(PlayerHealth).GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic))
            if (m.Name == "Hurt" || m.Name == "HurtOther" || m.Name == "HurtOtherRPC" || m.Name == "Death") yield return m;
    }

    static bool Prefix(PlayerHealth __instance)
    {
        if (SeekerProtection.Protects(__instance)) return false;
        return true;
    }
}

/// <summary>Also block the death of the protected monster.</summary>
[HarmonyPatch]
internal static class SeekerDeathPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodInfo m in typeof(PlayerAvatar).GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.NonPublic))
            if (m.Name == "PlayerDeath" || m.Name == "PlayerDeathRPC") yield return m;
    }

    /// <summary>
    /// Also logs each blocked death, which helps to see how often a death attempt reached the
    /// monster.
    /// </summary>
    static bool Prefix(PlayerAvatar __instance)
    {
        if (!SeekerProtection.Protects(__instance)) return true;
        Plugin.Log.LogInfo("[Monster] death of the invincible monster blocked");
        return false;
    }
}
