/*
 * Records which player owns each networked item by its PhotonView ID, uses that record to stop
 * hiders grabbing the seeker's or locked items, and lets the host keep owned items alive and hand
 * them back, alongside host debug tools. HostRegisterOwner stores the item-dictionary key on the
 * host in _hostItemKey and sends MsgOwner, and OnOwner writes the owner into _itemOwner, which
 * OwnerOf reads for the weapon checks. HostOwnedItemsTick prunes that record once a second, and
 * HostReturnOwnedItems later moves, respawns or parks each entry. The debug half toggles a menu,
 * answers MsgDebug actions on each client, spawns enemies through the game's spawner, and fills
 * cached prefab lists that SpawnPicker feeds into SpawnPrefabAt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        // ---- owned items (host): who an item belongs to, by ViewID ----
        internal static bool IsSeekerWeapon(Component c)
        {
            var mgr = Instance;
            // Outside an active round or without a seeker, nothing counts as a seeker weapon; only
            // tool, melee and gun items are considered after this.
            if (mgr == null || !mgr.RoundActive || mgr.Seeker == null || c == null) return false;
            Item it = ItemOf(c);
            if (it == null || (it.itemType != SemiFunc.itemType.tool && it.itemType != SemiFunc.itemType.melee
                               && it.itemType != SemiFunc.itemType.gun)) return false;
            // An item in the seeker's hands counts even if no owner was ever recorded for it.
            if (HolderOf(c) == mgr.Seeker) return true;
            int o = OwnerOf(c);
            // OwnerOf gives -1 for unknown items, so the o >= 0 test keeps an unrecorded item from
            // matching even if the seeker's actor number were negative.
            return o >= 0 && o == mgr.SeekerActor;
        }
        private void HostRegisterOwner(GameObject go, int actor, string key)
        {
            if (go == null) return;
            // Looks on the object and then its children, while OwnerOf searches upward through
            // parents.
            PhotonView pv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>();
            // A ViewID of 0 means Photon has not assigned the view yet, so there is nothing stable
            // to key on.
            if (pv == null || pv.ViewID == 0) return;
            // The dictionary key stays on the host so a lost item can later be respawned from the
            // same definition.
            _hostItemKey[pv.ViewID] = key;
            Send(MsgOwner, pv.ViewID, actor);
        }
        /// <summary>
        /// A later registration for the same ID simply overwrites the earlier owner.
        /// </summary>
        private void OnOwner(int viewId, int actor) { _itemOwner[viewId] = actor; }
        private static int OwnerOf(Component c)
        {
            if (c == null) return -1;
            PhotonView pv = c.GetComponent<PhotonView>() ?? c.GetComponentInParent<PhotonView>();
            int o;
            // Gives -1 when there is no PhotonView or no owner was recorded for its ID.
            return pv != null && _itemOwner.TryGetValue(pv.ViewID, out o) ? o : -1;
        }
        internal static bool IsHunterItemForLocalHider(Component c)
        {
            var mgr = Instance;
            // Always false for the seeker's own client; unlike IsSeekerWeapon, any item type
            // qualifies and only the recorded owner is checked, not who holds it.
            if (mgr == null || !mgr.RoundActive || mgr.Seeker == null || GameRefs.IsLocal(mgr.Seeker)) return false;
            int o = OwnerOf(c);
            return o >= 0 && o == mgr.SeekerActor;
        }
        private static Item ItemOf(Component c)
        {
            if (c == null) return null;
            // Falls back to a parent so a collider or child part still resolves to its item.
            ItemAttributes attrs = c.GetComponent<ItemAttributes>() ?? c.GetComponentInParent<ItemAttributes>();
            return attrs != null ? attrs.item : null;
        }
        private int SeekerActor
        {
            // The -999 sentinel can never equal a recorded owner, because every caller also
            // requires o >= 0.
            get { return Seeker == null ? -999 : ActorOf(Seeker); }
        }

        // ---- start weapons: melee weapons and handguns with a valid prefab ----
        internal static bool IsStartWeapon(Item it)
        {
            // Tools are left out here, though IsSeekerWeapon accepts them.
            return it != null && !it.disabled && it.prefab != null && it.prefab.IsValid()
                && (it.itemType == SemiFunc.itemType.melee || it.itemType == SemiFunc.itemType.gun);
        }
        private bool CanPickStartWeapon
        {
            // True only on the seeker's own client during the hiding phase of a classic round, and
            // only until _startWeaponTaken is set.
            get { return ClassicActive && Phase == Phase.Hiding && !_startWeaponTaken && Seeker != null && GameRefs.IsLocal(Seeker); }
        }

        /// <summary>
        /// Looks at whatever the local grabber holds and forces it out of the hands when it is
        /// banned for this player.
        /// </summary>
        private void HunterMeleeTick()
        {
            if (!RoundActive) return;
            // The grabber singleton is read by name through Compat; when it is missing or holds
            // nothing the tick ends.
            PhysGrabber pg = Compat.Static("PhysGrabber", "instance") as PhysGrabber;
            PhysGrabObject grabbed = pg != null ? pg.grabbedPhysGrabObject : null;
            if (grabbed == null) return;
            Item it = ItemOf(grabbed);
            PhotonView pv = grabbed.GetComponent<PhotonView>();
            // items locked in the truck are off-limits; a hider may not hold the seeker's melee
            // weapon (in a classic round no melee weapon at all).
            bool classicBan = pv != null && _lockedItems.Contains(pv.ViewID);
            // LocalHider's out value is discarded; only whether the local player is a hider
            // matters. In a classic round any melee weapon is banned, otherwise only one owned by
            // the seeker.
            bool normalBan = it != null && it.itemType == SemiFunc.itemType.melee
                && LocalHider(out _) && (_roundClassic || IsHunterItemForLocalHider(grabbed));
            if (!classicBan && !normalBan) return;
            // The release is sent with the item's ViewID, or -1 when it has none, and then
            // grabDisableTimer is set to 0.3.
            Compat.Call(pg, "ReleaseObject", pv != null ? pv.ViewID : -1, 0.5f);
            Compat.Set(pg, "grabDisableTimer", 0.3f);
            // The release runs on every qualifying tick, but the banner is throttled to once per 2
            // seconds through _banMsgAt.
            if (Time.time >= _banMsgAt) { _banMsgAt = Time.time + 2f; Banner(classicBan ? L.ItemLockedInTruck : L.HunterMeleeNo, new Color(1f, 0.4f, 0.3f), 1.5f); }
        }

        // ---- host: never let an owned item stay lost ----
        // ~once a second the host checks the tracked items; one missing on two passes in a row
        // is kept if it comes back when gone, otherwise forgotten as used up.
        private void HostOwnedItemsTick()
        {
            // Host only, and at most one scan per second.
            if (!IsHost || Time.time < _ownedScanAt) return;
            _ownedScanAt = Time.time + 1f;
            LevelGenerator lg = LevelGenerator.Instance;
            GameDirector gd = GameDirector.instance;
            // Scanning only happens in a generated level in the Main state while no map change is
            // under way.
            bool ok = !MapChanging && lg != null && Compat.Get<bool>(lg, "Generated", false) && InLevel()
                      && gd != null && gd.currentState == GameDirector.gameState.Main;
            // Any unsuitable frame or a different LevelGenerator clears the miss set, so misses
            // never carry across levels; the first suitable pass on a new level only records that
            // level and returns.
            if (!ok || lg != _ownedScanLevel) { _ownedScanLevel = ok ? lg : null; _ownedMissing.Clear(); return; }
            // Iterates a snapshot, because entries are removed and re-added inside the loop.
            foreach (KeyValuePair<int, int> kv in _itemOwner.ToList())
            {
                if (PhotonView.Find(kv.Key) != null) { _ownedMissing.Remove(kv.Key); continue; }
                // HashSet.Add is false when the view was already missed on the previous pass, so
                // only the second miss in a row gets past here. A view found again by the Find check
                // above drops out of the set, so the two misses must be consecutive.
                if (_ownedMissing.Add(kv.Key)) continue;       // first sighting of the miss: confirm next pass
                _itemOwner.Remove(kv.Key); _ownedMissing.Remove(kv.Key);
                // "?" marks an item registered without a key; such a key normally finds no
                // definition, so def ends up null.
                string key; if (!_hostItemKey.TryGetValue(kv.Key, out key)) key = "?";
                Item it; Item def = StatsManager.instance != null && StatsManager.instance.itemDictionary != null
                    && StatsManager.instance.itemDictionary.TryGetValue(key, out it) ? it : null;
                // The entry was removed just above and is put back under the same owner, with its
                // key kept, so HostReturnOwnedItems can respawn it. Because the miss set was
                // cleared for it, it goes through the two-pass check again on later scans.
                if (ComesBackWhenGone(def)) { _itemOwner[kv.Key] = kv.Value; continue; }  // supply items stay with their owner until used up
                // Dropping the key as well means this item can never be respawned.
                _hostItemKey.Remove(kv.Key);
                Plugin.Log.LogInfo("[Items] '" + key + "' was used up – it won't come back");
            }
        }
        private void HostReturnOwnedItems()
        {
            // every owned item goes back to its owner: a held one is moved in front of him, a lost
            // one is spawned fresh; hider weapons are parked in the truck and locked there.
            int returnedCount = 0, spawnedCount = 0; var parkedWeapons = new List<int>();
            // A snapshot again, since entries are removed and new ViewIDs added while looping.
            foreach (KeyValuePair<int, int> kv in _itemOwner.ToList())
            {
                PhotonView pv = PhotonView.Find(kv.Key);
                PlayerAvatar owner = AvatarOfActor(kv.Value);
                // When the owner's avatar is not found the entry is left untouched for a later
                // call.
                if (owner == null) continue;
                if (pv == null)  // the world no longer has it: spawn a fresh copy for the owner
                {
                    // Removed before the key lookup, so a lost item without a stored key is
                    // forgotten outright.
                    _itemOwner.Remove(kv.Key);
                    string key;
                    if (!_hostItemKey.TryGetValue(kv.Key, out key)) continue;
                    _hostItemKey.Remove(kv.Key);
                    Item it; Item def = StatsManager.instance != null && StatsManager.instance.itemDictionary != null
                        && StatsManager.instance.itemDictionary.TryGetValue(key, out it) ? it : null;
                    if (def == null || def.prefab == null) continue;
                    // Flattens the facing to the ground plane; when the owner looks almost
                    // straight up or down, world forward is used instead.
                    Vector3 fwd = owner.transform.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                    // Each return stacks higher by 0.3 m, and the counter includes moved items
                    // too. For example, the third item (returnedCount = 2) appears 1.6 m up and 1.2 m in
                    // front of the owner.
                    GameObject copy = SpawnPrefabAt(ItemLabel(key), def.prefab, PlayerPos(owner) + fwd.normalized * 1.2f + Vector3.up * (1f + 0.3f * returnedCount), true);
                    // The copy gets a new ViewID, which is registered to the same owner and key in
                    // place of the old one.
                    HostRegisterOwner(copy, kv.Value, key);
                    returnedCount++;
                    spawnedCount++;
                    continue;
                }
                Vector3 f = owner.transform.forward; f.y = 0f; if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
                Vector3 p = PlayerPos(owner) + f.normalized * 1.2f + Vector3.up * (1f + 0.3f * returnedCount);
                // a hider's weapon is parked in the truck instead of handed back.
                if (owner != Seeker && IsWeaponItem(ItemOf(pv)))
                {
                    // Parked weapons form a ring around the truck in 40° steps, 1.2 m out and 0.2
                    // m higher each. For example, the third (Count = 2) sits at 80° yaw, 1.4 m up.
                    // returnedCount still grows, so later hand-backs stack higher.
                    p = TruckPosition() + Quaternion.Euler(0f, parkedWeapons.Count * 40f, 0f) * Vector3.forward * 1.2f + Vector3.up * (1f + 0.2f * parkedWeapons.Count);
                    parkedWeapons.Add(kv.Key);
                }
                Rigidbody rb = pv.GetComponent<Rigidbody>();
                // The rigidbody's position is set and its velocity zeroed so the moved item does
                // not keep its old motion; the transform is set too.
                if (rb != null) { rb.position = p; rb.velocity = Vector3.zero; }
                pv.transform.position = p;
                returnedCount++;
            }
            // The array is sent even when empty, as the single payload of MsgItemLock.
            Send(MsgItemLock, (object)parkedWeapons.ToArray());
            if (returnedCount > 0) Plugin.Log.LogInfo(string.Format("[Items] {0} item(s) returned to their owners ({1} spawned new, {2} hider weapon(s) parked in the truck)", returnedCount, spawnedCount, parkedWeapons.Count));
        }

        // debug menu, toggled by the configured key.
        internal static bool IsDebugSpawned(EnemyParent p) { return p != null && _debugSpawned.Contains(p); }
        private void DebugMenuKey()
        {
            Keyboard kb = Keyboard.current;
            // Toggles only on the frame the key goes down, and not while the player is typing.
            if (kb != null && kb[Plugin.DebugMenuKey.Value].wasPressedThisFrame && !GameRefs.IsTyping) _debugOpen = !_debugOpen;
        }
        /// <summary>
        /// Returns a point dist metres ahead on the ground plane, using the view direction when
        /// there is one and the avatar facing otherwise, starting from the world origin without a
        /// local avatar.
        /// </summary>
        private Vector3 HostFront(float dist)
        {
            PlayerAvatar a = GameRefs.LocalAvatar;
            Vector3 pos = a != null ? PlayerPos(a) : Vector3.zero;
            Transform view = GameRefs.ViewTransform(a);
            Vector3 fwd = view != null ? view.forward : (a != null ? a.transform.forward : Vector3.forward);
            fwd.y = 0f; if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            Vector3 target = pos + fwd.normalized * dist;
            // Snaps to the NavMesh within 3 m; when nothing is found there, the raw point is
            // returned.
            NavMeshHit hit; if (NavMesh.SamplePosition(target, out hit, 3f, NavMesh.AllAreas)) target = hit.position;
            return target;
        }
        private void DebugReviveAll()
        {
            int n = 0;
            // Only revive calls that report success are counted.
            foreach (PlayerAvatar p in AllPlayers()) if (!IsAlive(p) && Compat.Call(p, "Revive", true)) n++;
            Plugin.Log.LogInfo(string.Format("[Debug] revived {0} player(s)", n));
            // After 1.5 s every client gets DbgHeal and heals its own avatar in OnDebug.
            Later(1.5f, () => Send(MsgDebug, DbgHeal, Vector3.zero));
            Banner(L.DebugRevived(n), Color.green, 2f);
        }
        /// <summary>
        /// Runs on each client and always acts on that client's own local avatar, not on the
        /// sender's.
        /// </summary>
        private void OnDebug(int action, Vector3 pos)
        {
            PlayerAvatar me = GameRefs.LocalAvatar;
            switch (action)
            {
                // revive if down, then heal to full
                case DbgHeal:
                    if (me != null && me.playerHealth != null)
                    {
                        // Health is read before any revive; 100 is used when a field cannot be
                        // read.
                        int hp = Compat.Get<int>(me.playerHealth, "health", 100);
                        int full = Compat.Get<int>(me.playerHealth, "maxHealth", 100);
                        if (!IsAlive(me)) Compat.Call(me, "Revive", true);
                        // Heals exactly the gap, e.g. 40 of 100 heals 60.
                        if (hp < full) Compat.Call(me.playerHealth, "Heal", full - hp, true);
                    }
                    break;
                // revive and teleport next to the given spot
                case DbgTeleport:
                    if (me != null)
                    {
                        if (!IsAlive(me)) Compat.Call(me, "Revive", true);
                        // For example, actor 3 gives ix = 3, which stands 1 m out at 135° yaw; ix
                        // = 0 stands on the spot itself, and actors 8 apart share a spot.
                        int ix = Mathf.Abs(ActorOf(me)) % 8;   // players land in a ring, not on one spot
                        Vector3 stand = pos + Quaternion.Euler(0f, ix * 45f, 0f) * Vector3.forward * (ix == 0 ? 0f : 1f) + Vector3.up * 0.2f;
                        StartCoroutine(TeleportOutOfTumble(stand));
                        // Only the host also calls HostMoveRagdolls with the same spot.
                        if (IsHost) HostMoveRagdolls(pos);
                    }
                    break;
                // end the hiding phase
                case DbgSkipHide:
                    // Setting the end time to now ends hiding on the next phase check; _pickEndAt
                    // is cleared as well.
                    if (RoundActive && Phase == Phase.Hiding) { _phaseEndTime = Time.time; _pickEndAt = 0f; }
                    break;
                // reset the monster's ability cooldowns
                case DbgResetCooldowns:
                    // Also empties the balloon recharge record along with the three ready times.
                    _specialReadyAt = _roarReadyAt = _attackReadyAt = 0f; _balloonRecharge.Clear();
                    break;
            }
        }
        private void DebugSpawnEnemy(MonsterCatalog.Entry entry)
        {
            // Without an entry, its Setup or a level generator, only a banner is shown.
            if (entry == null || entry.Setup == null || LevelGenerator.Instance == null) { Banner(L.DebugCantSpawn, Color.white, 2f); return; }
            StartCoroutine(HostDebugSpawn(entry, HostFront(4f)));
        }
        // spawns through the game's own enemy spawn; the enemies that were not there before are
        // marked as ours and, together with the group directors, kept at the chosen spot a moment.
        private IEnumerator HostDebugSpawn(MonsterCatalog.Entry entry, Vector3 pos)
        {
            // Sets _despawnPauseUntil 4 s ahead; the coroutine runs about 1.8 s (0.3 s plus three
            // 0.5 s waits) and then resets it to 0.
            _despawnPauseUntil = Time.time + 4f;
            EnemyDirector dir = EnemyDirector.instance;
            // Scene objects and the director's list are merged, so enemies known to either count
            // as already present.
            HashSet<EnemyParent> before = new HashSet<EnemyParent>(FindObjectsOfType<EnemyParent>());
            if (dir != null && dir.enemiesSpawned != null) before.UnionWith(dir.enemiesSpawned.Where(x => x != null));
            // A yield cannot sit inside a try that has a catch, so only the spawn call is guarded,
            // and the coroutine stops if it throws.
            try { LevelGenerator.Instance.EnemySpawn(entry.Setup, pos); }
            catch (Exception e) { Plugin.Log.LogWarning("[Debug] EnemySpawn failed: " + e.Message); yield break; }
            yield return new WaitForSeconds(0.3f);    // the game spawns with a short delay
            HashSet<EnemyParent> after = new HashSet<EnemyParent>(FindObjectsOfType<EnemyParent>());
            if (dir != null && dir.enemiesSpawned != null) after.UnionWith(dir.enemiesSpawned.Where(x => x != null));
            // Fresh enemies are exactly those in the after set that were not in the before set.
            List<EnemyParent> fresh = after.Where(p => !before.Contains(p)).ToList();
            foreach (EnemyParent p in fresh) _debugSpawned.Add(p);
            // for a moment, keep the group directors at this spot and hand every new enemy its spot.
            for (int round = 0; round < 3; round++)
            {
                foreach (MonoBehaviour gd in FindObjectsOfType<MonoBehaviour>().Where(IsGroupDirector))
                    Compat.Call(gd, "SetPosition", pos);
                for (int i = 0; i < fresh.Count; i++)
                {
                    EnemyParent p = fresh[i];
                    if (p == null) continue;
                    Compat.Set(p, "firstSpawnPointUsed", true);
                    if (!Compat.Get<bool>(p, "Spawned", false)) Compat.Call(p, "Spawn");
                    Enemy en = Compat.Get<Enemy>(p, "Enemy", null);
                    // The first fresh enemy goes on the spot and the rest on a 1.2 m ring in 40°
                    // steps; an enemy is only teleported when it is more than 2 m from its spot.
                    Vector3 spot = pos + Quaternion.Euler(0f, i * 40f, 0f) * Vector3.forward * (i == 0 ? 0f : 1.2f);
                    if (en != null && Vector3.Distance(en.transform.position, spot) > 2f) Compat.Call(en, "EnemyTeleported", spot);
                }
                yield return new WaitForSeconds(0.5f);
            }
            _despawnPauseUntil = 0f;
            Plugin.Log.LogInfo(string.Format("[Debug] spawned {0} '{1}'", fresh.Count, entry.Name));
        }
        private void DebugKillEnemies()
        {
            int n = 0;
            EnemyDirector dir = EnemyDirector.instance;
            HashSet<EnemyParent> all = new HashSet<EnemyParent>(FindObjectsOfType<EnemyParent>());
            if (dir != null && dir.enemiesSpawned != null) all.UnionWith(dir.enemiesSpawned.Where(x => x != null));
            foreach (EnemyParent ep in all)
            {
                // Enemies whose Spawned flag reads false are skipped.
                if (ep == null || !Compat.Get<bool>(ep, "Spawned", false)) continue;
                EnemyHealth eh = ep.GetComponentInChildren<EnemyHealth>(true);
                // Falls back to Despawn when there is no EnemyHealth or the Death call reports
                // failure; either way the enemy is counted.
                if (eh == null || !Compat.Call(eh, "Death", Vector3.up)) Compat.Call(ep, "Despawn");
                n++;
            }
            // The whole debug-spawned set is cleared, including entries that were not spawned.
            _debugSpawned.Clear();
            Plugin.Log.LogInfo(string.Format("[Debug] killed {0} enemies", n));
            Banner(L.DebugKilled(n), Color.white, 2f);
        }
        // item lists, read fresh from the game (valuables per level preset + the full item dictionary).
        private void BuildSpawnLists()
        {
            // Once both lists hold entries they are kept and not rebuilt.
            if (_dbgValuables != null && _dbgValuables.Count > 0 && _dbgItems != null && _dbgItems.Count > 0) return;
            // Retries at most every 2 s of real time, so this does not depend on the game's time
            // scale.
            if (Time.realtimeSinceStartup < _dbgListAt) return;          // retry a little later if nothing was there yet
            _dbgListAt = Time.realtimeSinceStartup + 2f;
            var vals = new Dictionary<string, PrefabRef>();
            try
            {
                RunManager rm = RunManager.instance;
                List<Level> levels = new List<Level>();
                if (rm != null)
                {
                    if (rm.levels != null) levels.AddRange(rm.levels);
                    // The current level is added too; any overlap is harmless because entries are
                    // keyed by name.
                    if (rm.levelCurrent != null) levels.Add(rm.levelCurrent);
                }
                foreach (Level lvl in levels.Where(l => l != null && l.ValuablePresets != null))
                    foreach (LevelValuables lv in lvl.ValuablePresets.Where(p => p != null))
                        foreach (List<PrefabRef> sz in new[] { lv.tiny, lv.small, lv.medium, lv.big, lv.wide, lv.tall, lv.veryTall })
                            if (sz != null) foreach (PrefabRef pr in sz)
                                if (pr != null && pr.IsValid()) vals[CleanName(pr.PrefabName)] = pr;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Debug] valuable list: " + e.Message); }
            // Sorted by name so the picker order stays stable between builds.
            _dbgValuables = vals.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList();
            var itms = new Dictionary<string, PrefabRef>();
            try
            {
                StatsManager sm = StatsManager.instance;
                if (sm != null && sm.itemDictionary != null)
                    foreach (Item it in sm.itemDictionary.Values)
                        if (it != null && it.prefab != null && it.prefab.IsValid())
                            itms[string.IsNullOrEmpty(it.itemName) ? CleanName(it.prefab.PrefabName) : it.itemName] = it.prefab;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Debug] item list: " + e.Message); }
            _dbgItems = itms.OrderBy(k => k.Key).Select(k => (k.Key, k.Value)).ToList();
            Plugin.Log.LogInfo(string.Format("[Debug] spawn lists: {0} valuables, {1} items", _dbgValuables.Count, _dbgItems.Count));
        }
        /// <summary>
        /// Null becomes "?"; for example, "Valuable Vase(Clone)" becomes "Vase".
        /// </summary>
        private static string CleanName(string n) { return (n ?? "?").Replace("Valuable ", "").Replace("Item ", "").Replace("(Clone)", "").Trim(); }
        private void DebugSpawnPrefab(string name, PrefabRef pr)
        {
            // Spawns 2 m ahead on the ground point and 1 m above it.
            SpawnPrefabAt(name, pr, HostFront(2f) + Vector3.up * 1f);
        }
        // also used for item respawns: quiet skips the banner; logs which prefab was spawned and
        // returns the object.
        internal GameObject SpawnPrefabAt(string name, PrefabRef pr, Vector3 pos, bool quiet = false)
        {
            try
            {
                GameObject go;
                // In multiplayer this makes a Photon room object, which belongs to the room rather
                // than to a player; offline it is a plain Unity instantiate of the prefab.
                if (SemiFunc.IsMultiplayer())
                    go = PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, pos, Quaternion.identity);
                else
                    go = UnityEngine.Object.Instantiate<GameObject>(pr.Prefab, pos, Quaternion.identity);
                Plugin.Log.LogInfo("[Debug] spawned '" + name + "' (" + pr.ResourcePath + ") -> " + (go != null ? go.name : "null"));
                if (!quiet) Banner(go != null ? L.DebugSpawned(name) : L.DebugCantSpawn, Color.white, 1.5f);
                return go;
            }
            catch (Exception e)
            {
                // Any exception is logged and turns into a null result instead of propagating.
                Plugin.Log.LogWarning("[Debug] spawning '" + name + "' failed: " + e.Message);
                if (!quiet) Banner(L.DebugCantSpawn, Color.white, 2f);
                return null;
            }
        }

        /// <summary>
        /// Draws two rows, a selector and then the spawn buttons, advancing y by bh + g for each;
        /// an empty list draws a single message row.
        /// </summary>
        private void SpawnPicker(ref float y, float cw, float bh, float g, float u, List<(string, PrefabRef)> list, ref int sel, string button)
        {
            float half = (cw - g) / 2f;
            if (list == null || list.Count == 0) { GUI.Label(new Rect(0f, y, cw, bh), L.DebugNothingFound, _mSmall); y += bh + g; return; }
            // Clamped in case the list got shorter since the last frame.
            sel = Mathf.Clamp(sel, 0, list.Count - 1);
            // Wraps around, e.g. from 0 in a list of 5 it goes to 4.
            if (FitButton(new Rect(0f, y, 44f * u, bh), "◀")) sel = (sel - 1 + list.Count) % list.Count;
            FitLabel(new Rect(50f * u, y, cw - 100f * u, bh), string.Format("<b>{0}</b>  <color=#a89a9c>({1}/{2})</color>", list[sel].Item1, sel + 1, list.Count), CenterStyleSmall(u));
            if (FitButton(new Rect(cw - 44f * u, y, 44f * u, bh), "▶")) sel = (sel + 1) % list.Count;
            y += bh + g;
            // The spawn buttons are disabled outside a level, and GUI.enabled is restored
            // afterwards so later controls are unaffected.
            GUI.enabled = InLevel();
            if (FitButton(new Rect(0f, y, half, bh), button)) DebugSpawnPrefab(list[sel].Item1, list[sel].Item2);
            // The random pick also becomes the selection shown in the picker.
            if (FitButton(new Rect(half + g, y, half, bh), L.DebugRandom)) { sel = UnityEngine.Random.Range(0, list.Count); DebugSpawnPrefab(list[sel].Item1, list[sel].Item2); }
            GUI.enabled = true;
            y += bh + g;
        }
    }
}
