/*
 * Runs the host's end-of-round scoring, resolves the seeker's melee strike against hiders or test
 * dummies, and carries every Hide-and-Seek message between clients. Send packs a message as
 * [Magic, type, args…]. Online it raises a reliable Photon event to all players, sender included,
 * so every client, host too, reacts through OnEvent and Handle; offline it calls Handle directly
 * with sender -1. Handle checks the magic tag, then dispatches on the type; round-state messages
 * are accepted only from the master client and ability messages only from the seeker. The host
 * answers a strike by damaging players, and in test rounds dummies, then reports through banners
 * and the log; HostSendScores pushes the scoreboard out as a MsgScore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    /// <summary>
    /// The game logic, on every client. The host's copy drives the round;
    /// the seeker's copy drives the monster; everyone renders and plays sounds.
    /// </summary>
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        private void HostSendScores()
        {
            // Test rounds and rounds without a seeker give no points. _roundSeekerId is set back
            // to -1 once the scores are sent, so a second call in the same round does nothing.
            if (_roundTest || _roundSeekerId < 0) return;
            // Make sure nobody stayed unrecorded.
            RecordEliminations(AliveHiders());
            int hiderCount = _hiderViewIds.Count;
            var round = new Dictionary<int, int>();                  // viewID → points
            foreach (int id in _hiderViewIds)
            {
                // A hider never caught gets one point per hider; a caught hider gets one point for
                // each other player who went out more than 0.05 s earlier. Example with hiders A,
                // B and C, where A goes out at 10 s, B at 20 s and C survives: A gets 0, B gets 1,
                // C gets 3. Two catches less than 0.05 s apart score each other equally.
                if (!_hiderOutTime.TryGetValue(id, out float t))
                    round[id] = hiderCount;                                           // never caught: full points
                else
                    round[id] = _hiderOutTime.Count(kv => kv.Key != id && kv.Value < t - 0.05f); // who was caught before them
            }
            // The seeker's entry is set after the hider loop, so it overwrites any hider score
            // under the same view ID.
            round[_roundSeekerId] = _seekerKilled.Count;             // kills are the seeker's only source
            foreach (var kv in round)
            {
                // Running totals are keyed by the string from _roundKeys, not by view ID; IDs
                // without a key add nothing. The name shown is refreshed from this round.
                if (!_roundKeys.TryGetValue(kv.Key, out string key)) continue;
                _totals.TryGetValue(key, out int old);
                _totals[key] = old + kv.Value;
                _totalNames[key] = _roundNames[kv.Key];
            }
            // Highest total first; equal totals are ordered by name.
            var keys = _totals.Keys.OrderByDescending(k => _totals[k]).ThenBy(k => _totalNames[k]).ToList();
            // Inverse map from key to this round's view ID. ToDictionary throws if two view IDs
            // share one key.
            var keyToId = _roundKeys.ToDictionary(kv => kv.Value, kv => kv.Key);
            string[] names = keys.Select(k => _totalNames[k]).ToArray();
            // Players who only have an earlier total get 0 points for this round.
            int[] roundPts = keys.Select(k => keyToId.TryGetValue(k, out int id) && round.TryGetValue(id, out int p) ? p : 0).ToArray();
            int[] totals = keys.Select(k => _totals[k]).ToArray();
            bool[] isSeeker = keys.Select(k => keyToId.TryGetValue(k, out int id) && id == _roundSeekerId).ToArray();
            Plugin.Log.LogInfo("[Score] " + string.Join(", ", names.Select((n, i) => $"{n} +{roundPts[i]} = {totals[i]}")));
            // The trailing true makes every client show the results for 10 seconds (see the
            // MsgScore case in Handle).
            Send(MsgScore, names, roundPts, totals, isSeeker, true);
            _roundSeekerId = -1;
        }

        private void HostResetScores()
        {
            _totals.Clear();
            _totalNames.Clear();
            // Empty arrays with false wipe every client's scoreboard and hide the results at once.
            Send(MsgScore, Array.Empty<string>(), Array.Empty<int>(), Array.Empty<int>(), Array.Empty<bool>(), false);
        }

        /// <summary>The seeker pressed RMB: hit anyone in range & view cone.</summary>
        private void HostHandleAttack(Vector3 pos, Vector3 forward)
        {
            // Strikes count only while hunting, with a seeker present and attacks not blocked.
            if (Phase != HideAndSeekMonster.Phase.Hunting || Seeker == null || AttackBlocked) return;
            int dmg = Plugin.AttackDamage.Value;
            forward.y = 0;
            // The aim is flattened to the ground plane. An aim close to straight up or down leaves
            // almost nothing, so the seeker body's facing is used instead.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Seeker.transform.forward;
            foreach (var h in AliveHiders())
                Plugin.Log.LogInfo($"[Monster] attack check: {NameOf(h)} at {FlatDistance(PlayerPos(h), pos):0.0}m, " +
                    $"height diff {PlayerPos(h).y - pos.y:0.0}m (range {_roundAttackRange:0.0}m)");
            // A hider is hit when it is within _roundAttackRange horizontally and AttackHeight
            // vertically. Beyond 1.2 m it must also lie in front: a dot product of at least 0.35,
            // roughly 69.5° to either side. Example with range 3: a hider 2 m away at 90° gives a
            // dot of 0 and is skipped, while one 1 m behind is still hit.
            foreach (var h in AliveHiders())
            {
                Vector3 hp = PlayerPos(h);
                Vector3 delta = hp - pos;
                Vector3 flat = new Vector3(delta.x, 0, delta.z);
                float flatDist = flat.magnitude;
                if (flatDist > _roundAttackRange || Mathf.Abs(delta.y) > AttackHeight) continue;
                if (flatDist > 1.2f && flat.sqrMagnitude > 0.001f
                    && Vector3.Dot(flat.normalized, forward) < 0.35f) continue;
                HostDamage(h, dmg, "attack");
            }
            // Only test rounds go on to the dummies. _attackCount counts strikes there.
            if (!_roundTest) return;
            _attackCount++;
            TestDummy nearest = null; float nearestDist = float.MaxValue, nearestAngle = 0;
            bool hit = false;
            foreach (var d in AliveDummies())
            {
                Vector3 delta = d.transform.position - pos;
                Vector3 flat = new Vector3(delta.x, 0, delta.z);
                float flatDist = flat.magnitude;
                float angle = flat.sqrMagnitude > 0.001f ? Vector3.Angle(flat, forward) : 0;
                // The nearest dummy is tracked whatever the range, so a miss can report how far
                // off the strike was.
                if (flatDist < nearestDist)
                {
                    nearestDist = flatDist; nearestAngle = angle; nearest = d;
                }
                if (flatDist > _roundAttackRange) continue;
                // Same cone test as for players. No zero-length guard is needed because flatDist
                // above 1.2 implies a non-zero vector.
                if (flatDist > 1.2f && Vector3.Dot(flat.normalized, forward) < 0.35f) continue;
                HostDamageDummy(d, dmg, pos, "attack");
                hit = true;
            }
            // A strike that hit any dummy leaves _lastAttackInfo as it was.
            if (!hit)
                _lastAttackInfo = nearest == null ? L.AttackMissNoTarget
                    : L.AttackMiss(nearest.DummyName, nearestDist, nearestAngle, _roundAttackRange);
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        private List<TestDummy> AliveDummies()
        {
            // Unity's overloaded null check also matches dummies whose objects were destroyed, so
            // these drop out of the list.
            _dummies.RemoveAll(d => d == null);   // destroyed (e.g. new scene)
            return _dummies.Where(d => !d.Dead).ToList();
        }

        private void KillDummy(TestDummy d, Vector3 from, string how)
        {
            // Already dead or destroyed dummies are ignored, so a kill is counted and announced
            // once.
            if (d == null || d.Dead) return;
            d.Kill(from);
            _killCount++;
            Banner(L.Caught(d.DummyName), new Color(1f, 0.35f, 0.2f), 2f);
            if (_monster != null) _monster.PlayAttack();
            Plugin.Log.LogInfo($"[Test] {d.DummyName} killed by {how} at {FlatDistance(from, d.transform.position):0.0}m");
        }

        /// <summary>Spawns dummies in a circle.</summary>
        private void SpawnDummyRing(Vector3 center, int count, float radius)
        {
            for (int i = 0; i < count; i++)
            {
                // Dummies are spread evenly around the circle. With count 4 they sit at 0°, 90°,
                // 180° and 270°; with count 0 nothing spawns.
                float a = i / (float)count * Mathf.PI * 2f;
                SpawnDummyAt(center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius);
            }
        }

        private void SpawnDummyAt(Vector3 pos)
        {
            // The cast starts 1.5 m above the point and reaches 6 m down, so it snaps to ground up
            // to 4.5 m below. Without a hit the point is used as given. Dummy numbers start at 1.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, -1, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            _dummies.Add(TestDummy.Spawn(pos, ++_dummyCounter));
        }

        // ---- test keys (host only) ----------------------------------------
        private void TestKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            if (kb[Key.F9].wasPressedThisFrame)
            {
                Plugin.Log.LogInfo("[Test] F9 pressed");
                // Holding Shift cycles backwards through the catalog.
                CycleMonster(kb[Key.LeftShift].isPressed ? -1 : 1);
            }
            if (kb[Key.F10].wasPressedThisFrame && Seeker != null)
            {
                // In front of the aim.
                Transform v = GameRefs.ViewTransform(Seeker);
                // The spot is 4 m ahead of the seeker's view direction, flattened. The body's
                // facing is used when there is no view transform or the view points straight up or
                // down.
                Vector3 f = v != null ? v.forward : Seeker.transform.forward;
                f.y = 0;
                if (f.sqrMagnitude < 0.001f) f = Seeker.transform.forward;
                SpawnDummyAt(SeekerPosition() + f.normalized * 4f);
                Plugin.Log.LogInfo("[Test] F10 dummy spawned");
            }
            if (kb[Key.F11].wasPressedThisFrame)  // debug info
                _debugOverlay = !_debugOverlay;
        }

        private void CycleMonster(int dir)
        {
            var all = MonsterCatalog.Entries;
            if (Seeker == null || all.Count == 0)
            {
                Plugin.Log.LogWarning($"[Test] cannot cycle: seeker {(Seeker == null ? "missing" : "ok")}, catalog {all.Count} monsters");
                Banner(L.NoMonsters, Color.white, 2f);
                return;
            }
            int cur = -1;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Name == _monsterName) cur = i;
            // The double modulo keeps the index in range for negative steps. Example with 5
            // entries: from index 0 with dir -1, (-1 % 5 + 5) % 5 = 4.
            cur = ((cur + dir) % all.Count + all.Count) % all.Count;
            SwitchMonster(all[cur].Name);
        }

        private void SwitchMonster(string name)
        {
            if (Seeker == null) return;
            // Any running laser is cancelled and the old visual removed before the new one is
            // built. If Create returns null, the requested name is still stored.
            _laserEndTime = -1;
            if (_monster != null) _monster.Remove();
            _monster = MonsterVisual.Create(Seeker, name, _roundScale);
            _monsterName = _monster != null ? _monster.MonsterName : name;
            Banner(_monsterName, new Color(1f, 0.6f, 0.4f), 1.5f);
            if (_monster != null) _monster.PlayRoar();
        }

        private void ClearDummies()
        {
            foreach (var d in _dummies)
                if (d != null) Destroy(d.gameObject);
            _dummies.Clear();
        }

        /// <summary>Regular enemies are despawned; summoned and debug-spawned ones stay.</summary>
        private static void DespawnEnemies()
        {
            var ed = EnemyDirector.instance;
            if (ed == null || ed.enemiesSpawned == null) return;
            foreach (var e in ed.enemiesSpawned)
            {
                // Summoned and debug-spawned enemies are skipped. The fields are reached through
                // Compat by name.
                if (e == null || IsSummoned(e) || IsDebugSpawned(e)) continue;
                try
                {
                    if (Compat.Get(e, "Spawned", false)) Compat.Call(e, "Despawn");
                    // Despawn is called only on spawned enemies, and the despawn timer is raised
                    // to at least 30. A failure on one enemy is logged at debug level and the loop
                    // goes on.
                    if (Compat.Get(e, "DespawnedTimer", 0f) < 30f) Compat.Set(e, "DespawnedTimer", 30f);
                }
                catch (Exception ex) { Plugin.Log.LogDebug("Despawn failed: " + ex.Message); }
            }
        }

        // ---- utilities ----------------------------------------------------
        private void Safe(string part, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // Errors are throttled per part: the same part logs at most once every 5 seconds,
                // and exceptions inside that window are dropped. _lastError keeps the latest
                // logged one.
                if (!_errorLogged.TryGetValue(part, out float last) || Time.time - last > 5f)
                {
                    _errorLogged[part] = Time.time;
                    Plugin.Log.LogError($"[{part}] {ex}");
                    _lastError = part + ": " + ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        /// <summary>Seeker position usable world-wide. Another player's transform
        /// is NOT usable — remote avatars can be parked far away from where the
        /// player really is. Remote positions come from the game's own synced
        /// clientPosition in PlayerPos.</summary>
        private Vector3 SeekerPosition()
        {
            if (Seeker == null) return Vector3.zero;
            // For the local seeker a ray from 0.2 m above the controller reaches 3 m down. A hit
            // on the player's own colliders is rejected, and then the controller position is used.
            if (GameRefs.IsLocal(Seeker) && PlayerController.instance != null)
            {
                Vector3 body = PlayerController.instance.transform.position;
                // Foot position: the ground right below the seeker, unless
                // the ray only hits the player itself.
                if (Physics.Raycast(body + Vector3.up * 0.2f, Vector3.down, out var hit, 3f, -1, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<PlayerController>() == null)
                    return hit.point;
                return body;
            }
            return PlayerPos(Seeker);
        }

        /// <summary>Ground position of any player, local or remote.</summary>
        private static Vector3 PlayerPos(PlayerAvatar p)
        {
            if (p == null) return Vector3.zero;
            if (GameRefs.IsLocal(p) && PlayerController.instance != null)
                return PlayerController.instance.transform.position;
            // A zero vector counts as unset, so the code falls back from clientPositionCurrent to
            // clientPosition, then to the visuals, then to the avatar transform. A player standing
            // exactly at the origin therefore takes the fallbacks.
            Vector3 pos = Compat.Get(p, "clientPositionCurrent", Vector3.zero);
            if (pos == Vector3.zero) pos = Compat.Get(p, "clientPosition", Vector3.zero);
            if (pos != Vector3.zero) return pos;
            if (p.playerAvatarVisuals != null) return p.playerAvatarVisuals.transform.position;
            return p.transform.position;
        }

        private static bool InLevel()
        {
            // Any exception from the game call counts as not being in a level.
            try { return SemiFunc.RunIsLevel(); } catch { return false; }
        }

        private static List<PlayerAvatar> AllPlayers()
        {
            var list = SemiFunc.PlayerGetAll();
            // A null list becomes an empty one, and avatars without a photonView are dropped, so
            // callers read photonView.ViewID without checking.
            return list == null ? new List<PlayerAvatar>() : list.Where(p => p != null && p.photonView != null).ToList();
        }

        private static bool IsAlive(PlayerAvatar p)
        {
            return p != null && !p.isDisabled && !p.deadSet;
        }

        private List<PlayerAvatar> AliveHiders()
        {
            return AllPlayers().Where(p => _hiderViewIds.Contains(p.photonView.ViewID) && IsAlive(p)).ToList();
        }

        private static PlayerAvatar FindByViewId(int id)
        {
            return AllPlayers().FirstOrDefault(p => p.photonView.ViewID == id);
        }

        private static string NameOf(PlayerAvatar p)
        {
            if (p == null) return "?";
            // The game's name lookup comes first. An exception or empty result falls back to
            // playerName, then to "Player".
            try { string n = SemiFunc.PlayerGetName(p); if (!string.IsNullOrEmpty(n)) return n; } catch { }
            if (!string.IsNullOrEmpty(p.playerName)) return p.playerName;
            return "Player";
        }

        /// <summary>Public entry for announcements raised outside this script.</summary>
        internal void BannerPublic(string text)
        {
            Banner(text, new Color(1f, 0.4f, 0.3f), 1.5f);
        }

        private void Banner(string text, Color color, float seconds)
        {
            // Only one banner exists; a new call replaces the current text at once.
            _bannerText = text;
            _bannerColor = color;
            _bannerUntil = Time.time + seconds;
        }

        private void Send(int type, params object[] args)
        {
            // Handle expects this layout: the magic tag at 0, the type at 1, the arguments from 2
            // on.
            object[] msg = new object[args.Length + 2];
            msg[0] = Magic;
            msg[1] = type;
            args.CopyTo(msg, 2);
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                // ReceiverGroup.All includes the sender, so the host also handles its own messages
                // through OnEvent, just like the clients.
                PhotonNetwork.RaiseEvent(EventCode, msg,
                    new RaiseEventOptions { Receivers = ReceiverGroup.All },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
            }
            else
            {
                Handle(msg, -1);
            }
        }

        private void SendUnreliable(int type, params object[] args)
        {
            // Unreliable messages go only to the other players and are dropped offline, so the
            // sender never handles them itself.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
            object[] msg = new object[args.Length + 2];
            msg[0] = Magic;
            msg[1] = type;
            args.CopyTo(msg, 2);
            PhotonNetwork.RaiseEvent(EventCode, msg,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                ExitGames.Client.Photon.SendOptions.SendUnreliable);
        }

        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            if (photonEvent.Code != EventCode) return;
            // Events with the right code but a payload that is not an object array are ignored.
            if (!(photonEvent.CustomData is object[] data)) return;
            Handle(data, photonEvent.Sender);
        }

        /// <summary>Only messages that drive round state are honoured from the
        /// host: everyone else could otherwise announce fake eliminations,
        /// scores or results at will.</summary>
        private static bool SenderIsMaster(int actor)
        {
            // A negative actor comes from the offline path in Send; with no room there is no one
            // to check, so both are accepted as local.
            if (actor < 0 || PhotonNetwork.CurrentRoom == null) return true;   // local message
            Player p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            return p != null && p.IsMasterClient;
        }

        /// <summary>Only the seeker themselves can aim, strike, or pick the monster.</summary>
        private bool SenderIsSeeker(int actor)
        {
            if (Seeker == null) return false;
            if (actor < 0 || PhotonNetwork.CurrentRoom == null) return true;   // local message
            PhotonView view = Seeker.photonView;
            // Any one match accepts the sender. The last test relies on PUN handing out view IDs
            // in blocks of MAX_VIEW_IDS per actor number.
            return view.OwnerActorNr == actor || (view.CreatorActorNr == actor) ||
                (view.Owner != null && view.Owner.ActorNumber == actor) ||
                view.ViewID / PhotonNetwork.MAX_VIEW_IDS == actor;
        }

        private void Handle(object[] data, int sender)
        {
            // Arrays without the magic string in slot 0 are not Hide-and-Seek messages.
            if (data.Length < 2 || !(data[0] is string s) || s != Magic) return;
            try
            {
                // A payload with the wrong type or too few entries throws on a cast or index, and
                // the catch at the end logs it and drops the message.
                switch ((int)data[1])
                {
                    case MsgStart: // match setup
                    {
                        if (!SenderIsMaster(sender)) return;
                        // Slots 13 to 16 are optional; a shorter message reads each missing flag
                        // as false.
                        OnStart((int)data[2], (float)data[3], (float)data[4], (float)data[5],
                                (bool)data[6], (bool)data[7], (bool)data[8], (float)data[9], (int[])data[10], (string)data[11], (float)data[12],
                                data.Length > 13 && (bool)data[13]);
                        _roundBanWeapons = data.Length > 14 && (bool)data[14];
                        _roundFreeItem = data.Length > 15 && (bool)data[15];
                        ApplyClassic(data.Length > 16 && (bool)data[16]);
                        // The host returns owned items 1.5 seconds after the round starts.
                        if (IsHost) Later(1.5f, HostReturnOwnedItems);
                        break;
                    }
                    case MsgKill: if (!SenderIsMaster(sender)) return; OnKill((int)data[2]); break;
                    case MsgEnd: if (!SenderIsMaster(sender)) return; EndRoundLocal((Winner)(int)data[2], true); break;
                    case MsgAttack:
                        if (!SenderIsSeeker(sender) || Phase != HideAndSeekMonster.Phase.Hunting) { Plugin.Log.LogInfo($"[Monster] attack ignored (sender {sender} is seeker: {SenderIsSeeker(sender)}, phase {Phase})"); return; }
                        if (_monster != null) _monster.PlayAttack();
                        // Every client plays the attack animation, but only the host works out the
                        // damage.
                        if (IsHost) HostHandleAttack((Vector3)data[2], (Vector3)data[3]);
                        break;
                    case MsgSpecial: // special ability
                        if (!SenderIsSeeker(sender) || Phase != HideAndSeekMonster.Phase.Hunting) return;
                        AbilityType sa = (AbilityType)(int)data[2];
                        Vector3 sp = (Vector3)data[3], sf = (Vector3)data[4];
                        bool svis = false;
                        // The visibility flag in slot 5 is optional and defaults to false.
                        if (data.Length > 5 && data[5] is bool b0) { svis = b0; }
                        OnSpecial(sa, sp, sf, svis);
                        break;
                    case MsgReveal: if (!SenderIsMaster(sender)) return; OnReveal((int[])data[2], (float)data[3]); break;
                    case MsgRegroup: if (!SenderIsMaster(sender)) return; OnRegroup((Vector3)data[2]); break;
                    case MsgVoteStart: if (!SenderIsMaster(sender) || OutsideLevels()) return; OnVoteStart((string[])data[2], (float)data[3]); break;
                    case MsgVote: // a player's vote
                        // Votes need no master check because every player casts them. The first
                        // number selects a skip vote, a pick-skip vote or a regular vote, and only
                        // the host counts them.
                        if (IsHost && (int)data[2] == VoteSkip) HostOnSkip(sender, (int)data[3] != 0);
                        else if (IsHost && (int)data[2] == VotePickSkip) HostOnPickSkip(sender, (int)data[3] != 0);
                        else if (IsHost) HostOnVote(sender, (int)data[2], (int)data[3]);
                        break;
                    case MsgVoteState: if (!SenderIsMaster(sender)) return; OnVoteState((string[])data[2], (int[])data[3], (float)data[4]); break;
                    case MsgPick: if (!SenderIsMaster(sender)) return; OnPick((float)data[2], (int)data[3], (int)data[4]); break;
                    case MsgInspect: if (!SenderIsMaster(sender) || OutsideLevels()) return; OnInspect((float)data[2], (int)data[3], (int)data[4]); break;
                    case MsgVoteResult: if (!SenderIsMaster(sender)) return; OnVoteResult((string)data[2], (int)data[3]); break;
                    case MsgItem: if (!SenderIsMaster(sender)) return; OnItemState((int)data[2], data.Length > 3 ? (int)data[3] : 0); break;
                    case MsgBalloon: if (!SenderIsMaster(sender)) return; OnBalloonExplode((int)data[2]); break;
                    case MsgLasso: if (!SenderIsMaster(sender)) return; OnLassoResult((int)data[2]); break;
                    case MsgLaunch: if (!SenderIsMaster(sender)) return; OnLaunch((int)data[2], (Vector3)data[3]); break;
                    case MsgMinionState: if (!SenderIsMaster(sender)) return; OnMinionState((float[])data[2]); break;
                    case MsgMinionDie: if (!SenderIsMaster(sender)) return; OnMinionDie((int)data[2], (bool)data[3], (Vector3)data[4]); break; // a minion fell
                    case MsgDamage: if (!SenderIsMaster(sender)) return; OnDamage((int)data[2], (int)data[3], (int)data[4]); break;
                    case MsgLaser: // laser fired
                        if (!SenderIsSeeker(sender) || Phase != HideAndSeekMonster.Phase.Hunting) return;
                        _laserAim = (Vector3)data[2];
                        // The beam charges for LaserCharge seconds, then lasts LaserDuration
                        // seconds more. The sound and visual are given both spans together.
                        _laserChargeUntil = Time.time + LaserCharge;
                        _laserEndTime = _laserChargeUntil + Plugin.LaserDuration.Value;
                        _laserTickAt = 0;
                        if (_monster != null) { _monster.PlayRoar(); _monster.PlaySpecial(AbilityType.Laser, LaserCharge + Plugin.LaserDuration.Value); }
                        Plugin.Log.LogInfo("[Monster] laser fired");
                        break;
                    case MsgScore: // round result
                        if (!SenderIsMaster(sender)) return;
                        _sbNames = (string[])data[2]; _sbRound = (int[])data[3]; _sbTotal = (int[])data[4]; _sbSeeker = (bool[])data[5];
                        // A true flag keeps the results on screen for 10 seconds; false hides them
                        // at once.
                        _resultsUntil = (bool)data[6] ? Time.time + 10f : 0f; break;
                    case MsgChoose: // seeker picked a monster
                    {
                        if (!IsHost) return;
                        // Only the host accepts a pick, only from the seeker, and only when this
                        // round lets the seeker choose. Unknown monster names are dropped.
                        if (!SenderIsSeeker(sender) || !_roundSeekerChooses) return;
                        string pick = (string)data[2];
                        if (MonsterCatalog.Find(pick) == null) return;
                        if (Phase != HideAndSeekMonster.Phase.Hiding)
                        {
                            Plugin.Log.LogInfo($"[Monster] pick '{pick}' refused – the hunt already started");
                            // Once the hunt has begun the host rebroadcasts the current monster,
                            // so the seeker's display is reset to it.
                            Send(MsgMonsterSet, _monsterName);   // snap the seeker's display back
                            return;
                        }
                        Send(MsgMonsterSet, pick);
                        break;
                    }
                    case MsgMonsterSet:  // host announced the monster of this round
                    {
                        if (!SenderIsMaster(sender)) return;
                        string monsterName = (string)data[2];
                        if (MonsterCatalog.Find(monsterName) == null) return;
                        // The same name again does nothing, so the roar and banner are not
                        // repeated.
                        if (monsterName != _monsterName)
                        {
                            SwitchMonster(monsterName);
                            Plugin.Log.LogInfo($"[Monster] seeker chose '{monsterName}'");
                        }
                        break;
                    }
                    case MsgAim: // aim of the current ability
                        if (!SenderIsSeeker(sender)) return;
                        // The seeker's own client keeps its local aim; other clients take the aim
                        // that was sent.
                        if (Seeker != null && !GameRefs.IsLocal(Seeker)) _laserAim = (Vector3)data[2];
                        break;
                    case MsgRoar: // roar
                        if (!SenderIsSeeker(sender) || Phase != HideAndSeekMonster.Phase.Hunting) return;
                        if (_monster != null)
                        { _monster.PlayRoar(); Plugin.Log.LogInfo("[Monster] roar -> " + _monster.LastSoundInfo); }
                        OnRoarScan((Vector3)data[2]);
                        break;
                    case MsgItemLock: if (!SenderIsMaster(sender)) return; OnItemLock((int[])data[2]); break;
                    case MsgBashStop: if (!SenderIsSeeker(sender)) return; OnBashStop(); break;
                    case MsgOwner: if (!SenderIsMaster(sender)) return; OnOwner((int)data[2], (int)data[3]); break;
                    // Any player may ask for a free item; only the host acts on it.
                    case MsgFreeItem: if (IsHost) HostGiveFreeItem(sender, (string)data[2]); break;
                    case MsgDebug: if (!SenderIsMaster(sender)) return; OnDebug((int)data[2], (Vector3)data[3]); break;
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Bad Hide&Seek message: {ex}"); }
        }
    }
}
