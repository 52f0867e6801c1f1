using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HideAndSeekMonster;

// Stops our monster bodies from harming anything: a HurtCollider counts as ours when it sits
// under one of our MonsterVisual bodies.
internal static class MonsterHurtFilter
{
    /// <summary>
    /// Also matches a MonsterVisual on the collider's own GameObject. The null test comes first, so
    /// a missing or destroyed component counts as not ours.
    /// </summary>
    internal static bool IsOurs(Component c) => c != null && c.GetComponentInParent<MonsterVisual>() != null;
}

// Bool entry points, filtered to our bodies: they report false and the original is skipped.
[HarmonyPatch]
internal static class MonsterHurtColliderBoolPatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "CanHit", "EnemyHurt", "PhysObjectHurt", "VehicleImpactRuckusCanHit" })
        {
            MethodInfo m = AccessTools.Method(typeof(HurtCollider), name);
            // Names absent from HurtCollider, or with another return type, are skipped, so only
            // bool methods get the prefix that writes __result.
            if (m != null && m.ReturnType == typeof(bool)) yield return m;
        }
    }

    static bool Prefix(HurtCollider __instance, ref bool __result)
    {
        if (!MonsterHurtFilter.IsOurs(__instance)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class MonsterHurtColliderVoidPatch
{
    // Void entry points: skipped for our bodies.
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "PlayerHurt", "EnemyHurtRigidbody" })
        {
            MethodInfo m = AccessTools.Method(typeof(HurtCollider), name);
            if (m != null && m.ReturnType == typeof(void)) yield return m;
        }
    }

    /// <summary>
    /// Returning true lets the original run for every collider that is not under our bodies.
    /// </summary>
    static bool Prefix(HurtCollider __instance) => !MonsterHurtFilter.IsOurs(__instance);
}
