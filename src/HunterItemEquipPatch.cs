using HarmonyLib;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Blocks <see cref="ItemEquippable.RequestEquip" /> for hunter items while the local player is a Hider
    /// and shows a banner instead.
    /// </summary>
    [HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
    internal static class HunterItemEquipPatch
    {
        private static bool Prefix(ItemEquippable __instance)
        {
            if (!HideAndSeekManager.IsHunterItemForLocalHider(__instance)) return true;

            HideAndSeekManager.Instance?.BannerPublic(L.HunterItemNoInventory);
            // Returning false skips the original RequestEquip. Items that are not hunter items
            // pass through untouched.
            return false;
        }
    }
}
