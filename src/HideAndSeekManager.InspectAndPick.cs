/*
 * Runs the host-side chase, hit and fuse logic for summoned minions and applies their networked
 * position and death messages on each machine. It also drives the post-round inspection window
 * with its skip vote and starts the next round once the level is ready. The timed item-pick phase
 * at the start of a round, with its own skip vote, and the lobby monster showcase and menu page
 * buttons live here too. The host methods decide outcomes and some broadcast them through Send,
 * while the On* handlers turn the received seconds-left values into local Time.time deadlines.
 * Shared fields such as _minions, _inspectEndAt, _nextRoundAt, _pickEndAt and _phaseEndTime link
 * the per-frame ticks, the message handlers and the IMGUI draw methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager
    {
        // ---------- summoned per-player minions ----------
        // host only: chase the nearest hider / dummy (or trail the seeker), hit or fuse,
        // walk along a navmesh path. Returns true while the minion is moving.
        private bool HostMinionAI(Minion m, float dt)
        {
            // The nearest victim wins across both lists; a dummy replaces a hider only if it is
            // strictly closer, and each pick clears the other reference so at most one victim is
            // kept. Example: hider at 3 m and dummy at 2 m gives dist 2 with the dummy as the
            // victim.
            Vector3? target = null;
            float dist = float.MaxValue;
            PlayerAvatar hider = null;
            TestDummy dummy = null;
            foreach (var p in AliveHiders())
            {
                float d = Vector3.Distance(PlayerPos(p), m.Pos);
                if (d < dist)
                {
                    dist = d;
                    target = PlayerPos(p);
                    hider = p;
                    dummy = null;
                }
            }
            foreach (var t in AliveDummies())
            {
                float d = Vector3.Distance(t.transform.position, m.Pos);
                if (d < dist)
                {
                    dist = d;
                    target = t.transform.position;
                    dummy = t;
                    hider = null;
                }
            }
            // nobody to chase: stay around the seeker
            if (!target.HasValue && Seeker != null)
            {
                // The seeker's position plus the minion's own offset times three gives each minion
                // a separate trailing spot; with no victim, hasVictim stays false, so it never
                // hits or fuses here.
                target = PlayerPos(Seeker) + m.Offset * 3f;
                dist = Vector3.Distance(target.Value, m.Pos);
            }
            // No alive hider, no dummy and no seeker: the minion stands still.
            if (!target.HasValue) return false;

            bool hasVictim = hider != null || dummy != null;
            if (m.Banger)
            {
                // A negative FuseAt counts as unarmed; the fuse arms only within 1.6 m of a real
                // victim and goes off 0.8 s later. While armed the minion stops moving every
                // frame, even if the victim walks away.
                if (m.FuseAt < 0f && dist < 1.6f && hasVictim) m.FuseAt = Time.time + 0.8f;
                if (m.FuseAt > 0f)
                {
                    // After the explosion this is reached every frame; HostBangerExplode's
                    // Exploded flag keeps the repeat calls from dealing damage twice.
                    if (Time.time >= m.FuseAt) HostBangerExplode(m);
                    return false;
                }
            }
            else if (dist < 1.3f && Time.time >= m.NextHit && hasVictim)
            {
                // Melee minions hit at most once per second while within 1.3 m of the victim.
                m.NextHit = Time.time + 1f;
                if (hider != null) HostDamage(hider, GnomeDamage, "gnome");
                if (dummy != null) HostDamageDummy(dummy, GnomeDamage, m.Pos, "gnome");
                // Every trigger parameter whose name contains "attack" fires, so this works with
                // any controller that follows that naming.
                if (m.Anim != null)
                    foreach (var p in m.Anim.parameters)
                        if (p.type == AnimatorControllerParameterType.Trigger && p.name.ToLowerInvariant().Contains("attack"))
                            m.Anim.SetTrigger(p.nameHash);
            }
            // The 0.9 m stop distance lies inside the 1.3 m hit range, so a melee minion halts
            // where it can still strike.
            if (dist < 0.9f) return false;

            // Repaths at most every 0.4 s. The goal is the target plus the offset, snapped to the
            // navmesh within 2 m; a failed path or one with a single corner falls back to a
            // straight line.
            if (Time.time >= m.RepathAt)
            {
                m.RepathAt = Time.time + 0.4f;
                var path = new NavMeshPath();
                Vector3 goal = target.Value + m.Offset;
                if (NavMesh.SamplePosition(goal, out var hit, 2f, NavMesh.AllAreas)) goal = hit.position;
                if (NavMesh.CalculatePath(m.Pos, goal, NavMesh.AllAreas, path) && path.corners.Length > 1)
                    m.Path = path.corners;
                else
                    m.Path = new[] { m.Pos, goal };
                // Corner 0 is the minion's own start position, so walking begins at index 1.
                m.Corner = 1;
            }
            // The path is used up; the minion waits for the next repath.
            if (m.Corner >= m.Path.Length) return false;

            Vector3 to = m.Path[m.Corner] - m.Pos;
            // Within 0.2 m of a corner it moves on to the next one; returning true keeps the walk
            // animation on for that frame.
            if (to.magnitude < 0.2f)
            {
                m.Corner++;
                return true;
            }
            float speed = m.Banger ? 5f : 4.2f;
            // ClampMagnitude stops overshooting the corner: at 4.2 m/s and dt 0.02 a step is at
            // most 0.084 m, or the remaining distance if that is shorter.
            m.Pos += Vector3.ClampMagnitude(to, speed * dt);
            var flat = new Vector3(to.x, 0f, to.z);
            // Only the horizontal direction sets the facing. 1 - exp(-10 dt) makes the turn
            // frame-rate independent; at dt 0.016 it closes about 15% of the angle per frame.
            if (flat.sqrMagnitude > 0.001f)
                m.Yaw = Mathf.LerpAngle(m.Yaw, Quaternion.LookRotation(flat).eulerAngles.y, 1f - Mathf.Exp(-10f * dt));
            return true;
        }

        private void HostBangerExplode(Minion m)
        {
            // The flag makes repeat calls no-ops, since HostMinionAI keeps calling this every
            // frame once the fuse time has passed.
            if (m.Exploded) return;
            m.Exploded = true;
            foreach (var p in AliveHiders())
                if (Vector3.Distance(PlayerPos(p), m.Pos) <= BangerRadius) HostDamage(p, BangerDamage, "banger");
            foreach (var t in AliveDummies())
                if (Vector3.Distance(t.transform.position, m.Pos) <= BangerRadius) HostDamageDummy(t, BangerDamage, m.Pos, "banger");
            // Damage is dealt on the host only; the death message with exploded = true and the
            // blast position lets every machine play the effects through OnMinionDie.
            Send(MsgMinionDie, m.Id, true, m.Pos);
        }

        private void KillMinion(Minion m, bool exploded)
        {
            // The visual effects and the push only happen when a GameObject exists, but the minion
            // is always removed from _minions below.
            if (m.Go != null)
            {
                if (exploded)
                {
                    Effects.Shockwave(m.Pos + Vector3.up * 0.4f, 6.6000004f, new Color(1f, 0.7f, 0.3f), 0.45f);
                    // Only a local hider inside BangerRadius is thrown: 7 along the Away direction
                    // plus 3.5 upward, with a 0.4 s screen flash.
                    if (LocalHider(out var me) && Vector3.Distance(PlayerPos(me), m.Pos) <= BangerRadius)
                    {
                        LocalPush(Away(m.Pos, PlayerPos(me)) * 7f + Vector3.up * 3.5f);
                        _flashUntil = Time.time + 0.4f;
                    }
                }
                else
                {
                    Effects.Shockwave(m.Pos + Vector3.up * 0.3f, 1.2f, new Color(0.6f, 0.6f, 0.65f), 0.35f);
                }
                Destroy(m.Go);
            }
            m.Go = null;
            _minions.Remove(m);
        }

        // packed as id, x, y, z, yaw per minion
        private void OnMinionState(float[] data)
        {
            // Only complete five-float groups are read; a trailing partial group is ignored.
            // Example: length 12 gives groups at 0 and 5, then i = 10 fails since 14 < 12 is
            // false.
            for (int i = 0; i + 4 < data.Length; i += 5)
            {
                // The id travels as a float and is cast back; ids not in the local _minions list
                // are skipped.
                int id = (int)data[i];
                var m = _minions.FirstOrDefault(x => x.Id == id);
                if (m == null) continue;
                m.NetPos = new Vector3(data[i + 1], data[i + 2], data[i + 3]);
                m.NetYaw = data[i + 4];
            }
        }

        private void OnMinionDie(int id, bool exploded, Vector3 pos)
        {
            var m = _minions.FirstOrDefault(x => x.Id == id);
            if (m == null) return;
            // Takes the sender's position so the shockwave and the local push distance use the
            // same point where the host exploded it.
            m.Pos = pos;
            KillMinion(m, exploded);
        }

        private static void AnimateMinion(Minion m, bool moving)
        {
            // Without a runtime controller the parameters are not touched at all.
            if (m.Anim == null || m.Anim.runtimeAnimatorController == null) return;
            foreach (var p in m.Anim.parameters)
            {
                if (p.type != AnimatorControllerParameterType.Bool) continue;
                var n = p.name.ToLowerInvariant();
                // Every bool parameter named with "move" or "walk" follows the moving flag,
                // whatever the controller's exact names.
                if (n.Contains("move") || n.Contains("walk")) m.Anim.SetBool(p.nameHash, moving);
            }
        }

        private void ClearMinions()
        {
            // despawn the host's actual summons before dropping the ids - FreeObject is a
            // photon RPC, harmless while offline (guarded) and after a disconnect.
            if (IsHost)
                foreach (var s in _summoned.ToList()) KillSummoned(s);
            // The ids are dropped on every machine, but only the host despawns the real summons
            // first.
            _summoned.Clear();
            foreach (var m in _minions)
                if (m.Go != null) Destroy(m.Go);
            _minions.Clear();
        }

        // ---------- inspection window (host-paced): full heal + all eyes opened ----------
        private bool Inspecting => !RoundActive && Time.time < _inspectEndAt;

        private void OnInspect(float secondsLeft, int skip, int total)
        {
            // The state before the deadline is updated decides whether this message opens the
            // window; later updates only refresh the deadline and the vote counts.
            bool entering = !Inspecting && secondsLeft > 0f;
            // The host sends seconds left, which becomes a local deadline, so clocks on different
            // machines never need to match.
            _inspectEndAt = secondsLeft > 0f ? Time.time + secondsLeft : 0f;
            _inspectSkip = skip;
            _inspectTotal = total;
            // Zero or less closes the window: the local skip vote and the reveal list are reset.
            if (secondsLeft <= 0f)
            {
                _mySkip = false;
                _revealIds = new int[0];
                return;
            }
            if (!entering) return;

            // this machine enters its window: a revived (old seeker / dead hider) or
            // half-full player is restored to full health and WATCHES the swarm start
            _mySkip = false;
            var a = GameRefs.LocalAvatar;
            if (a == null) return;
            // A dead local player is revived first, so the heals below find a living avatar.
            if (!IsAlive(a)) Compat.Call(a, "Revive", true);
            // one full heal right as the swarm machine starts; ONE more only if the player
            // was hurt just now. Never a per-frame heal here: reviving a hider mid-round
            // leaves a brief gap where Inspecting can flip back to false and a per-frame
            // heal would also override a hit from the very first seconds.
            Later(1.5f, HealLocalFull);
            // Three timed heals at 1.5, 3.5 and 6 s; HealLocalFull does nothing at full health, so
            // the later ones only count if the player was hurt in between.
            Later(3.5f, HealLocalFull);
            Later(6f, HealLocalFull);
            Banner(L.InspectStart, new Color(0.5f, 0.85f, 1f), 4f);
        }

        private void HealLocalFull()
        {
            var a = GameRefs.LocalAvatar;
            PlayerHealth h = a != null ? a.playerHealth : null;
            if (h == null || !IsAlive(a)) return;
            // Missing fields fall back to 100. Example: health 40 of 100 heals by 60; at 100 of
            // 100 nothing is called.
            int health = Compat.Get(h, "health", 100), max = Compat.Get(h, "maxHealth", 100);
            if (health < max) Compat.Call(h, "Heal", max - health, true);
        }

        private void InspectKeys()
        {
            // The skip key is ignored while typing or while the menu or debug window is open, so
            // it can't double as text input.
            if (!Inspecting || GameRefs.IsTyping || _menuOpen || _debugOpen) return;
            var kb = Keyboard.current;
            if (kb == null || !kb[Plugin.SkipKey.Value].wasPressedThisFrame) return;
            // Each press flips the vote, so a second press takes it back.
            _mySkip = !_mySkip;
            // vote back to the host over the dumb photon pipe - the same path the whole menu
            // uses - instead of calling a host-only method directly
            Send(MsgVote, VoteSkip, _mySkip ? 1 : 0);
        }

        private void HostOnSkip(int actor, bool skip)
        {
            // One entry per actor; a later vote overwrites the earlier one.
            _hostSkip[actor] = skip;
        }

        private void KeepMonsterAfterRound()
        {
            // At most one after-round monster is kept; the previous one is removed before it is
            // replaced.
            if (_afterMonster != null) _afterMonster.Remove();
            _afterMonster = _monster;
            // so you can really see who won / what the killing monster looked like, shown as
            // the model only (full-body body stripped)
            if (_afterMonster != null && _afterMonster.IsLocalMonster) _afterMonster.SetBodyVisible(false);
        }

        private void RemoveAfterMonster()
        {
            if (_afterMonster != null) _afterMonster.Remove();
            _afterMonster = null;
        }

        private void HostScheduleNextRound(bool mapChange)
        {
            // Remembers the current generator so LevelReady can wait for a different instance
            // after a map change; a map change also waits 6 s instead of 3 s.
            _levelAtMapChange = mapChange ? LevelGenerator.Instance : null;
            _nextRoundAt = Time.time + (mapChange ? 6f : 3f);
        }

        private static bool OutsideLevels()
        {
            try
            {
                // True in the lobby menu, lobby, shop, menu level, main menu or arena; any
                // exception counts as still inside a level.
                return SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop()
                    || SemiFunc.MenuLevel() || SemiFunc.IsMainMenu() || SemiFunc.RunIsArena();
            }
            catch { return false; }   // no run manager this early - not "outside"
        }

        private void CancelAfterRound()
        {
            if (_afterRound != null) { StopCoroutine(_afterRound); _afterRound = null; }
            // Captured before the reset so the log line appears only when something was actually
            // pending.
            bool had = _voteOpen || _inspectEndAt > 0f || _nextRoundAt > 0f || _afterMonster != null || _revealIds.Length > 0;
            _voteOpen = false;
            _inspectEndAt = 0f;
            _nextRoundAt = 0f;
            _revealIds = new int[0];
            _voteResultUntil = 0f;
            RemoveAfterMonster();
            if (had) Plugin.Log.LogInfo("[AfterRound] cancelled – not in a level anymore");
        }

        private void NextRoundTick()
        {
            // The checks run in order: leaving the levels cancels everything, and an active round
            // clears the schedule. After that only the host acts, once the deadline has passed, no
            // vote is open and the level is ready.
            if (OutsideLevels()) { CancelAfterRound(); return; }
            if (RoundActive) { _nextRoundAt = 0f; return; }
            if (_nextRoundAt <= 0f || !IsHost || Time.time < _nextRoundAt || _voteOpen) return;
            if (!InLevel() || !LevelReady()) return;   // level still spinning up - try again shortly
            // The next seeker is resolved before the round starts, since HostStartRound follows
            // straight after.
            ResolveNextSeeker();
            HostStartRound();
            if (RoundActive)
            {
                _nextRoundAt = 0f;
                Plugin.Log.LogInfo("[AfterRound] next round started automatically");
            }
            else _nextRoundAt = Time.time + 5f;
        }

        // next round only while the new map is REALLY there: a level object back, generated,
        // the host's director out of the map-generation state - and this sits a few seconds
        // longer after a map change than after a plain round change.
        private bool LevelReady()
        {
            var lg = LevelGenerator.Instance;
            var gd = GameDirector.instance;
            // Generated defaults to true if it can't be read. After a map change the generator
            // must be a new instance, or 35 s must have passed since the scheduled time, so the
            // round still starts if the map stays the same.
            bool ready = lg != null && Compat.Get(lg, "Generated", true)
                      && (_levelAtMapChange == null || lg != _levelAtMapChange
                          || Time.time > _nextRoundAt + 35f)   // stuck fallback: same map stays
                      && gd != null && gd.currentState == GameDirector.gameState.Main;
            // Readiness must hold without a break; any failed check resets the timer.
            if (!ready) { _levelReadySince = 0f; return false; }
            if (_levelReadySince <= 0f) _levelReadySince = Time.time;
            // ReferenceEquals checks whether a map change was recorded at all, because Unity's ==
            // calls a destroyed old generator null. Example: scheduled at t = 100 (due 106), new
            // level ready at 110, round starts at 116.
            return Time.time - _levelReadySince >= (!ReferenceEquals(_levelAtMapChange, null) ? 6f : 0f);
        }

        private void DrawInspect(float sw, float u)
        {
            if (!Inspecting) return;
            // CeilToInt keeps the count from showing 0 early: 4.2 s left shows 5.
            string text = L.InspectCountdown(Mathf.CeilToInt(_inspectEndAt - Time.time)) + "\n"
                        + L.InspectSkip(Plugin.SkipKey.Value.ToString(), _mySkip, _inspectSkip, _inspectTotal);
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, fontSize = Mathf.RoundToInt(20 * u), richText = true };
            // A dark copy offset by 2 units is drawn first as a shadow, then the white text on
            // top.
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(2 * u, 62 * u, sw, 80 * u), text, style);
            GUI.color = Color.white;
            GUI.Label(new Rect(0, 60 * u, sw, 80 * u), text, style);
        }

        private void HostRechargeAll()
        {
            int n = 0;
            foreach (var b in UnityEngine.Object.FindObjectsOfType<ItemBattery>())
            {
                if (b == null) continue;
                // Uses the SetBatteryLife method when the call succeeds, otherwise writes
                // batteryLife directly; both paths count toward n.
                if (Compat.Call(b, "SetBatteryLife", 100)) { n++; continue; }
                Compat.Set(b, "batteryLife", 100f);
                n++;
            }
            Plugin.Log.LogInfo($"[Round] recharged {n} item(s)");
        }

        // ---------- free-for-all item pick: everyone running around ----------
        internal bool Picking => RoundActive && Phase == Phase.Hiding && Time.time < _pickEndAt;

        /// <summary>
        /// Picking exists only with a positive pick time and either the free item or classic mode.
        /// </summary>
        private bool RoundHasPicking => Plugin.PickSeconds.Value > 0f
                                     && (Plugin.FreeItem.Value || Plugin.Mode.Value == GameMode.Classic);

        private IEnumerator HostPickPhase(float seconds)
        {
            // Votes from an earlier round are cleared before this one counts.
            _hostPickSkip.Clear();
            // Waits up to 5 s for the round to reach Hiding; without that there is no pick phase.
            for (float t = 0f; t < 5f && (!RoundActive || Phase != Phase.Hiding); t += Time.deltaTime) yield return null;
            if (!RoundActive || Phase != Phase.Hiding)
            {
                Plugin.Log.LogWarning("[Pick] round didn't start – no item time");
                yield break;
            }
            Plugin.Log.LogInfo($"[Pick] item time {seconds:0} s");
            float end = Time.time + seconds;
            int last = -1;
            float sendAt = 0f;
            while (RoundActive && Phase == Phase.Hiding && Time.time < end)
            {
                // Total is at least 1; the phase ends early once the skip votes reach it.
                int total = Mathf.Max(1, AllPlayers().Count());
                int skip = _hostPickSkip.Count(kv => kv.Value);
                if (skip >= total) { Plugin.Log.LogInfo($"[Pick] everyone is done ({skip}/{total})"); break; }
                // Sends only when the skip count changes, plus a refresh every 5 s so late joiners
                // and drifting clocks catch up.
                if (skip != last || Time.time >= sendAt)
                {
                    Send(MsgPick, end - Time.time, skip, total);
                    last = skip;
                    sendAt = Time.time + 5f;
                }
                yield return null;
            }
            // Zero seconds is the end signal that OnPick uses to start the hide countdown.
            if (RoundActive) Send(MsgPick, 0f, 0, 0);
        }

        private void OnPick(float secondsLeft, int votes, int total)
        {
            if (!RoundActive) return;
            if (secondsLeft > 0f)
            {
                // An already passed deadline means this message opens the phase, so the banner and
                // the reset of the local vote happen once.
                bool starting = _pickEndAt <= Time.time;
                _pickEndAt = Time.time + secondsLeft;
                _pickVotes = votes;
                _pickTotal = total;
                if (starting)
                {
                    _myPickSkip = false;
                    Banner(L.PickStart, new Color(0.4f, 0.7f, 1f), 4f);
                }
            }
            else
            {
                _pickEndAt = 0f;
                _myPickSkip = false;
                // the hide countdown starts NOW, when the seekers are actually let loose -
                // the synced round timer before was still running out in the background
                if (Phase == Phase.Hiding) _phaseEndTime = Time.time + _hideDuration;
                Banner(L.PickOver, new Color(0.4f, 1f, 0.5f), 2.5f);
            }
        }

        private void PickTick()
        {
            if (!Picking) return;
            // hold the hide timer at its full length while you're still choosing
            _phaseEndTime = Time.time + _hideDuration;
            // Input is disabled for 0.2 s and refreshed each frame, so it stays locked until
            // picking ends or the cursor is wanted.
            if (!CursorWanted) Compat.Call(PlayerController.instance, "InputDisable", 0.2f);

            bool done = LocalPickDone();
            // the skip key toggles your mind any time while you're out there choosing:
            // "I'm done" early, or take the tick back if you weren't
            var kb = Keyboard.current;
            // A key press flips the vote; without a press, a finished pick votes done once. A
            // toggle-off while done is turned back on the next frame.
            if (kb != null && kb[Plugin.SkipKey.Value].wasPressedThisFrame && !GameRefs.IsTyping && !_menuOpen && !_debugOpen && !_freePickOpen)
            {
                _myPickSkip = !_myPickSkip;
                Send(MsgVote, VotePickSkip, _myPickSkip ? 1 : 0);
            }
            else if (done && !_myPickSkip)
            {
                _myPickSkip = true;
                Send(MsgVote, VotePickSkip, 1);
            }
        }

        // done = took your round items. The seeker only has to grab
        // ONE start weapon - they are stuck holding it, so that's enough for them.
        private bool LocalPickDone()
        {
            var a = GameRefs.LocalAvatar;
            // No local avatar counts as done, so a missing player never holds up the vote.
            if (a == null) return true;
            if (Seeker != null && GameRefs.IsLocal(Seeker))
            {
                // A seeker outside classic mode only needs the free item, if the round has one; in
                // classic mode the start weapon is required as well.
                if (!_roundClassic) return !_roundFreeItem || _freeItemTaken;
                return _startWeaponTaken && (!_roundFreeItem || _freeItemTaken);
            }
            // dead / no round items = nothing to pick, counted as done like the other votes
            return !_roundFreeItem || _freeItemTaken || !IsAlive(a);
        }

        private void HostOnPickSkip(int actor, bool skip)
        {
            // One entry per actor; HostPickPhase counts the true values.
            _hostPickSkip[actor] = skip;
        }

        private void DrawPick(float sw, float u)
        {
            if (!Picking) return;
            // Same layout as DrawInspect but 30 units lower, so both texts can show at once
            // without overlapping.
            string text = L.PickCountdown(Mathf.CeilToInt(_pickEndAt - Time.time)) + "\n"
                        + L.PickSkip(Plugin.SkipKey.Value.ToString(), _myPickSkip, _pickVotes, _pickTotal);
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperCenter,
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.RoundToInt(20 * u),
                richText = true
            };
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(2 * u, 92 * u, sw, 80 * u), text, style);
            GUI.color = Color.white;
            GUI.Label(new Rect(0, 90 * u, sw, 80 * u), text, style);
        }

        // =====================================================================
        //          MONSTER SHOWCASE (lobby analysis screen)
        // =====================================================================
        private static string ShowcaseTitle(ShowcaseEntry e)
        {
            // The None entry stands for the basics page that all monsters share.
            if (e.Ability == AbilityType.None) return L.ShowcaseBasics;
            // Entries tied to a single monster show its name in brackets after the ability name.
            return Abilities.Name(e.Ability) + (e.OnlyMonster != null ? " (" + e.OnlyMonster + ")" : "");
        }

        private static string ShowcaseMonsters(ShowcaseEntry e)
        {
            if (e.Ability == AbilityType.None) return L.AllMonsters;
            if (e.OnlyMonster != null) return e.OnlyMonster;
            // Lists every catalog monster whose ability matches; a dash is shown when none do.
            var names = MonsterCatalog.Entries.Where(m => Abilities.For(m) == e.Ability).Select(m => m.Name).ToList();
            return names.Count > 0 ? string.Join(", ", names) : "–";
        }

        private void DrawMenuPageButtons(Rect panel, float pad, float u)
        {
            float w = 210 * u, h = 38 * u, y = panel.y + 18 * u;
            // The two buttons are placed leftward from the panel's right edge, leaving room for a
            // 120-unit control and the gaps beside them.
            float x = panel.xMax - pad - 120 * u - 10 * u - w * 2 - 10 * u;
            // Each button toggles between its own page and Main, and its label shows "Back" while
            // its page is open.
            if (GUI.Button(new Rect(x, y, w, h), _menuPage == MenuPage.Showcase ? "◀ " + L.Back : L.MonsterShowcase, _chBtn))
                SetMenuPage(_menuPage == MenuPage.Showcase ? MenuPage.Main : MenuPage.Showcase);
            if (GUI.Button(new Rect(x + w + 10 * u, y, w, h), _menuPage == MenuPage.HowToPlay ? "◀ " + L.Back : L.HowToPlay, _chBtn))
                SetMenuPage(_menuPage == MenuPage.HowToPlay ? MenuPage.Main : MenuPage.HowToPlay);
        }

        private void SetMenuPage(MenuPage p)
        {
            _menuPage = p;
            // Restarts the showcase animation clock on every page change.
            _showcaseStart = Time.realtimeSinceStartup;
            // drop the pictures on every page change - the showcase reloads
            // the selected one, howtoplay its atlas page
            if (p != MenuPage.Showcase) ShowcaseArt.Unload();
            if (p != MenuPage.HowToPlay) UnloadHowToPlay();
        }

        private void DrawShowcase(Rect body, float u)
        {
            float gap = 16 * u;
            // The list takes 26% of the width; the info side gets the rest minus the gap.
            var left = new Rect(body.x, body.y, body.width * 0.26f, body.height);
            var right = new Rect(left.xMax + gap, body.y, body.width - left.width - gap, body.height);
            GUI.DrawTexture(left, Tex(new Color(0.10f, 0.075f, 0.08f, 1f)));
            GUI.DrawTexture(right, Tex(new Color(0.10f, 0.075f, 0.08f, 1f)));

            float pad = 10 * u, rowH = 44 * u, rowGap = 6 * u;
            var listArea = new Rect(left.x + pad, left.y + pad, left.width - 2 * pad, left.height - 2 * pad);
            // Content height fits every row, so the scroll range grows with the number of entries.
            var content = new Rect(0, 0, listArea.width - 18 * u, ShowcaseEntries.Length * (rowH + rowGap));
            _showcaseScroll = UiUtil.VScroll(listArea, _showcaseScroll, content);
            try
            {
                for (int i = 0; i < ShowcaseEntries.Length; i++)
                {
                    var e = ShowcaseEntries[i];
                    string col = e.Ability == AbilityType.None ? "#ff6b5a" : Abilities.Color(e.Ability);
                    string title = "<b><color=" + col + ">" + ShowcaseTitle(e) + "</color></b>";
                    if (!GUI.Button(new Rect(0, i * (rowH + rowGap), content.width, rowH), title,
                            i == _showcaseSel ? _cardSelStyle : _cardStyle)) continue;
                    // Clicking the selected entry again changes nothing; a new one restarts its
                    // animation and scrolls the info back to the top.
                    if (i != _showcaseSel)
                    {
                        // fresh animation, scroll back to the top
                        _showcaseSel = i;
                        _showcaseStart = Time.realtimeSinceStartup;
                        _showcaseInfoScroll = Vector2.zero;
                    }
                }
            }
            finally { GUI.EndScrollView(); }

            // Clamping keeps a stale selection index inside the array.
            var info = ShowcaseEntries[Mathf.Clamp(_showcaseSel, 0, ShowcaseEntries.Length - 1)];
            // the pictured monster animation: square black box sized to the drawing area
            float top = 150 * u;   // tall enough for three info lines
            // The square is limited by the width and by the height left after the 150-unit info
            // block, and is centred horizontally.
            float boxSize = Mathf.Min(right.width - 2 * pad, right.height - top - 3 * pad);
            var box = new Rect(right.x + (right.width - boxSize) / 2, right.y + pad, boxSize, boxSize);
            GUI.DrawTexture(box, Tex(Color.black));
            // The frame is chosen by the time since the selection or page change, so each new pick
            // starts from its first frame.
            var art = ShowcaseArt.Frame(info.Key, Time.realtimeSinceStartup - _showcaseStart);
            if (art != null) GUI.DrawTexture(box, art, ScaleMode.ScaleToFit);
            if (art != null)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.5f);
                GUI.Label(new Rect(box.x, box.yMax - 20 * u, box.width - 6 * u, 18 * u), L.DrawnBy, CreditsStyle(u));
                GUI.color = Color.white;
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(box.x, box.center.y - 20 * u, box.width, 40 * u), L.DrawingSoon, CenterStyle(u));
                GUI.color = Color.white;
            }

            // the analysis: key already in the title, then cooldown and monsters - then
            // the rest. Scrollable info panel under the drawing area.
            var infoArea = new Rect(right.x + pad, box.yMax + pad, right.width - 2 * pad, right.yMax - box.yMax - 2 * pad);
            string keyLine;
            string body2;
            if (info.Ability == AbilityType.None)
            {
                keyLine = "<b><color=#ff6b5a>" + L.ShowcaseBasics + "</color></b>   ·   " + L.AllMonsters;
                body2 = L.ShowcaseBasicsText;
            }
            else
            {
                keyLine = $"<b><color={Abilities.Color(info.Ability)}>{Abilities.Name(info.Ability)}</color></b>   ·   " +
                          $"{L.CooldownLabel}: {Abilities.Cooldown(info.Ability):0} s   ·   {L.MonstersLabel}: {ShowcaseMonsters(info)}";
                body2 = Abilities.Description(info.Ability);
            }

            // Fixed 260-unit content: longer descriptions are clipped rather than scrolled
            // further.
            var infoContent = new Rect(0, 0, infoArea.width - 18 * u, 260 * u);
            _showcaseInfoScroll = UiUtil.VScroll(infoArea, _showcaseInfoScroll, infoContent);
            try
            {
                GUI.Label(new Rect(0, 0, infoContent.width, 30 * u), keyLine, _mSmall);
                GUI.Label(new Rect(0, 32 * u, infoContent.width, 220 * u), body2, _mSmall);
            }
            finally { GUI.EndScrollView(); }
        }

        private GUIStyle CenterStyle(float u)
        {
            // Built once and cached; only the font size is updated each call to follow the UI
            // scale.
            if (_mCenter == null)
                _mCenter = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            _mCenter.fontSize = Mathf.RoundToInt(22 * u);
            return _mCenter;
        }

        private int HowToPlayPages
        {
            get
            {
                // A negative value means not loaded yet; after the first read the count is cached,
                // even when it is 0.
                if (_htpPageCount >= 0) return _htpPageCount;
                _htpPageCount = 0;
                using var s = typeof(ShowcaseArt).Assembly.GetManifestResourceStream("howtoplay/index.txt");
                // A missing resource or unparsable text leaves the count at 0, so no how-to-play
                // pages exist.
                if (s != null) using (var r = new StreamReader(s)) int.TryParse(r.ReadToEnd().Trim(), out _htpPageCount);
                return _htpPageCount;
            }
        }
    }
}
