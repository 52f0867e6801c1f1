using HarmonyLib;
using Photon.Pun;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Hooks ShootRPC: the shot is cancelled if the hider may not fire or the pistol may not shoot.
    /// </summary>
    [HarmonyPatch(typeof(ItemGun), "ShootRPC")]
    internal static class PistolShotLimitPatch
    {
        /// <summary>
        /// _info must keep this exact name for Harmony to inject the original's PhotonMessageInfo.
        /// </summary>
        private static bool Prefix(ItemGun __instance, PhotonMessageInfo _info)
        {
            // The hider check runs first. Either check returning false skips ShootRPC on the
            // client running this prefix.
            if (!HideAndSeekManager.HiderMayFire(__instance, _info)) return false;
            return HideAndSeekManager.PistolMayShoot(__instance);
        }
    }

    /// <summary>
    /// Blocks battery recharge for pistols under the pistol rule, and for guns while classic mode is active.
    /// </summary>
    [HarmonyPatch(typeof(ItemBattery), "ChargeBattery")]
    internal static class PistolNoRechargePatch
    {
        private static bool Prefix(ItemBattery __instance)
        {
            // The pistol rule applies in every mode. The classic check below blocks recharge only
            // for gun-type items.
            if (HideAndSeekManager.PistolRuleActive(__instance)) return false;
            var m = HideAndSeekManager.Instance;
            if (m != null && m.ClassicActive)
            {
                // ItemAttributes may sit on a parent object, as in the melee patches.
                var a = __instance.GetComponent<ItemAttributes>()
                        ?? __instance.GetComponentInParent<ItemAttributes>();
                if (a != null && a.item != null && a.item.itemType == SemiFunc.itemType.gun) return false;
            }
            return true;
        }
    }
}
