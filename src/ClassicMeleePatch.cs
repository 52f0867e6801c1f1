/*
 * Harmony prefixes that change item behaviour. Bool prefixes that return false skip the game's own
 * method. The durability prefix rewrites an argument only in classic mode. The battery prefixes
 * never let seeker or round weapons lose charge, and in classic mode they also spare melee items.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HideAndSeekMonster
{
    // Classic mode: melee swings cause no durability loss.
    [HarmonyPatch(typeof(ItemMelee), "SwingHitRPC")]
    internal static class ClassicMeleeDurabilityPatch
    {
        /// <summary>
        /// Because the parameter is taken by ref, setting it false changes the value the original
        /// SwingHitRPC receives. Outside classic mode it is left as it came.
        /// </summary>
        private static void Prefix(ref bool _durabilityLoss)
        {
            var m = HideAndSeekManager.Instance;
            if (m != null && m.ClassicActive) _durabilityLoss = false;
        }
    }

    // Seeker and round weapons never drain their battery; in classic mode melee weapons don't either.
    [HarmonyPatch(typeof(ItemBattery), "Drain")]
    internal static class ClassicMeleeDrainPatch
    {
        /// <summary>
        /// Returning false skips ItemBattery.Drain entirely; returning true lets it run.
        /// </summary>
        private static bool Prefix(ItemBattery __instance)
        {
            if (HideAndSeekManager.IsSeekerWeapon(__instance)
                || HideAndSeekManager.IsRoundWeapon(__instance)) return false;

            var m = HideAndSeekManager.Instance;
            if (m == null || !m.ClassicActive) return true;
            // The attributes may sit on the battery's own object or on a parent.
            var atts = __instance.GetComponent<ItemAttributes>() ?? __instance.GetComponentInParent<ItemAttributes>();
            if (atts == null || atts.item == null) return true;
            // Only melee items are spared; every other item type still drains.
            return atts.item.itemType != SemiFunc.itemType.melee;
        }
    }

    // Same weapons also never lose a full battery bar.
    [HarmonyPatch(typeof(ItemBattery), "RemoveFullBar")]
    internal static class ClassicMeleeBarPatch
    {
        private static bool Prefix(ItemBattery __instance)
        {
            // The checks short-circuit left to right, so the classic-mode lookup runs only for
            // items that are neither seeker nor round weapons.
            return !HideAndSeekManager.IsSeekerWeapon(__instance)
                   && !HideAndSeekManager.IsRoundWeapon(__instance)
                   && ClassicAllowsDrain(__instance);
        }

        /// <summary>
        /// True means the original battery method may run. It is false only when classic mode is
        /// active and the item resolves to melee.
        /// </summary>
        internal static bool ClassicAllowsDrain(ItemBattery b)
        {
            var m = HideAndSeekManager.Instance;
            if (m == null || !m.ClassicActive) return true;
            var atts = b.GetComponent<ItemAttributes>() ?? b.GetComponentInParent<ItemAttributes>();
            if (atts == null || atts.item == null) return true;
            return atts.item.itemType != SemiFunc.itemType.melee;
        }
    }
}
