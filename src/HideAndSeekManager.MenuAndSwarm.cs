/*
 * Draws parts of the in-game menu (round status, scoreboard, map size, toggle buttons, a
 * moon-based time recommendation) and runs the monster's swarm ability. The swarm takes one of two
 * paths. If a gnome or banger catalog entry with a setup is found, the host spawns real game
 * enemies in a coroutine, records them in the shared _summoned set, pins them around the monster
 * and later kills them. Otherwise every client builds local Minion objects that the host simulates
 * and streams to the others. SwarmAssistTick steers the real enemies and applies touch damage four
 * times a second, while MinionTick moves, animates and (on the host) broadcasts the minions every
 * frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        // =========== main menu layout ===========
        /// <summary>Round status for everyone, abort button and scoreboard for the host.</summary>
        void DrawSimpleMenu(Rect body, float u)
        {
            // Every player gets the status and scoreboard below. Non-hosts first see the host-only
            // notice, and a host outside a level sees the level notice instead.
            GUILayout.BeginArea(body);
            if (!IsHost) GUILayout.Label(L.HostOnly, _mSmall);
            else if (!InLevel()) GUILayout.Label(L.OnlyInLevel, _mSmall);

            if (RoundActive)
            {
                GUILayout.Label("<b>" + L.RoundRunning + "</b>", _mSmall);
                // The ability name shows "-" when no monster object exists yet.
                if (Seeker != null) GUILayout.Label(L.MonsterSpecialInfo(NameOf(Seeker) + ": " + _monsterName,
                                                                          _monster != null ? Abilities.Name(_monster.Ability) : "-"), _mSmall);
                // Only the host gets the abort button. It ends the round by sending the end
                // message with Winner.Aborted cast to its int code.
                if (IsHost && GUILayout.Button(L.Abort, _chBtnMain, GUILayout.Height(44 * u)))
                    Send(MsgEnd, (int)Winner.Aborted);
            }

            GUILayout.Space(12 * u);
            GUILayout.Label(L.ScoreTitle, _mSection);
            // The totals array may be shorter than the names array. A missing total prints as 0,
            // so with 3 names and 2 totals the third row reads "3. name  0".
            if (_sbNames.Length == 0) GUILayout.Label("<color=#a89a9c>" + L.NoScores + "</color>", _mSmall);
            for (int i = 0; i < _sbNames.Length; i++)
                GUILayout.Label($"{i + 1}. {_sbNames[i]}  <b>{(i < _sbTotal.Length ? _sbTotal[i] : 0)}</b>", _mSmall);
            // The reset button appears only for the host and only when there is at least one score
            // row.
            if (IsHost && _sbNames.Length > 0 && GUILayout.Button(L.ResetScores, _chBtn, GUILayout.Height(34 * u)))
                HostResetScores();

            GUILayout.EndArea();
        }

        // =========== map / settings ===========
        void DrawMapSize(float u)
        {
            GUILayout.Space(6 * u);
            int cur = CurrentLevelNumber();
            // A configured level of 0 or less means keep the current level size.
            int wanted = Plugin.MapLevel.Value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.MapSize, _mSmall, GUILayout.Width(_rulesW * 0.45f));
            GUILayout.Label(wanted <= 0 ? L.MapSizeKeep(cur) : L.MapSizeLevel(wanted), _mSmall, GUILayout.Width(_rulesW * 0.53f));
            GUILayout.EndHorizontal();
            // The slider value is rounded and written straight back to the config every frame it
            // is drawn, so 7.4 is stored as 7.
            Plugin.MapLevel.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(wanted, 0f, 20f, GUILayout.Width(_rulesW)));
            GUILayout.Label("<color=#a89a9c>" + L.MapSizeHint(cur, MoonPhase()) + "</color>", _mSmall, GUILayout.Width(_rulesW));
            // The button names the level that will load: the configured one if above 0, otherwise
            // the current level.
            if (GUILayout.Button(L.LoadNewMap(Plugin.MapLevel.Value > 0 ? Plugin.MapLevel.Value : cur), _chBtn,
                    GUILayout.Height(34 * u), GUILayout.Width(_rulesW)))
            {
                // The menu is closed before the host load starts.
                _menuOpen = false;
                HostLoadMap(null);
            }
            GUILayout.Space(6 * u);
        }

        bool MenuToggle(string label, bool value, float u)
        {
            // The chosen pill style is shared, so setting wordWrap here changes it for every later
            // use.
            var s = value ? _pillOn : _pillOff;
            // IMGUI doesn't wrap text by default.
            s.wordWrap = true;
            string t = (value ? "<color=#7dff8a>[" + L.On + "]</color>  " : "<color=#a89a9c>[" + L.Off + "]</color>  ") + label;
            // The button grows to fit the wrapped label at the rules width plus 8*u padding, but
            // is never shorter than 34*u.
            float h = Mathf.Max(34 * u, s.CalcHeight(new GUIContent(t), _rulesW) + 8 * u);
            // A click returns the flipped value. The caller must store the return value, because
            // the bool argument is a copy.
            if (GUILayout.Button(t, s, GUILayout.Height(h), GUILayout.Width(_rulesW))) value = !value;
            GUILayout.Space(4 * u);
            return value;
        }

        // =========== recommended settings per moon ===========
        // Later moons drag the round out, so recommend a longer hunt and give the hiders a
        // longer head start.
        internal static float RecommendedHuntTime(int phase) => Mathf.Min(480f, 180f + 60f * phase);
        /// <summary>
        /// Capped at 75 s. The hide time never drops below 30 s. For the hunt time: phase 0
        /// gives 180 s, phase 2 gives 300 s, and from phase 5 on it stays at the 480 s cap.
        /// </summary>
        internal static float RecommendedHideTime(int phase) => Mathf.Min( 75f, 30f + 10f * phase);

        void DrawTimeRecommendation(float u)
        {
            int phase = MoonPhase();
            float hunt = RecommendedHuntTime(phase), hide = RecommendedHideTime(phase);
            string moon = MoonName(phase);
            // The recommendation counts as applied when both config times are within 1 s of it.
            // For phase 2 (hunt 300 s, hide 50 s), a RoundTime of 300.4 and a HideTime of 50 give
            // a disabled button showing the check mark.
            bool already = Mathf.Abs(Plugin.RoundTime.Value - hunt) < 1f && Mathf.Abs(Plugin.HideTime.Value - hide) < 1f;
            GUILayout.BeginHorizontal();
            GUILayout.Label("<color=#ffd34d>★</color> <color=#bfb3b5>" + L.TimeRecommendation(phase, moon, hide, hunt) + "</color>",
                _mSmall, GUILayout.Width(Mathf.Max(40f, _rulesW - 96 * u)));
            // GUI.enabled greys out the Apply button once the values match.
            GUI.enabled = !already;
            if (GUILayout.Button(already ? "✓" : L.Apply, _chBtn, GUILayout.Width(90 * u), GUILayout.Height(28 * u)))
            {
                Plugin.RoundTime.Value = hunt;
                Plugin.HideTime.Value = hide;
            }
            // GUI.enabled is restored so that controls drawn after this row stay usable.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(6 * u);
        }

        /// <summary>The moon's name as the game reports it, null if unknown.</summary>
        static string MoonName(int phase)
        {
            // Any exception from the game's moon lookup, and an empty name, both yield null.
            try
            {
                var rm = RunManager.instance;
                string nm = rm != null ? rm.MoonGetName(phase) : null;
                return string.IsNullOrEmpty(nm) ? null : nm;
            }
            catch { return null; }
        }

        /// <summary>
        /// A case-insensitive substring test on the monster name. A null name counts as not a
        /// banger.
        /// </summary>
        bool MonsterIsBanger =>
            (_monsterName ?? "").ToLowerInvariant().Contains("bang");
        /// <summary>
        /// Membership in the static _summoned set, which HostSpawnRealSwarm fills and KillSummoned
        /// drains.
        /// </summary>
        internal static bool IsSummoned(EnemyParent p) => p != null && _summoned.Contains(p);

        /// <summary>
        /// The real monster brought along via the spawn monster. For that, it has to look as
        /// similar as possible to the hunter itself.
        ///</summary>
        MonsterCatalog.Entry RealSwarmEntry()
        {
            // Without a level generator there is no spawn path, so null sends OnSwarm to the
            // minion fallback.
            if (LevelGenerator.Instance == null) return null;
            var cur = MonsterCatalog.Find(_monsterName);
            string nm = cur != null ? cur.Name.ToLowerInvariant() : "";
            // The current monster's own entry is used only if its name contains "gnome" or "bang"
            // and it has a spawn setup. The fallback below returns null if no gnome entry has a
            // setup.
            if (cur != null && cur.Setup != null && (nm.Contains("gnome") || nm.Contains("bang")))
                return cur;
            // Otherwise fall back to the first gnome entry.
            return MonsterCatalog.Entries.FirstOrDefault(x => x.Name.ToLowerInvariant().Contains("gnome") && x.Setup != null);
        }

        /// <summary>
        /// Spawn real Gnomes/Bangers with EnemySpawn and hand them over to the swarm.
        ///</summary>
        IEnumerator HostSpawnRealSwarm(MonsterCatalog.Entry entry, Vector3 center, Vector3 fwd)
        {
            // _despawnPauseUntil is held 4 s ahead while spawning. It is cleared at the end or
            // when nothing appears. After an EnemySpawn exception it is left to expire on its own.
            _despawnPauseUntil = Time.time + 4f;
            var dir = EnemyDirector.instance;
            // Existing enemies and directors stay out of the count.
            var before = new HashSet<EnemyParent>(UnityEngine.Object.FindObjectsOfType<EnemyParent>());
            if (dir != null && dir.enemiesSpawned != null)
                before.UnionWith(dir.enemiesSpawned.Where(x => x != null));
            // Directors that already exist are recorded so that only newly created ones get
            // repositioned.
            var directorsBefore = new HashSet<MonoBehaviour>(
                UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(IsGroupDirector));

            var fresh = new List<EnemyParent>();
            // Up to three tries to get at least five new enemies.
            for (int tries = 0; tries < 3 && fresh.Count < 5; tries++)
            {
                // A throwing EnemySpawn ends the whole coroutine, including any enemies already
                // found.
                try { LevelGenerator.Instance.EnemySpawn(entry.Setup, center); }
                catch (Exception e) { Plugin.Log.LogWarning("[Swarm] EnemySpawn failed: " + e.Message); yield break; }
                yield return new WaitForSeconds(0.3f);

                var now = new HashSet<EnemyParent>(UnityEngine.Object.FindObjectsOfType<EnemyParent>());
                if (dir != null && dir.enemiesSpawned != null) now.UnionWith(dir.enemiesSpawned.Where(x => x != null));
                fresh = now.Where(p => !before.Contains(p)).ToList();
                // Every new enemy goes into _summoned at once, including ones that end up above
                // the keep limit.
                foreach (var f in fresh) _summoned.Add(f);
            }
            // No new enemies at all: the pause is cleared and nothing more happens.
            if (fresh.Count == 0) { _despawnPauseUntil = 0; Plugin.Log.LogWarning("[Swarm] no enemies appeared"); yield break; }

            // Move the new group directors to the spawn point.
            foreach (var d in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(IsGroupDirector)
                                         .Where(d => !directorsBefore.Contains(d)))
                Compat.Call(d, "SetPosition", center);
            // A short wait after moving the directors, before the enemies are placed.
            yield return new WaitForSeconds(0.3f);

            // Place up to eight in an arc 1.6 m around the monster; any extra ones are removed after a few seconds.
            var kept = new List<EnemyParent>();
            var spots = new List<Vector3>();
            for (int k = 0; k < fresh.Count; k++)
            {
                var e = fresh[k];
                if (e == null) continue;
                // Enemies past MaxSwarmKeep are left unplaced and scheduled for KillSummoned 4 s
                // later.
                if (k >= MaxSwarmKeep) { var extra = e; Later(4f, () => KillSummoned(extra)); continue; }
                // The angle steps 25° per index, starting at -90° from the monster's forward
                // direction. Index 0 sits at -90°, index 4 at +10° and index 7 at +85°, each 1.6 m
                // from the center.
                Vector3 spot = center + Quaternion.Euler(0, -90f + k * 25f, 0) * fwd * 1.6f;
                // The spot is snapped to the navmesh if a point lies within 2 m. Otherwise the raw
                // arc point is kept.
                if (NavMesh.SamplePosition(spot, out var nh, 2f, NavMesh.AllAreas)) spot = nh.position;
                // kept and spots are parallel lists, so spots[i] is the target for kept[i] in the
                // loop below.
                _summoned.Add(e); kept.Add(e); spots.Add(spot);

                // Fields and methods are reached through Compat by name. The enemy is marked as
                // past its first spawn point, its despawn timer is zeroed, it is spawned if needed
                // and given a 40 s spawned timer.
                Compat.Set(e, "firstSpawnPointUsed", true); // these spots are definitive
                Compat.Set(e, "DespawnedTimer", 0f);
                if (!Compat.Get<bool>(e, "Spawned", false)) Compat.Call(e, "Spawn");
                Compat.Call(e, "SpawnedTimerSet", 40f);
            }

            // Re-apply the director position and the spots a few times in case the game moved them.
            for (int tries = 0; tries < 3; tries++)
            {
                // The first pass waits 0.4 s, and the later passes wait 0.6 s.
                yield return new WaitForSeconds(tries == 0 ? 0.4f : 0.6f);
                // Only directors created by this spawn are moved back to the center.
                foreach (var d in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(IsGroupDirector)
                                             .Where(d => !directorsBefore.Contains(d)))
                    Compat.Call(d, "SetPosition", center);
                for (int i = 0; i < kept.Count; i++)
                {
                    var e = kept[i];
                    if (e == null) continue;
                    // Enemies that are not yet spawned are spawned again on each pass.
                    if (!Compat.Get<bool>(e, "Spawned", false)) Compat.Call(e, "Spawn");
                    var en = Compat.Get<Enemy>(e, "Enemy", null);
                    // An enemy is teleported back only when it has drifted more than 2 m from its
                    // assigned spot.
                    if (en != null && Vector3.Distance(en.transform.position, spots[i]) > 2f)
                        Compat.Call(en, "EnemyTeleported", spots[i]);
                }
            }
            // Placement is done, so the pause is cleared.
            _despawnPauseUntil = 0;
            Plugin.Log.LogInfo($"[Swarm] {kept.Count} real '{entry.Name}' spawned");
            LogSwarm(kept, center);
            // The lifetime coroutine owns the kept list from here and kills those enemies when it
            // ends.
            StartCoroutine(HostSwarmLifetime(kept));
        }

        /// <summary>Diagnostic log of each spawned swarm member.</summary>
        void LogSwarm(List<EnemyParent> list, Vector3 center)
        {
            foreach (var e in list)
            {
                // Destroyed entries are still logged so the count matches the kept list.
                if (e == null) { Plugin.Log.LogInfo("[Swarm]  - (destroyed)"); continue; }
                var en = Compat.Get<Enemy>(e, "Enemy", null);
                // The position comes from the Enemy component if one is found, otherwise from the
                // parent's transform. Missing parts print as "?".
                var pos = en != null ? en.transform.position : e.transform.position;
                var enableChild = e.transform.Find("Enable");
                Plugin.Log.LogInfo($"[Swarm]  - {e.name}: spawned={Compat.Get<bool>(e, "Spawned", false)} " +
                    $"enable={(enableChild != null ? enableChild.gameObject.activeInHierarchy.ToString() : "?")} " +
                    $"dist to monster={Vector3.Distance(pos, center):0.0}m " +
                    $"state={(en != null ? Compat.Get<object>(en, "CurrentState", null)?.ToString() : "?")}");
            }
        }

        /// <summary>
        /// Directors are matched by type name only, so any MonoBehaviour with either exact name
        /// qualifies.
        /// </summary>
        static bool IsGroupDirector(MonoBehaviour m) =>
            m != null &&
            (m.GetType().Name == "EnemyGnomeDirector" || m.GetType().Name == "EnemyBangDirector");

        /// <summary>Remove the swarm after its lifetime or as soon as the round ends.</summary>
        IEnumerator HostSwarmLifetime(List<EnemyParent> list)
        {
            // Polled every 0.5 s, so removal can lag the lifetime or the end of the round by up to
            // half a second.
            float end = Time.time + MinionLife;
            while (Time.time < end && RoundActive) yield return new WaitForSeconds(0.5f);
            // KillSummoned skips entries that were already destroyed.
            foreach (var e in list) KillSummoned(e);
        }

        static void KillSummoned(EnemyParent p)
        {
            if (p == null) return;
            // Removal from _summoned happens first, so the assist tick stops steering this enemy
            // even if the kill calls below fail.
            _summoned.Remove(p);
            // Prefer Death, fall back to Despawn
            var hp = p.GetComponentInChildren<EnemyHealth>(true);
            // EnemyHealth is searched in inactive children too. Despawn runs when there is no
            // health component or when Compat reports that the Death call failed.
            if (hp == null || !Compat.Call(hp, "Death", Vector3.up)) Compat.Call(p, "Despawn");
        }

        static void DestroyEnemy(EnemyParent p)
        {
            if (p == null) return;
            // In multiplayer, only the master client removes the networked object through Photon,
            // via the PhotonView found on the enemy or its parents.
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
            {
                var pv = p.GetComponentInParent<PhotonView>();
                if (pv != null) { PhotonNetwork.Destroy(pv.gameObject); return; }
            }
            // Single player, a non-master client, or no PhotonView: the GameObject is destroyed
            // locally.
            UnityEngine.Object.Destroy(p.gameObject);
        }
        bool NearSummoned(Vector3 pos)
        {
            // True if any living summoned enemy is within 6 m of pos, measured from its Enemy
            // component if found, else from the parent.
            foreach (var s in _summoned)
            {
                if (s == null) continue;
                var en = Compat.Get<Enemy>(s, "Enemy", null);
                if (Vector3.Distance(en != null ? en.transform.position : s.transform.position, pos) < 6f) return true;
            }
            return false;
        }

        // =========================================================================
        // Swarm AI (host-only)
        // The real enemies manage their own movement/attack; the host just steers which hider they
        // target (SetChaseTarget), which directors run the attack, and applies damage on contact.
        // =========================================================================

        void SwarmAssistTick()
        {
            // Runs only on the host, only while hunting, and only when real summoned enemies
            // exist.
            if (!IsHost || Phase != Phase.Hunting || _summoned.Count == 0) return;
            if (Time.time < _swarmAssistAt) return;
            // Throttled to one pass every 0.25 s.
            _swarmAssistAt = Time.time + 0.25f;
            // Per-enemy logging happens on at most one pass every 2 s; the next log time is set at
            // the end of the tick.
            bool log = Time.time >= _swarmLogAt;

            var hiders = AliveHiders();
            var dummies = AliveDummies();

            // The set is copied because destroyed and exploded enemies are removed during the
            // loop.
            foreach (var p in _summoned.ToList())
            {
                if (p == null) { _summoned.Remove(p); continue; }
                var en = Compat.Get<Enemy>(p, "Enemy", null) ?? p.GetComponentInChildren<Enemy>();
                if (en == null) continue;
                var rigid = Compat.Get<EnemyRigidbody>(en, "Rigidbody", null) ?? p.GetComponentInChildren<EnemyRigidbody>();
                // The rigidbody position is preferred over the transform when both the
                // EnemyRigidbody and its rb exist.
                var ep = rigid != null && rigid.rb != null ? rigid.rb.position : en.transform.position;
                // An EnemyBang component, even on an inactive child, marks the enemy as a banger.
                // Otherwise it is treated as a gnome.
                bool banger = p.GetComponentInChildren<EnemyBang>(true) != null;

                // Nearest hider that the enemy can actually see (line cast to head height)
                PlayerAvatar best = null; float bestD = SwarmSight;
                foreach (var h in hiders)
                {
                    var hiderPos = PlayerPos(h) + Vector3.up * 0.8f;
                    float d = Vector3.Distance(ep, hiderPos);
                    if (d >= bestD) continue;
                    // The sight line runs from 0.4 m above the enemy to 0.8 m above the hider. A
                    // hit on a player collider or on any enemy does not block the view, and no hit
                    // at all means the hider is seen.
                    if (Physics.Linecast(ep + Vector3.up * 0.4f, hiderPos, out var hit, ~0, QueryTriggerInteraction.Ignore) &&
                        !IsPlayerCollider(hit.collider) && hit.collider.GetComponentInParent<EnemyParent>() == null)
                        continue;
                    best = h; bestD = d;
                }
                if (log)
                {
                    float nearest = hiders.Count > 0 ? hiders.Min(h => Vector3.Distance(PlayerPos(h), ep)) : -1f;
                    Plugin.Log.LogInfo($"[Swarm] {(banger ? "Banger" : "Gnome")} {p.name}: nearest hider {nearest:0.0} m, sees {best?.photonView.ViewID.ToString() ?? "nobody"}");
                }
                if (best != null)
                {
                    // The chosen hider becomes both this enemy's chase target and the target of
                    // the matching group director singleton.
                    Compat.Call(en, "SetChaseTarget", best);
                    var director = banger ? (object)EnemyBangDirector.instance : EnemyGnomeDirector.instance;
                    if (director != null) Compat.Call(director, "SetTarget", best);
                }

                // Touch: Gnome hit per second / Banger explodes once and despawns
                if (_swarmHitAt.TryGetValue(p, out float next) && Time.time < next) continue;
                // Contact is measured from 0.5 m above the hider to 0.3 m above the enemy. Dummies
                // are checked only when no hider is in reach.
                var hurt = hiders.FirstOrDefault(h => Vector3.Distance(PlayerPos(h) + Vector3.up * 0.5f, ep + Vector3.up * 0.3f) <= SwarmTouch);
                var dummy = hurt == null ? dummies.FirstOrDefault(d => d != null && Vector3.Distance(d.transform.position, ep) <= SwarmTouch) : null;
                if (hurt == null && dummy == null) continue;

                if (banger)
                {
                    Plugin.Log.LogInfo($"[Swarm] Banger {p.name} explodes next to a hider");
                    Effects.Shockwave(ep + Vector3.up * 0.5f, 6f, new Color(1f, 0.6f, 0.2f), 0.4f);
                    // The explosion hurts every hider and dummy within BangerRadius, not just the
                    // one that triggered it, and then the banger is killed.
                    foreach (var h in hiders)
                        if (Vector3.Distance(PlayerPos(h), ep) <= BangerRadius) HostDamage(h, SwarmBangerDamage, "banger");
                    foreach (var d in dummies)
                        if (d != null && Vector3.Distance(d.transform.position, ep) <= BangerRadius) HostDamageDummy(d, SwarmBangerDamage, ep, "banger");
                    _swarmHitAt[p] = float.MaxValue;
                    KillSummoned(p);
                }
                else
                {
                    // A gnome hits at most one target per second: the first hider in reach, else
                    // the first dummy.
                    _swarmHitAt[p] = Time.time + 1f;

                    if (hurt != null) HostDamage(hurt, SwarmGnomeDamage, "gnome"); else HostDamageDummy(dummy, SwarmGnomeDamage, ep, "gnome");
                }
            }
            if (log) _swarmLogAt = Time.time + 2f;
        }

        // =========================================================================
        // Own minions: not enemies, just host-simulated chasers with touch damage
        // =========================================================================

        void OnSwarm(Vector3 origin)
        {
            // The swarm centers on the seeker. The message origin is used only when there is no
            // seeker.
            Vector3 c = Seeker != null ? PlayerPos(Seeker) : origin;
            Vector3 fwd = MonsterForward();

            // Real Gnomes/Bangers over the game's own spawn path; only the host spawns them.
            var real = RealSwarmEntry();
            // Every client roars, but only the host spawns real enemies. Returning here skips the
            // local minions entirely.
            if (real != null)
            {
                if (_monster != null) _monster.PlayRoar();
                if (IsHost) StartCoroutine(HostSpawnRealSwarm(real, c, fwd));
                return;
            }

            bool banger = MonsterIsBanger;
            for (int i = 0; i < MinionCount; i++)
            {
                // Five offsets at -60°, -30°, 0°, 30° and 60° from fwd, each 1.5 m
                // from the center.
                Vector3 off = Quaternion.Euler(0, -60f + i * 30f, 0) * fwd * 1.5f;
                Vector3 wp = c + off;
                // Each offset point is snapped to the navmesh if one lies within 2 m.
                if (NavMesh.SamplePosition(wp, out var nh, 2f, NavMesh.AllAreas)) wp = nh.position;

                // Pos and NetPos start equal, so non-host smoothing begins at rest. The first hit
                // can come 0.5 s after summoning.
                var m = new Minion
                {
                    Id = ++_minionSerial, Banger = banger,
                    Pos = wp, NetPos = wp,
                    Yaw = Quaternion.LookRotation(fwd).eulerAngles.y, NetYaw = Quaternion.LookRotation(fwd).eulerAngles.y,
                    DieAt = Time.time + MinionLife, NextHit = Time.time + 0.5f,
                    // Fixed per minion so they can't cluster heavily on one player
                    Offset = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 0, UnityEngine.Random.Range(-0.6f, 0.6f)),
                    Go = _monster != null ? _monster.CloneBodyForMinion() : null,
                };
                // Without a cloned body, a half-size capsule with its collider removed stands in
                // as the visual.
                if (m.Go == null) { m.Go = GameObject.CreatePrimitive(PrimitiveType.Capsule); UnityEngine.Object.Destroy(m.Go.GetComponent<Collider>()); m.Go.transform.localScale = Vector3.one * 0.5f; }
                m.Anim = m.Go.GetComponentInChildren<Animator>();
                m.Go.transform.position = wp;
                // Each client appends its own minions. MinionTick then drives them from the host
                // AI or from network positions.
                _minions.Add(m);
                Effects.Shockwave(wp + Vector3.up * 0.3f, 1.5f, Abilities.UnityColor(AbilityType.Swarm), 0.4f);
            }
            if (_monster != null) _monster.PlayRoar();
            Plugin.Log.LogInfo($"[Monster] swarm: {MinionCount} {(banger ? "bangers" : "minions")} summoned");
        }

        void MinionTick()
        {
            if (_minions.Count == 0) return;
            float dt = Time.deltaTime;
            // Iterating backwards lets entries be removed without skipping the next one.
            for (int i = _minions.Count - 1; i >= 0; i--)
            {
                var m = _minions[i];
                if (m.Go == null) { _minions.RemoveAt(i); continue; }
                // Expired minions go to KillMinion with false as the second argument.
                if (Time.time >= m.DieAt) { KillMinion(m, false); continue; }

                bool moving;
                // The host simulates the minions only during the hunt. Clients, and the host in
                // other phases, glide toward the last received position instead.
                if (IsHost && Phase == Phase.Hunting) moving = HostMinionAI(m, dt);
                else
                {
                    Vector3 prev = m.Pos;
                    // Smoothing with 1 - exp(-12*dt) does not depend on frame rate. At 60 fps, dt
                    // is about 0.0167, so about 18% of the remaining gap closes each frame.
                    m.Pos = Vector3.Lerp(m.Pos, m.NetPos, 1 - Mathf.Exp(-12f * dt));
                    m.Yaw = Mathf.LerpAngle(m.Yaw, m.NetYaw, 1 - Mathf.Exp(-12f * dt));
                    // A minion counts as moving if it moved more than 1 cm this frame, since a
                    // squared distance of 0.0001 equals 0.01 m.
                    moving = (m.Pos - prev).sqrMagnitude > 0.0001f;
                }
                // Go is checked again after the update step, before its transform is touched.
                if (m.Go == null) continue;
                m.Go.transform.position = m.Pos;
                m.Go.transform.rotation = Quaternion.Euler(0, m.Yaw, 0);
                AnimateMinion(m, moving);

                // Pulse the visual while the fuse burns
                if (m.FuseAt > 0f)
                {
                    // The scale pulses between 1 and 1.15 with a period of about 0.13 s. It is set
                    // absolutely, so it replaces the capsule's 0.5 scale.
                    float beat = 1f + 0.15f * Mathf.Abs(Mathf.Sin(Time.time * 25f));
                    m.Go.transform.localScale = Vector3.one * beat;
                }
            }

            // Host: send positions (~10/s, compact floats array)
            if (IsHost && SemiFunc.IsMultiplayer() && Time.time >= _minionSendAt && _minions.Count > 0)
            {
                _minionSendAt = Time.time + 1f / 10f;
                // Five floats per minion: Id, x, y, z, yaw. Three minions give a 15-float array,
                // and Ids stay exact as floats up to 2^24.
                var arr = new float[_minions.Count * 5];
                for (int i = 0; i < _minions.Count; i++)
                {
                    var m = _minions[i];
                    arr[i * 5] = m.Id; arr[i * 5 + 1] = m.Pos.x; arr[i * 5 + 2] = m.Pos.y; arr[i * 5 + 3] = m.Pos.z;
                    arr[i * 5 + 4] = m.Yaw;
                }
                // The array is wrapped in an object[] so that it travels as a single event
                // parameter over the unreliable channel.
                SendUnreliable(MsgMinionState, new object[] { arr });
            }
        }
    }
}
