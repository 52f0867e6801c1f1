/*
 * Part of the hide-and-seek manager that runs the seeker's grab sphere, the seeker's flight, radar
 * pings, shot and thrown-projectile hit tests, several IMGUI overlays, and the host-run sequence
 * after a round: reveal, revive, inspection, regroup at the truck, then a vote on the next seeker
 * and map. The host decides hits, damage and vote results, and broadcasts them with Send. Clients
 * react in handlers such as OnRadarPing and OnReveal. Timed effects are Time.time deadlines held
 * in fields such as _stunUntil and _revealUntil, and ClearAbilities zeroes them. HostStartVote
 * must fill _voteMapIds and open the vote before HostOnVote and HostFinishVote read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        // -------------------------------------------------------------- grab

        /// A sphere around the seeker stuns everyone caught in it; Zero-G also
        /// lifts them.
        private void GrabTick()
        {
            // With no active grab or no seeker, the Zero-G caught set is emptied so the next grab
            // starts from scratch.
            if (!Grabbing || Seeker == null) { _zeroGCaught.Clear(); return; }
            Vector3 center = PlayerPos(Seeker);
            // The radius grows with the round scale but never shrinks below the ability's base.
            // For example, a base of 4 stays 4 at a scale of 0.5 and becomes 6 at 1.5.
            float r = Abilities.GrabRadius(_grabType) * Mathf.Max(1f, _roundScale);
            bool zeroGPull = _grabType == AbilityType.ZeroGGrab;

            // Every call re-stuns each dummy inside the sphere for 0.3 s, so a dummy stays stunned
            // only while it remains in range. The Zero-G flag is passed on so the dummy is also
            // lifted.
            foreach (TestDummy d in AliveDummies())
                if (Vector3.Distance(d.transform.position, center) <= r)
                    d.Stun(0.3f, zeroGPull);

            // Only the host applies the Zero-G effect to others, wrapped in Safe under the label
            // "zero-g host".
            if (IsHost && zeroGPull)
                Safe("zero-g host", () => HostZeroG(center, r));

            // The seeker's own client only draws feedback and then returns, so the hider code
            // below never runs for the seeker.
            if (GameRefs.IsLocal(Seeker))
            {
                // _grabFxAt limits the ring and the caught banner to once every 0.5 s.
                if (Time.time >= _grabFxAt)
                {
                    _grabFxAt = Time.time + 0.5f;
                    var c = Abilities.UnityColor(_grabType);
                    // The ring's size argument is the diameter (r * 2). It is drawn 5 cm above the
                    // ground at a quarter of the ability's colour alpha.
                    Effects.Ring(center + Vector3.up * 0.05f, r * 2f,
                                 new Color(c.r, c.g, c.b, 0.25f), 0.5f);
                    // Counts living hiders and dummies inside the sphere by distance alone,
                    // whether or not they were actually stunned.
                    int caught = AliveHiders().Count(h =>
                        Vector3.Distance(PlayerPos(h), center) <= r) + AliveDummies().Count(d =>
                        Vector3.Distance(d.transform.position, center) <= r);
                    Banner(L.GrabCaught(Abilities.Name(_grabType), caught), c, 0.6f);
                }
                return;
            }

            // Hider side.
            if (!LocalHider(out var me)) return;
            // Once _grabCaught is set, the distance check is skipped, so a caught hider stays held
            // for the rest of the grab even after leaving the sphere.
            if (!_grabCaught && Vector3.Distance(PlayerPos(me), center) > r) return;

            PlayerController pc = PlayerController.instance;
            // Max keeps a longer stun that was already running from being cut short.
            _stunUntil = Mathf.Max(_stunUntil, Time.time + 0.3f);
            Compat.Call(pc, "OverrideSpeed", 0.1f, 0.2f);

            // The tumble component is looked up by field name and may be null. The Zero-G fallback
            // below handles that case.
            Component tumble = Compat.Get<Component>(me, "tumble");

            if (tumble != null)
            {
                // TumbleRequest and the upward TumbleForce fire only on the first catch, so later
                // calls do not restart the tumble. The override time and disabled gravity below
                // are refreshed on every call to keep the tumble going.
                if (!_grabCaught)
                {
                    Compat.Call(tumble, "TumbleRequest", true, false);
                    Plugin.Log.LogInfo($"[Monster] caught by {_grabType}: tumbling");
                    if (_grabType == AbilityType.ZeroGGrab)
                        Compat.Call(tumble, "TumbleForce", Vector3.up * 4f);
                }
                Compat.Call(tumble, "TumbleOverrideTime", 0.4f);
                if (_grabType == AbilityType.ZeroGGrab)
                    Compat.Call(tumble, "DisableCustomGravity", 0.3f);
            }

            _grabCaught = true;

            // Without a tumble component, Zero-G lifts the hider directly. It uses AntiGravity and
            // eases the rigidbody's vertical speed toward 1.2 at 10 units per second. At 60 fps
            // that is about 0.17 per frame, so rising from 0 takes about 7 frames. If there is no
            // rigidbody either, a small upward LocalPush is used instead.
            if (_grabType == AbilityType.ZeroGGrab && tumble == null)
            {
                Compat.Call(pc, "AntiGravity", 0.25f);
                Rigidbody rb = Compat.Get<Rigidbody>(pc, "rb");
                if (rb != null)
                {
                    Vector3 v = rb.velocity;
                    v.y = Mathf.MoveTowards(v.y, 1.2f, 10f * Time.deltaTime);
                    rb.velocity = v;
                }
                else LocalPush(Vector3.up * 0.3f);
            }

            // The stun banner appears once and stays suppressed while _grabStunShown remains set.
            if (!_grabStunShown) { _grabStunShown = true; Banner(L.Stunned, Abilities.UnityColor(_grabType), 2f); }
        }

        // ---------------------------------------------------------- flight

        /// <summary>The game's own bind for a key; falls back to Space and Left Ctrl
        /// when the game's input call fails.</summary>
        private static bool GameKey(InputKey key)
        {
            // If the game's input call throws, only Jump and Crouch fall back to the keyboard. Any
            // other key, or no keyboard at all, reads as not held.
            try { return SemiFunc.InputHold(key); }
            catch
            {
                Keyboard kb = Keyboard.current;
                if (kb == null) return false;
                // Jump maps to Space. Any other key is held only when it is Crouch and Left Ctrl
                // is pressed.
                return key == InputKey.Jump ? kb.spaceKey.isPressed
                    : key == InputKey.Crouch && kb.leftCtrlKey.isPressed;
            }
        }

        /// <summary>Fly inside the level: hold jump to climb, crouch to sink.</summary>
        private void FlyTick()
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            // AntiGravity is renewed with 0.25 on every call, so flight depends on FlyTick being
            // called repeatedly.
            Compat.Call(pc, "AntiGravity", 0.25f);

            // climb ends up as +1, -1 or 0. Holding both keys cancels out to 0.
            float climb = 0f;
            if (GameKey(InputKey.Jump)) climb += 1f;
            if (GameKey(InputKey.Crouch)) climb -= 1f;

            // Never clip into the ceiling or the floor above.
            Vector3 headRef = GameRefs.MainCamera != null ? GameRefs.MainCamera.transform.position
                            : pc.transform.position + Vector3.up * 1.6f;
            // Only while climbing, a 0.3 m sphere is cast up to 1.2 m above the camera, or 1.6 m
            // above the feet when there is no camera. Triggers and player colliders are ignored. A
            // hit closer than 0.6 m pushes down at -0.3. A hit between 0.6 and 1.2 m just stops
            // the climb.
            if (climb > 0f && Physics.SphereCast(headRef, 0.3f, Vector3.up, out RaycastHit up, 1.2f,
                                                 ~0, QueryTriggerInteraction.Ignore)
                && !IsPlayerCollider(up.collider))
                climb = up.distance < 0.6f ? -0.3f : 0f;

            // With no rigidbody found, nothing moves, although AntiGravity has already been
            // applied.
            Rigidbody rb = Compat.Get<Rigidbody>(pc, "rb");
            if (rb == null) return;
            Vector3 v = rb.velocity;
            // Only vertical speed changes. It moves toward climb * 6 (6 up, -6 down, 0 hover, -1.8
            // under a ceiling) by at most 30 per second. At 60 fps that is 0.5 per frame, so going
            // from 0 to 6 takes 12 frames.
            v.y = Mathf.MoveTowards(v.y, climb * 6f, 30f * Time.deltaTime);
            rb.velocity = v;
        }

        // ------------------------------------------ monster abilities

        /// <summary>Runs on every client; localSeeker marks the seeker's own call.</summary>
        private void OnRadarPing(bool localSeeker)
        {
            // Without a seeker, the ping is measured from the world origin.
            Vector3 from = Seeker != null ? PlayerPos(Seeker) : Vector3.zero;
            var color = Abilities.UnityColor(AbilityType.Reveal);

            // The shockwave and roar play on every client. Only the branches below differ between
            // the seeker and the hiders.
            Effects.Shockwave(from + Vector3.up * 0.1f, 60f, color, 1.2f);
            if (_monster != null) _monster.PlayRoar();

            if (localSeeker)
            {
                // The seeker rebuilds its marker list. Positions are captured at ping time, 1.9 m
                // above hiders and 2 m above dummies, so markers do not follow targets that move
                // afterwards.
                _radarTargets.Clear();
                foreach (PlayerAvatar h in AliveHiders())
                    if (Vector3.Distance(PlayerPos(h), from) <= Abilities.RadarRange)
                        _radarTargets.Add((PlayerPos(h) + Vector3.up * 1.9f, NameOf(h)));
                foreach (TestDummy d in AliveDummies())
                    if (Vector3.Distance(d.transform.position, from) <= Abilities.RadarRange)
                        _radarTargets.Add((d.transform.position + Vector3.up * 2f, d.DummyName));

                // DrawRevealMarkers shows the markers until _revealUntil.
                _revealUntil = Time.time + Abilities.Duration(AbilityType.Reveal);
                Banner(L.RadarFound(_radarTargets.Count), color, 2f);
            }
            else
            {
                PlayerAvatar me = GameRefs.LocalAvatar;
                // Only a living local player whose view id is in _hiderViewIds gets a result.
                // Everyone else only sees the shared effects.
                if (me == null || !IsAlive(me) || !_hiderViewIds.Contains(me.photonView.ViewID)) return;
                if (Vector3.Distance(PlayerPos(me), from) <= Abilities.RadarRange)
                {
                    // Being inside radar range also sets a 0.8 s flash deadline.
                    _flashUntil = Time.time + 0.8f;
                    Banner(L.RadarDetected, new Color(1f, 0.25f, 0.25f), 3f);
                }
                else Banner(L.RadarSafe, new Color(0.45f, 1f, 0.55f), 3f);
            }
        }

        /// <summary>
        /// Resets every ability deadline to 0, which the Time.time checks treat as expired. Spawned
        /// projectiles and gas are destroyed before their lists are cleared, and each helper clears
        /// its own ability.
        /// </summary>
        private void ClearAbilities()
        {
            foreach (var p in _projectiles) p.Destroy();
            _projectiles.Clear();

            // The chained assignment zeroes all four deadlines at once.
            _revealUntil = _leapUntil = _stunUntil = _chargeUntil = 0f;
            _radarTargets.Clear();
            _leapHit.Clear();
            _hp.Clear();
            _lastMonsterHit.Clear();
            _later.Clear();
            _clouds.Clear();

            ClearMinions();
            ClearItem();
            ClearTornados();
            ClearLasso();
            ClearBalloons();
            _bashUntil = 0f;
            ClearTumbleSpecials();
            foreach (var g in _gas) g.Destroy();
            _gas.Clear();
            _tranqUntil = 0f;
            _pukeUntil = _pullUntil = _levitateUntil = _grabUntil = _dashStart = _dashEnd = 0f;
            _pulled = _levitating = false;
            // Takes the monster out of attack form whenever one exists.
            if (_monster != null) _monster.SetAttackForm(false);
        }

        // ------------------------------------------------------- projectiles

        /// <summary>How far from origin the wall sits along dir.</summary>
        private Vector3 RayToWall(Vector3 origin, Vector3 dir, float range, out float dist)
        {
            // dist starts at range. RaycastAll returns hits in no set order, so the nearest
            // non-player hit is found by hand. Player colliders are skipped so a shot's wall
            // distance is not cut short by a body. With no wall, the result is origin + dir *
            // range.
            dist = range;
            foreach (RaycastHit h in Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Ignore))
                if (!IsPlayerCollider(h.collider) && h.distance < dist) dist = h.distance;
            return origin + dir * dist;
        }

        /// <summary>Damages the nearest hider or dummy the shot ray passes close to;
        /// the wall check is the caller's job.</summary>
        private void HostShotHits(Vector3 origin, Vector3 dir, float maxDist)
        {
            PlayerAvatar bestPlayer = null;
            TestDummy bestDummy = null;
            // Each target's centre, 0.9 m above its feet, is projected onto the ray. `along` is
            // its distance down the ray, which holds only if dir has length 1. It must lie between
            // 0 and the current best, and the centre must be within 0.7 m of the ray. best shrinks
            // with each match, so the nearest target wins.
            float best = maxDist;
            foreach (PlayerAvatar h in AliveHiders())
            {
                Vector3 c = PlayerPos(h) + Vector3.up * 0.9f;
                float along = Vector3.Dot(c - origin, dir);
                if (along < 0f || along > best) continue;
                if (Vector3.Distance(origin + dir * along, c) >= 0.7f) continue;
                best = along; bestPlayer = h; bestDummy = null;
            }
            // Dummies are checked against the same best, so a closer dummy replaces a player and
            // clears bestPlayer. At most one target is damaged. For example, with origin 0 and dir
            // +X, a centre at (5, 0.5, 0) gives along 5 and an offset of 0.5, which is a hit if 5
            // <= maxDist.
            foreach (TestDummy d in AliveDummies())
            {
                Vector3 c = d.transform.position + Vector3.up * 0.9f;
                float along = Vector3.Dot(c - origin, dir);
                if (along < 0f || along > best) continue;
                if (Vector3.Distance(origin + dir * along, c) >= 0.7f) continue;
                best = along; bestDummy = d; bestPlayer = null;
            }
            if (bestPlayer != null) HostDamage(bestPlayer, Abilities.ShotDamage, "shot");
            if (bestDummy != null) HostDamageDummy(bestDummy, Abilities.ShotDamage, origin, "shot");
        }

        /// <summary>
        /// The first hider, then the first dummy, whose centre is within 1.1 m of the projectile
        /// takes ThrowDamage. The projectile is marked dead and the method returns, so each call
        /// deals at most one hit.
        /// </summary>
        private void HostProjectileHits(Projectile p)
        {
            foreach (PlayerAvatar h in AliveHiders())
                if (Vector3.Distance(PlayerPos(h) + Vector3.up * 0.9f, p.Position) < 1.1f)
                { HostDamage(h, Abilities.ThrowDamage, "throw"); p.Dead = true; return; }
            foreach (TestDummy d in AliveDummies())
                if (Vector3.Distance(d.transform.position + Vector3.up * 0.9f, p.Position) < 1.1f)
                { HostDamageDummy(d, Abilities.ThrowDamage, p.Position, "throw"); p.Dead = true; return; }
        }
        /// <summary>
        /// u is the UI scale factor used for all sizes. Nothing is drawn after the reveal expires
        /// or when the ping found no targets.
        /// </summary>
        private void DrawRevealMarkers(float u)
        {
            if (Time.time >= _revealUntil) return;
            Camera cam = GameRefs.MainCamera;
            if (cam == null || _radarTargets.Count == 0) return;

            Vector3 camReal = cam.transform.position;
            // The camera is shifted by the third-person offset so the projection matches the
            // rendered view. Distances still use camReal, and the position is restored after the
            // loop.
            if (ThirdPersonCamera.Working) cam.transform.position += ThirdPersonCamera.LastOffset;

            var labelStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold,
                fontSize = Mathf.RoundToInt(16f * u)
            };
            var color = Abilities.UnityColor(AbilityType.Reveal);
            // The alpha pulses between 0.4 and 1.0, with a period of about 0.79 s.
            float alpha = 0.7f + 0.3f * Mathf.Sin(Time.time * 8f);

            foreach (var (world, label) in _radarTargets)
            {
                // Points that WorldToGui cannot place on screen are skipped.
                if (!UiUtil.WorldToGui(cam, world, out Vector2 g)) continue;
                float size = 18f * u;
                GUI.color = new Color(color.r, color.g, color.b, alpha);
                GUI.DrawTexture(new Rect(g.x - size / 2f, g.y - size / 2f, size, size), _white);
                GUI.color = Color.white;
                float d = Vector3.Distance(camReal, world);
                // The label shows the name and the distance from the real camera in whole metres.
                GUI.Label(new Rect(g.x - 120f * u, g.y + size * 0.6f, 240f * u, 40f * u),
                          $"{label}  {d:0}m", labelStyle);
            }
            // Restoring here is safe because the loop has no early return.
            cam.transform.position = camReal;
            GUI.color = Color.white;
        }

        /// <summary>Shows the seeker buttons, your own ability, and the camera hint.</summary>
        private void DrawAbilityBar(float sw, float sh, float u)
        {
            AbilityType ability = CurrentAbility;
            // While an attack is blocked, the attack button is ready at the later of its cooldown
            // and the block's end. Its bar then spans the charge, the grab, or the dash windup
            // plus dash, instead of the attack cooldown.
            var buttons = new List<(string key, string name, float readyAt, float duration, Color color)>
            {
                (BindName(_attackAction), L.Attack,
                 AttackBlocked ? Mathf.Max(_attackReadyAt, AttackBlockedUntil) : _attackReadyAt,
                 AttackBlocked ? (Charging ? Abilities.Duration(_chargeType) : Grabbing ? Abilities.Duration(_grabType)
                    : Abilities.DashWindup + Abilities.DashTime(_dashType)) : Plugin.AttackCooldown.Value,
                 new Color(1f, 0.35f, 0.3f)),
                (BindName(_roarAction), L.Roar, _roarReadyAt, Plugin.RoarCooldown.Value,
                 new Color(1f, 0.6f, 0.3f)),
            };
            // The special button appears only when the player has an ability.
            if (ability != AbilityType.None)
                buttons.Add((BindName(_specialAction), "★ " + Abilities.Name(ability),
                    _specialReadyAt, Abilities.Cooldown(ability), Abilities.UnityColor(ability)));
            // readyAt 0 means the camera button always shows as ready.
            buttons.Add((BindName(_viewAction), L.Camera, 0f, 1f, new Color(0.7f, 0.7f, 0.75f)));

            float w = 170f * u, h = 64f * u, gap = 10f * u;
            float total = buttons.Count * w + (buttons.Count - 1) * gap;
            // The row is centred. For example, with u = 1 and four buttons the width is 4*170 +
            // 3*10 = 710, so on a 1920-wide screen x0 is 605. The row sits 18*u above the bottom
            // edge.
            float x0 = (sw - total) / 2f, y0 = sh - h - 18f * u;

            var keyStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.UpperLeft, fontSize = Mathf.RoundToInt(13f * u), fontStyle = FontStyle.Bold
            };
            var nameStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(18f * u), fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            var timerStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.LowerRight, fontSize = Mathf.RoundToInt(13f * u)
            };

            foreach (var b in buttons)
            {
                var r = new Rect(x0, y0, w, h);
                // left is the number of seconds until ready. Zero or less counts as ready.
                float left = b.readyAt - Time.time;
                bool ready = left <= 0f;
                GUI.color = new Color(0.05f, 0.04f, 0.045f, 0.85f);
                GUI.DrawTexture(r, _white);
                GUI.color = ready ? b.color : new Color(b.color.r, b.color.g, b.color.b, 0.35f);
                // The bar fills as 1 - left/duration, clamped, and is full when ready. The 0.01
                // floor avoids dividing by zero. For example, a 10 s cooldown with 4 s left gives
                // a bar at 60% width.
                GUI.DrawTexture(new Rect(r.x, r.yMax - 5f * u, r.width * (ready ? 1f : 1f - Mathf.Clamp01(left / Mathf.Max(0.01f, b.duration))), 5f * u), _white);
                GUI.color = ready ? new Color(b.color.r, b.color.g, b.color.b, 0.9f) : new Color(1f, 1f, 1f, 0.4f);
                GUI.Label(new Rect(r.x + 8f * u, r.y + 4f * u, r.width, 20f * u), b.key, keyStyle);
                GUI.color = ready ? Color.white : new Color(0.75f, 0.75f, 0.75f, 0.6f);
                GUI.Label(new Rect(r.x + 4f * u, r.y + 10f * u, r.width - 8f * u, r.height - 14f * u), b.name, nameStyle);
                GUI.color = Color.white;
                // The countdown shows one decimal place, only while the button is not ready.
                if (!ready)
                    GUI.Label(new Rect(r.x, r.y, r.width - 8f * u, r.height - 8f * u), $"{left:0.0}s", timerStyle);
                x0 += w + gap;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// While stunned, the whole screen is tinted at 10% alpha in the shockwave colour. Grabs
        /// also extend _stunUntil.
        /// </summary>
        private void DrawStunOverlay(float sw, float sh)
        {
            if (Time.time >= _stunUntil) return;
            var c = Abilities.UnityColor(AbilityType.Shockwave);
            GUI.color = new Color(c.r, c.g, c.b, 0.1f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
            GUI.color = Color.white;
        }

        // --------------------------------------- after-round coordination

        private void HostBeginAfterRound(List<int> survivors)
        {
            // Stops any running after-round sequence first, so only one drives the messages.
            if (_afterRound != null) StopCoroutine(_afterRound);
            _afterRound = StartCoroutine(HostAfterRound(survivors));
        }

        /// <summary>After the round: reveal · revive -> inspect -> regroup -> vote.</summary>
        private IEnumerator HostAfterRound(List<int> hiders)
        {
            yield return new WaitForSeconds(1.5f);

            // When inspection is on, the reveal lasts 2 s longer than it, for example 20 s of
            // inspection gives 22 s. Otherwise RevealSeconds is used. No reveal is sent when there
            // are no hiders.
            float revealAdded = Plugin.InspectSeconds.Value;
            if (hiders.Count > 0)
                Send(MsgReveal, hiders.ToArray(),
                     revealAdded > 0f ? revealAdded + 2f : RevealSeconds);

            // Each RoundActive check after a wait abandons the sequence if a new round has already
            // started.
            if (RoundActive) yield break;

            // Bring everyone out of the downed state.
            int revived = 0;
            // Only revives that Compat.Call reports as successful are counted.
            foreach (PlayerAvatar p in AllPlayers())
                if (!IsAlive(p) && Compat.Call(p, "Revive", true)) revived++;
            Plugin.Log.LogInfo($"[AfterRound] revived {revived} player(s)");

            float inspect = Plugin.InspectSeconds.Value;
            if (inspect > 0f)
            {
                // Skip requests are cleared so none from earlier count toward this inspection.
                _hostSkip.Clear();
                float end = Time.time + inspect;
                int lastSkip = -1;
                float sendAt = 0f;
                while (Time.time < end && !RoundActive)
                {
                    int total = Mathf.Max(1, AllPlayers().Count());
                    int skip = _hostSkip.Count(kv => kv.Value);
                    // A strict majority is needed to skip. For example, 3 of 5 gives 6 > 5 and
                    // ends the inspection, while 2 of 4 gives 4 > 4, which is not enough.
                    if (skip * 2 > total)
                    {
                        Plugin.Log.LogInfo($"[AfterRound] inspection skipped ({skip}/{total})");
                        break;
                    }
                    // Only when the count changes, or every few seconds so late
                    // joiners get it too.
                    if (skip != lastSkip || Time.time >= sendAt)
                    {
                        // Sends the seconds left, the skip count and the player total.
                        Send(MsgInspect, end - Time.time, skip, total);
                        lastSkip = skip; sendAt = Time.time + 5f;
                    }
                    yield return null;
                }
                // A zeroed MsgInspect goes out whether the loop ended on time, by skip majority or
                // by a round start.
                Send(MsgInspect, 0f, 0, 0);
            }

            if (RoundActive) yield break;

            // Send everyone back to the truck together.
            Send(MsgRegroup, TruckPosition());
            // Gives the regroup 1.5 s before checking state again.
            yield return new UnityEngine.WaitForSeconds(1.5f);

            if (RoundActive) yield break;
            // Outside a level there is no vote, and the coroutine handle is cleared.
            if (!InLevel()) { _afterRound = null; yield break; }

            // Vote for the next round.
            HostStartVote();
            float end2 = Time.time + VoteSeconds;
            while (Time.time < end2 && _voteOpen && !RoundActive) yield return null;
            if (!RoundActive) HostFinishVote();

            _afterRound = null;
        }

        /// <summary>Where everyone gathers between rounds: the truck.</summary>
        private static Vector3 TruckPosition()
        {
            // Tries, in order: the truck's safety spawn point, the first start-room level point,
            // the local avatar, then the world origin. Errors from the level-point lookup are
            // swallowed.
            Component sp = Compat.Static("TruckSafetySpawnPoint", "instance") as Component;
            if (sp != null)
                return sp.transform.position;
            try
            {
                List<LevelPoint> pts = SemiFunc.LevelPointsGetInStartRoom();
                if (pts != null && pts.Count > 0) return pts[0].transform.position;
            }
            catch { }
            return GameRefs.LocalAvatar != null ? GameRefs.LocalAvatar.transform.position : Vector3.zero;
        }

        // --------------------------------------------------------- the vote

        private void HostStartVote()
        {
            // Clears the previous vote's volunteers and map choices.
            _hostVolunteers.Clear();
            _hostMapVotes.Clear();

            // Option 0 is always "stay", with an empty id. It is followed by up to three randomly
            // ordered other levels, never the current one.
            var ids = new List<string> { "" };
            var labels = new List<string> { L.VoteStay };
            try
            {
                RunManager rm = RunManager.instance;
                System.Collections.Generic.List<Level> levels = rm != null ? rm.levels : null;
                if (levels != null)
                    foreach (Level l in levels.Where(l => l != null && l != rm.levelCurrent)
                                                .OrderBy(_ => UnityEngine.Random.value).Take(3))
                    {
                        ids.Add(l.name);
                        // The id is the level's name. The label prefers the narrative name and
                        // falls back to that name.
                        labels.Add(string.IsNullOrEmpty(l.NarrativeName) ? l.name : l.NarrativeName);
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[AfterRound] level list: {e.Message}"); }

            // Indices in _voteMapIds match the labels sent, so a client's chosen index maps back
            // to a level id.
            _voteMapIds = ids.ToArray();
            _voteOpen = true;
            _voteEndAt = Time.time + VoteSeconds;
            Send(MsgVoteStart, labels.ToArray(), VoteSeconds);
        }

        /// <summary>
        /// Returns -1 when the avatar, its view or its owner is missing.
        /// </summary>
        private int ActorOf(PlayerAvatar p) =>
            p?.photonView?.Owner == null ? -1 : p.photonView.Owner.ActorNumber;

        private PlayerAvatar AvatarOfActor(int actor)
        {
            // A negative actor resolves to the local avatar.
            if (actor < 0) return GameRefs.LocalAvatar;
            return AllPlayers().FirstOrDefault(p => ActorOf(p) == actor);
        }

        private void HostOnVote(int actor, int kind, int value)
        {
            if (!_voteOpen) return;
            // Kind 0 sets a volunteer flag. Any other kind is a map choice, and out-of-range
            // indices are ignored. Each actor holds one entry, so a repeat vote replaces the
            // earlier one. State is rebroadcast either way.
            if (kind == 0) _hostVolunteers[actor] = value != 0;
            else if (value >= 0 && value < _voteMapIds.Length) _hostMapVotes[actor] = value;
            HostSendVoteState();
        }

        private void HostSendVoteState()
        {
            string[] volunteers = _hostVolunteers
                .Where(kv => kv.Value)
                .Select(kv => NameOf(AvatarOfActor(kv.Key)))
                .ToArray();
            // Tallies map choices per option, ignoring indices outside the option range.
            var counts = new int[_voteMapIds.Length];
            foreach (int o in _hostMapVotes.Values)
                if (o >= 0 && o < counts.Length) counts[o]++;
            // The remaining vote time is clamped at 0.
            Send(MsgVoteState, volunteers, counts, Mathf.Max(0f, _voteEndAt - Time.time));
        }

        private void HostFinishVote()
        {
            // One volunteer is picked at random and goes to the front.
            List<PlayerAvatar> pool = _hostVolunteers.Where(kv => kv.Value)
                .Select(kv => AvatarOfActor(kv.Key)).Where(p => p != null).ToList();
            // One volunteer is drawn uniformly at random. With none, the seeker choice is cleared:
            // the view id becomes -1 and the key becomes null.
            PlayerAvatar chosen = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
            _selectedViewId = chosen != null ? chosen.photonView.ViewID : -1;
            // The key is stored as well as the view id, because ResolveNextSeeker needs it after a
            // level load.
            _nextSeekerKey = chosen != null ? PlayerKey(chosen) : null;

            var counts = new int[_voteMapIds.Length];
            foreach (int o in _hostMapVotes.Values)
                if (o >= 0 && o < counts.Length) counts[o]++;
            int winner = 0;
            // The highest count wins, and ties go to the lower index, so a tie with "stay" keeps
            // the map. For example, counts [1,2,2,0] give option 1. With no votes, the winner is
            // 0.
            for (int i = 1; i < counts.Length; i++) if (counts[i] > counts[winner]) winner = i;

            string who = chosen != null ? NameOf(chosen) : "";
            Send(MsgVoteResult, who, winner);
            Plugin.Log.LogInfo($"[AfterRound] vote: seeker '{who}', map option {winner} ({(winner > 0 ? _voteMapIds[winner] : "stay")})");

            // Changing map uses HostChangeMap's default 3 s delay.
            if (winner > 0)
                StartCoroutine(HostChangeMap(_voteMapIds[winner]));

            // Auto next round is told whether the map is changing.
            if (Plugin.AutoNextRound.Value)
                HostScheduleNextRound(winner > 0);
        }

        /// <summary>Host only: changes the map right away while no round runs.</summary>
        internal void HostLoadMap(string levelId)
        {
            // Only the host, and only between rounds, can load a map, and it loads without delay.
            if (!IsHost || RoundActive) return;
            StartCoroutine(HostChangeMap(levelId, 0f));
        }

        /// <summary>The number of the level after the completed ones.</summary>
        private static int CurrentLevelNumber()
        {
            // Falls back to 1 when there is no RunManager or the read throws.
            try { return RunManager.instance != null ? RunManager.instance.levelsCompleted + 1 : 1; }
            catch { return 1; }
        }

        private IEnumerator HostChangeMap(string levelId, float delay = 3f)
        {
            MapChanging = true;                              // cover the run lobby load
            // The wait at the end clears the flag 60 s from here even if the load never finishes or
            // ChangeLevel fails below, and unlike a Later no round start can drop it.

            if (delay > 0f) yield return new WaitForSeconds(delay);
            // If a round started during the delay, the flag is dropped and no load happens.
            if (RoundActive) { MapChanging = false; yield break; }

            // PendingLevel is set before ChangeLevel and cleared again if the change fails.
            PendingLevel = levelId;
            RunManager rm = RunManager.instance;

            // An override of 0 keeps the campaign's own expedition size.
            int forcedLevel = Plugin.MapLevel.Value;
            // A positive override sets levelsCompleted to one less, so CurrentLevelNumber returns
            // the override. For example, 5 stores 4.
            if (rm != null && forcedLevel > 0)
            {
                Compat.Set(rm, "levelsCompleted", forcedLevel - 1);
                Compat.Call(rm, "UpdateMoonLevel");
                Plugin.Log.LogInfo($"[AfterRound] map size set to level {forcedLevel}");
            }

            if (rm == null || !Compat.Call(rm, "ChangeLevel", false, false, RunManager.ChangeLevelType.RunLevel))
            { PendingLevel = null; Plugin.Log.LogWarning("[AfterRound] could not change the level"); }
            yield return new WaitForSeconds(60f - delay);
            MapChanging = false;                             // and end it regardless
        }

        /// <summary>Finds the chosen seeker again by key, since view ids change
        /// with the level.</summary>
        private void ResolveNextSeeker()
        {
            // Does nothing when no seeker was chosen.
            if (string.IsNullOrEmpty(_nextSeekerKey)) return;
            PlayerAvatar a = AllPlayers().FirstOrDefault(p => PlayerKey(p) == _nextSeekerKey);
            // If no player matches the key, _selectedViewId keeps its previous value.
            if (a != null) _selectedViewId = a.photonView.ViewID;
        }

        // ------------------------------------------------- cute reveal

        private void OnReveal(int[] ids, float seconds)
        {
            // Null ids become an empty array, so the banner reports 0 survivors.
            _revealIds = ids ?? new int[0];
            _revealEndAt = Time.time + seconds;
            Banner(L.RevealSurvivors(_revealIds.Length), new Color(0.4f, 1f, 0.5f), seconds);
        }
    }
}
