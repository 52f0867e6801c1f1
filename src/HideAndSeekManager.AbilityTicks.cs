/*
 * Runs the per-frame ability simulation for the monster round. It moves projectiles, applies
 * damage from leaps, charges, dashes, bombs, clouds and puke, and applies local movement effects
 * such as stun, pull, levitation and tranquilizing gas. AbilityTick is the entry point: it steps
 * projectiles, handles the host's leap and charge hits, then calls each per-ability tick through
 * Safe in a fixed order. Damage runs only when IsHost is true and Phase is Hunting, while visuals
 * and pushes on the local player run on every client. Timestamp fields gate how long each effect
 * lasts and how often it ticks, and hit sets hold each target's id so it is hit only once per leap
 * or dash.
 */
using System;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager
    {
        /// <summary>
        /// Runs once per frame on every client. Projectiles run first, then the host-only leap and
        /// charge hits, then the remaining ability ticks, and last the monster's pose flags, which
        /// read the state those ticks have just updated.
        /// </summary>
        private void AbilityTick()
        {
            // Walks backwards so that RemoveAt(i) does not shift any entry this loop has not yet
            // visited.
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                var p = _projectiles[i];
                Vector3 before = p.Position;
                p.Step(Time.deltaTime);
                // Sweeps from the old position to the new one across all layers, ignoring
                // triggers; a hit on a player collider does not count as blocked.
                bool blocked = Physics.Linecast(before, p.Position, out var hit, ~0, QueryTriggerInteraction.Ignore)
                               && !IsPlayerCollider(hit.collider);
                // Bombs ignore `blocked` and do their own sphere-cast bounce; every other
                // projectile uses the linecast result further down.
                if (p.Kind == AbilityType.Bomb)
                {
                    // A bomb rolls: it collides with walls instead of passing through them.
                    Vector3 step = p.Position - before;
                    // Skipped once the bomb is resting, or when it moved less than 1 mm this frame
                    // (squared length 1e-6), since the cast needs a usable direction.
                    if (!p.Resting && step.sqrMagnitude > 1e-6f
                        && Physics.SphereCast(before, 0.3f, step.normalized, out var bhit,
                               step.magnitude, ~0, QueryTriggerInteraction.Ignore)
                        && !IsPlayerCollider(bhit.collider))
                    {
                        // Moves the bomb to just before the contact point (0.02 short along its
                        // path) and 0.02 off the surface, so the next cast does not start inside
                        // the wall.
                        p.Position = before + step.normalized * Mathf.Max(0f, bhit.distance - 0.02f)
                                     + bhit.normal * 0.02f;
                        // Bounces with 55% of its speed: hitting the floor at 10 m/s downward
                        // leaves 5.5 m/s upward.
                        p.Velocity = Vector3.Reflect(p.Velocity, bhit.normal) * 0.55f;
                        // A normal with y above 0.6 (a slope under about 53°) counts as floor, so
                        // floor contacts also apply rolling friction.
                        if (bhit.normal.y > 0.6f)
                        {
                            // Keeps only 75% of the horizontal speed on each floor contact, so 4
                            // m/s of roll becomes 3 m/s.
                            p.Velocity = new Vector3(p.Velocity.x * 0.75f, p.Velocity.y, p.Velocity.z * 0.75f);
                            // Under 0.8 m/s the bomb settles; once Resting is set, the bounce
                            // block above is skipped.
                            if (p.Velocity.magnitude < 0.8f) { p.Resting = true; p.Velocity = Vector3.zero; }
                        }
                        p.SyncVisual();
                    }
                    // The blink uses the same 4 second span as the fuse checked below.
                    p.Blink(4f);
                    // The fuse is the projectile's age, so every bomb explodes 4 seconds after it
                    // is spawned, wherever it is.
                    if (p.Age > 4f)
                    {
                        BombExplode(p.Position);
                        p.Destroy();
                        _projectiles.RemoveAt(i);
                    }
                }
                else
                {
                    // Only the host resolves projectile hits, and only while Hunting; other
                    // clients just move and remove their copies.
                    if (IsHost && Phase == Phase.Hunting) HostProjectileHits(p);
                    // A projectile is removed when it hits level geometry, when something marks it
                    // Dead, or after 5 seconds.
                    if (blocked || p.Dead || p.Age > 5f)
                    {
                        // The shockwave appears only on a geometry hit, at the hit point.
                        if (blocked) Effects.Shockwave(hit.point, 1.5f, p.Color, 0.25f);
                        p.Destroy();
                        _projectiles.RemoveAt(i);
                    }
                }
            }

            // Host-only, during Hunting, with a seeker present; clients see the results through
            // the host's damage calls.
            if (IsHost && Phase == Phase.Hunting && Seeker != null)
            {
                HostSyncHealth();
                Vector3 sp = SeekerPosition();
                // While the leap window is open, the seeker damages anyone within 2.4 m
                // horizontally and 2.5 m vertically.
                if (Time.time < _leapUntil)
                {
                    // Add returns false for an id already in _leapHit, so each hider is damaged at
                    // most once while its id stays in the set.
                    foreach (var item in AliveHiders())
                        if (FlatDistance(sp, PlayerPos(item)) <= 2.4f
                            && Mathf.Abs(PlayerPos(item).y - sp.y) < 2.5f
                            && _leapHit.Add(item.photonView.ViewID))
                            HostDamage(item, Abilities.LeapDamage, "leap");
                    // Dummies have no height check and go into the same set under the key -1000
                    // minus their instance id.
                    foreach (var td in AliveDummies())
                        if (FlatDistance(sp, td.transform.position) <= 2.4f
                            && _leapHit.Add(-1000 - td.GetInstanceID()))
                            HostDamageDummy(td, Abilities.LeapDamage, sp, "leap");
                }
                // Charge damage is applied in pulses one DamageTick apart rather than every frame.
                if (Charging && Time.time >= _chargeTickAt)
                {
                    // Setting the next tick time before dealing damage means the pulse rate stays
                    // fixed no matter how many targets are hit.
                    _chargeTickAt = Time.time + Abilities.DamageTick;
                    int dmg = Abilities.ChargeDamage(_chargeType);
                    string src = Abilities.Name(_chargeType);
                    foreach (var item in AliveHiders())
                        if (InChargeRadius(sp, PlayerPos(item))) HostDamage(item, dmg, src);
                    foreach (var td in AliveDummies())
                        if (InChargeRadius(sp, td.transform.position)) HostDamageDummy(td, dmg, sp, src);
                }
            }
            // Flight for the flying charge runs only on the seeker's own client, which owns its
            // movement.
            if (Charging && _chargeType == AbilityType.FlyingCharge && Seeker != null && GameRefs.IsLocal(Seeker))
                Safe("fly", FlyTick);
            // While stunned, the speed override is reapplied every frame, so the slow lasts until
            // the stun timer ends.
            if (Time.time < _stunUntil)
                Compat.Call(PlayerController.instance, "OverrideSpeed", 0.25f, 0.2f);

            // Every tick below runs on every client each frame in this order; each one checks for
            // itself whether it is the host or the local player.
            Safe("grab zone", GrabTick);
            Safe("gas", GasTick);
            Safe("minions", MinionTick);
            Safe("swarm assist", SwarmAssistTick);
            Safe("dash", DashTick);
            Safe("item", ItemTick);
            Safe("tornado", TornadoTick);
            Safe("lasso", LassoTick);
            Safe("balloons", BalloonTick);
            Safe("tumble-bash", TumbleBashTick);
            Safe("launch", LaunchTick);
            Safe("host launch", HostLaunchTick);
            Safe("impulse", ImpulseTick);
            // The free-flight condition excludes the flying-charge case handled above, so FlyTick
            // runs at most once per frame.
            if (Seeker != null && GameRefs.IsLocal(Seeker) && Phase == Phase.Hunting && Abilities.FreeFlight(_monsterName)
                && !(Charging && _chargeType == AbilityType.FlyingCharge))
                Safe("free flight", FlyTick);

            Safe("clouds", CloudTick);
            Safe("puke", PukeTick);
            Safe("pull", PullTick);
            Safe("levitate", LevitateTick);
            Safe("charge fx", ChargeFxTick);

            // The attack form is shown only when both the active charge and the selected ability
            // are the flying charge.
            if (_monster != null)
                _monster.SetAttackForm(Charging && _chargeType == AbilityType.FlyingCharge
                                       && CurrentAbility == AbilityType.FlyingCharge);

            if (_monster != null)
            {
                // The charging pose covers both a charge and a dash until _dashEnd.
                _monster.SetCharging(Charging || Time.time < _dashEnd);
                _monster.SetCarrying(_holdingItem);
            }
        }

        /// <summary>
        /// Stores an absolute due time. A delay of 0 still waits until the next RunLater, because
        /// this call only adds to the list.
        /// </summary>
        private void Later(float delay, Action act) => _later.Add((Time.time + delay, act));

        /// <summary>
        /// Runs every due action once. It walks backwards so that actions appended by Later during
        /// the loop land past the current index and wait for the next pass.
        /// </summary>
        private void RunLater()
        {
            for (int i = _later.Count - 1; i >= 0; i--)
                if (Time.time >= _later[i].Item1)
                {
                    var action = _later[i].Item2;
                    // The entry is removed before it runs, so it fires only once.
                    _later.RemoveAt(i);
                    Safe("later", action);
                }
        }

        /// <summary>
        /// True only when the local avatar is alive, a seeker exists that is not the local player,
        /// and the local view id is enrolled as a hider. `me` is set even when the result is false.
        /// </summary>
        private bool LocalHider(out PlayerAvatar me)
        {
            me = GameRefs.LocalAvatar;
            return me != null && IsAlive(me) && Seeker != null && !GameRefs.IsLocal(Seeker)
                   && _hiderViewIds.Contains(me.photonView.ViewID);
        }

        // ---- blob utilities, uranium cloud, puke, pull, levitate, charge FX --------------

        private static Vector3 Away(Vector3 from, Vector3 to)
        {
            // Gives a flat direction from `from` to `to`. When the two points are less than about
            // 3 cm apart horizontally, it falls back to world forward so the push never has zero
            // length.
            Vector3 v = to - from; v.y = 0f;
            return v.sqrMagnitude > 1e-3f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// Prefers the controller's own ForceImpulse. Only when that call reports failure is the
        /// rigidbody pushed directly, as an instant velocity change.
        /// </summary>
        private static void LocalPush(Vector3 impulse)
        {
            var pc = PlayerController.instance;
            if (pc == null) return;
            if (!Compat.Call(pc, "ForceImpulse", impulse))
            {
                var rb = Compat.Get<Rigidbody>(pc, "rb", null);
                if (rb != null) rb.AddForce(impulse, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// The local seeker uses its view transform, flattened, so effects follow where it is
        /// looking. Other clients use the synced monster body, then the seeker avatar, then world
        /// forward.
        /// </summary>
        private Vector3 MonsterForward()
        {
            if (Seeker != null && GameRefs.IsLocal(Seeker))
            {
                var t = GameRefs.ViewTransform(Seeker);
                // Looking straight up or down leaves almost no flat part, so the code falls
                // through to the body's forward instead.
                if (t != null) { var f = t.forward; f.y = 0f; if (f.sqrMagnitude > 1e-3f) return f.normalized; }
            }
            if (_monster != null) return _monster.transform.forward;
            return Seeker != null ? Seeker.transform.forward : Vector3.forward;
        }

        /// <summary>
        /// Runs on every client when the fuse ends. The visuals, cloud and local push happen
        /// everywhere, and damage is dealt only by the host during Hunting.
        /// </summary>
        private void BombExplode(Vector3 pos)
        {
            var c = Abilities.UnityColor(AbilityType.Bomb);
            Effects.Shockwave(pos, 8.8f, new Color(1f, 0.85f, 0.4f), 0.45f);
            Effects.Shockwave(pos, 6f, new Color(c.r, c.g, c.b, 0.5f), 5f);
            // Every client records the cloud, so all of them draw and expire it. Only the host's
            // CloudTick deals its damage.
            _clouds.Add((pos, Time.time + Abilities.CloudTime));
            if (_monster != null) _monster.PlayRoar();
            // Distance is measured from 0.9 m above the feet. A hider inside the radius is pushed
            // 8 m/s away and 4 m/s up, and the screen flashes for 0.4 s.
            if (LocalHider(out var me) && Vector3.Distance(PlayerPos(me) + Vector3.up * 0.9f, pos) <= Abilities.BombRadius)
            {
                LocalPush(Away(pos, PlayerPos(me)) * 8f + Vector3.up * 4f);
                _flashUntil = Time.time + 0.4f;
            }
            if (!IsHost || Phase != Phase.Hunting) return;
            foreach (var item in AliveHiders())
                if (Vector3.Distance(PlayerPos(item) + Vector3.up * 0.9f, pos) <= Abilities.BombRadius)
                    HostDamage(item, Abilities.BombDamage, "bomb");
            foreach (var td in AliveDummies())
                if (Vector3.Distance(td.transform.position + Vector3.up * 0.9f, pos) <= Abilities.BombRadius)
                    HostDamageDummy(td, Abilities.BombDamage, pos, "bomb");
        }

        /// <summary>
        /// Drops expired clouds on every client, then the host deals one pulse per DamageTick.
        /// Because Any is used, standing in several overlapping clouds still counts only once per
        /// pulse.
        /// </summary>
        private void CloudTick()
        {
            _clouds.RemoveAll(c => Time.time >= c.Item2);
            if (_clouds.Count == 0) return;
            if (!IsHost || Phase != Phase.Hunting || Time.time < _cloudTickAt) return;
            _cloudTickAt = Time.time + Abilities.DamageTick;
            foreach (var item in AliveHiders())
                if (_clouds.Any(c => Vector3.Distance(PlayerPos(item) + Vector3.up * 0.9f, c.Item1) <= Abilities.CloudRadius))
                    HostDamage(item, Abilities.CloudDamage, "uranium cloud");
            foreach (var td in AliveDummies())
                if (_clouds.Any(c => Vector3.Distance(td.transform.position + Vector3.up * 0.9f, c.Item1) <= Abilities.CloudRadius))
                    HostDamageDummy(td, Abilities.CloudDamage, td.transform.position, "uranium cloud");
        }

        /// <summary>
        /// A cone in front of the mouth: within PukeRange horizontally and 3 m vertically, and
        /// under 35° off forward, so 70° wide in total.
        /// </summary>
        private bool InPukeCone(Vector3 mouth, Vector3 fwd, Vector3 target)
        {
            Vector3 to = target - mouth;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.magnitude > Abilities.PukeRange || Mathf.Abs(to.y) > 3f) return false;
            // Targets within 1 m horizontally are always hit, since the angle is unreliable that
            // close. For example, a target 4 m ahead and 2 m to the side is about 26.6° off, so it
            // is hit.
            return flat.magnitude < 1f || Vector3.Angle(flat, fwd) < 35f;
        }

        /// <summary>
        /// While the puke lasts, this sprays blobs on every client, slows the local hider if it is
        /// in the cone, and has the host deal damage pulses.
        /// </summary>
        private void PukeTick()
        {
            if (Time.time >= _pukeUntil || Seeker == null) return;
            Vector3 fwd = MonsterForward();
            // The mouth sits at 60% of body height, kept between 0.8 and 3 m, and 0.6 m forward. A
            // body height of 4 gives 2.4 m, and with no monster body it defaults to 2 × 0.6 = 1.2
            // m.
            Vector3 mouth = (_monster != null ? _monster.transform.position
                                              : PlayerPos(Seeker))
                            + Vector3.up * Mathf.Clamp((_monster != null ? _monster.BodyHeight : 2f) * 0.6f, 0.8f, 3f)
                            + fwd * 0.6f;
            var col = Abilities.UnityColor(AbilityType.Puke);
            // A new blob every 0.04 s, about 25 per second, whatever the frame rate.
            if (Time.time >= _pukeFxAt)
            {
                _pukeFxAt = Time.time + 0.04f;
                var dir = (fwd + UnityEngine.Random.insideUnitSphere * 0.25f
                           + Vector3.up * 0.15f).normalized;
                Effects.Blob(mouth, dir * UnityEngine.Random.Range(8f, 11f), col, 0.9f, true);
            }
            // Each hider slows itself from its own view of the cone; the host does not send this.
            if (LocalHider(out var me)
                && InPukeCone(mouth, fwd, PlayerPos(me) + Vector3.up * 0.9f))
                Compat.Call(PlayerController.instance, "OverrideSpeed", 0.5f, 0.2f);
            if (!IsHost || Phase != Phase.Hunting || Time.time < _pukeTickAt) return;
            _pukeTickAt = Time.time + Abilities.DamageTick;
            foreach (var item in AliveHiders())
                if (InPukeCone(mouth, fwd, PlayerPos(item) + Vector3.up * 0.9f))
                    HostDamage(item, Abilities.PukeDamage, "puke");
            foreach (var td in AliveDummies())
                if (InPukeCone(mouth, fwd, td.transform.position + Vector3.up * 0.9f))
                    HostDamageDummy(td, Abilities.PukeDamage, mouth, "puke");
        }

        /// <summary>
        /// The implode ring repeats every 0.5 s around the seeker. Only a local hider flagged
        /// `_pulled` is slowed and dragged toward the seeker.
        /// </summary>
        private void PullTick()
        {
            if (Time.time >= _pullUntil || Seeker == null) return;
            Vector3 sp = PlayerPos(Seeker);
            if (Time.time >= _pullFxAt)
            {
                _pullFxAt = Time.time + 0.5f;
                Effects.Implode(sp + Vector3.up * 0.1f, 24f,
                                Abilities.UnityColor(AbilityType.Pull), 0.5f);
            }
            if (!_pulled || !LocalHider(out var me)) return;
            var pc = PlayerController.instance;
            Compat.Call(pc, "OverrideSpeed", 0.6f, 0.2f);
            var rb = Compat.Get<Rigidbody>(pc, "rb", null);
            if (rb == null) return;
            Vector3 toward = sp - PlayerPos(me);
            toward.y = 0f;
            // Inside 1.5 m horizontally the drag stops, so the hider is not pushed through or past
            // the seeker.
            if (toward.magnitude < 1.5f) return;
            // Adds velocity scaled by deltaTime, which is a horizontal pull of 18 m/s² regardless
            // of frame rate.
            rb.velocity += toward.normalized * 18f * Time.deltaTime;
        }

        /// <summary>
        /// Acts on the local player. While active, it reduces gravity and eases the vertical speed
        /// toward 3.5 m/s upward. `_levitating` lets the single frame after it ends be detected.
        /// </summary>
        private void LevitateTick()
        {
            if (Time.time < _levitateUntil)
            {
                _levitating = true;
                var pc = PlayerController.instance;
                Compat.Call(pc, "AntiGravity", 0.25f);
                var rb = Compat.Get<Rigidbody>(pc, "rb", null);
                if (rb != null)
                {
                    var v = rb.velocity;
                    // Changes the vertical speed by at most 25 m/s² × deltaTime, so a hider
                    // falling at 5 m/s reaches the 3.5 m/s climb in about a third of a second.
                    v.y = Mathf.MoveTowards(v.y, 3.5f, 25f * Time.deltaTime);
                    rb.velocity = v;
                }
            }
            else if (_levitating)
            {
                // Clearing the flag first makes the downward push and flash happen once, not every
                // frame after the timer ends.
                _levitating = false;
                LocalPush(Vector3.down * 18f);   // back to earth
                _flashUntil = Time.time + 0.3f;
            }
        }

        /// <summary>
        /// Every 0.25 s while charging, this draws a ground ring whose diameter is twice the charge
        /// radius. The radius uses the same `_roundScale` factor (at least 1) as InChargeRadius, so
        /// the ring matches the hit area.
        /// </summary>
        private void ChargeFxTick()
        {
            if (!Charging || Seeker == null || Time.time < _chargeFxAt) return;
            _chargeFxAt = Time.time + 0.25f;
            // True only for the local seeker without a working third-person camera; that view gets
            // the ring but not the body blobs.
            bool first = GameRefs.IsLocal(Seeker) && !ThirdPersonCamera.Working;
            // visible to every client: anchor on the synced body so remote hiders
            // see the charge aura around the monster during its charge attack
            Vector3 body = _monster != null ? _monster.transform.position
                                            : PlayerPos(Seeker);
            float bodyH = _monster != null ? _monster.BodyHeight : 2f;
            var col = Abilities.UnityColor(_chargeType);
            // `_roundScale` values below 1 are raised to 1, so the ring never shrinks under the
            // base radius.
            float radius = Abilities.ChargeRadius * Mathf.Max(1f, _roundScale);
            Effects.Ring(body + Vector3.up * 0.05f, radius * 2f,
                         new Color(col.r, col.g, col.b, 0.30f), 0.4f);
            if (first) return;   // first person: the ground ring alone
            Vector3 trail = -MonsterForward();
            for (int i = 0; i < 2; i++)
                Effects.Blob(body + Vector3.up * UnityEngine.Random.Range(0.2f, bodyH)
                             + UnityEngine.Random.insideUnitSphere * 0.5f,
                             trail * 4f + Vector3.up, col, 0.4f, false);
        }

        // ---- dash / charge ---------------------------------------------------------------

        private static bool GroundBelow(Vector3 feet, out Vector3 normal)
        {
            // Casts from 0.3 m above the feet down to 0.45 m below them and keeps the nearest
            // non-player hit. The normal stays world up when nothing is found.
            normal = Vector3.up;
            var hits = Physics.RaycastAll(feet + Vector3.up * 0.3f, Vector3.down, 0.75f,
                                          ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; bool found = false;
            foreach (var rh in hits)
            {
                if (rh.collider == null || IsPlayerCollider(rh.collider) || rh.distance >= best) continue;
                best = rh.distance; normal = rh.normal; found = true;
            }
            return found;
        }

        /// <summary>
        /// Detects a low obstacle: something steep (normal y under 0.5) within 0.9 m at 0.12 m
        /// height, but nothing steep at 0.55 m.
        /// </summary>
        private static bool StepAhead(Vector3 feet, Vector3 dir)
        {
            // low wall dead ahead with open air by shin height: step up / ramp
            bool Blocked(float h)
            {
                foreach (var rh in Physics.RaycastAll(feet + Vector3.up * h, dir, 0.9f,
                                                      ~0, QueryTriggerInteraction.Ignore))
                    if (rh.collider != null && !IsPlayerCollider(rh.collider) && rh.normal.y < 0.5f)
                        return true;
                return false;
            }
            // The direction is flattened and normalized before the casts run, so a sloped dash
            // direction still probes straight ahead.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-3f) return false;
            dir.Normalize();
            return Blocked(0.12f) && !Blocked(0.55f);
        }

        /// <summary>
        /// Active until 0.6 s after the dash end time. The seeker's own client drives the motion,
        /// and the host deals damage while Dashing.
        /// </summary>
        private void DashTick()
        {
            if (Seeker == null || Time.time >= _dashEnd + 0.6f) return;
            bool local = GameRefs.IsLocal(Seeker);
            var pc = PlayerController.instance;
            if (local && pc != null)
            {
                var rb = Compat.Get<Rigidbody>(pc, "rb", null);
                // the dash ends once the distance is covered, or shortly after its end time
                bool runningDash = !_dashLocalDone && Time.time < _dashEnd + 0.4f;
                // Player input is locked for the whole running dash and for 0.15 s after it
                // completes, so steering cannot bend the run.
                if (runningDash || Time.time < _dashDoneAt + 0.15f)
                {
                    Compat.Call(InputManager.instance, "DisableMovement", 0.2f);
                    Compat.Call(pc, "InputDisable", 0.1f);
                }
                // During the windup the seeker is held in place. A lunge also loses its vertical
                // speed and gravity, so it hangs in the air before launching.
                if (DashWindup)
                {
                    Compat.Call(pc, "OverrideSpeed", 0f, 0.2f);
                    if (rb != null) rb.velocity = new Vector3(0f, _dashType == AbilityType.Lunge
                                                                  ? 0f : rb.velocity.y, 0f);
                    if (_dashType == AbilityType.Lunge) Compat.Call(pc, "AntiGravity", 0.2f);
                }
                else if (runningDash && rb != null)
                {
                    // The start point is taken on the first running frame, not when the dash is
                    // triggered, so windup drift is not counted.
                    if (!_dashFromSet) { _dashFrom = rb.position; _dashFromSet = true; }
                    var moved = rb.position - _dashFrom;
                    // For a charge only horizontal distance counts, so climbing ramps does not end
                    // the run early.
                    if (_dashType == AbilityType.Charge) moved.y = 0f;
                    // The dash ends after the distance DashSpeed × DashTime. A run slowed by
                    // obstacles keeps going until the 0.4 s grace after `_dashEnd` runs out.
                    bool crossed = moved.magnitude >= Abilities.DashSpeed * Abilities.DashTime(_dashType);
                    if (crossed)
                    {
                        _dashLocalDone = true;
                        _dashDoneAt = Time.time;
                        Plugin.Log.LogInfo($"[Dash] {_dashType} done: {moved.magnitude:0.0} m in {Time.time - _dashStart:0.00}s");
                    }
                    else
                    {
                        Vector3 push = _dashDir * Abilities.DashSpeed;
                        if (_dashType == AbilityType.Charge)
                        {
                            // grounded: run along the surface (uphill over steps/ramps);
                            // airborne: keep the run going but let it fall
                            if (GroundBelow(rb.position, out var gn))
                            {
                                // On ground, the run follows the surface slope, climbing at most 3
                                // m/s. A step ahead raises the climb to at least 6 m/s so the
                                // seeker gets over it. In the air, upward speed is dropped and the
                                // seeker falls, gaining 25 m/s² of downward speed.
                                push = Vector3.ProjectOnPlane(_dashDir, gn).normalized * Abilities.DashSpeed;
                                push.y = Mathf.Min(push.y, 3f);
                                if (StepAhead(rb.position, _dashDir)) push.y = Mathf.Max(push.y, 6f);
                            }
                            else
                                push.y = Mathf.Min(rb.velocity.y, 0f) - 25f * Time.deltaTime;
                        }
                        else Compat.Call(pc, "AntiGravity", 0.2f);
                        // Velocity is set outright each frame rather than added to, so the dash
                        // speed stays constant.
                        rb.velocity = push;
                    }
                }
                // dash complete: drain residual motion so the run never becomes a sliding throw
                if (rb != null && !DashWindup && !runningDash
                    && Time.time < Mathf.Max(_dashDoneAt, _dashEnd) + 0.15f)
                    rb.velocity = new Vector3(rb.velocity.x * 0.2f,
                                              Mathf.Min(rb.velocity.y, 2f), rb.velocity.z * 0.2f);
            }
            // Host hit checks compare hiders at 0.8 m above the feet. Dummies get 0.4 m of extra
            // reach. Each target is hit once while its key stays in `_dashHit`, with dummies keyed
            // as -1000 minus their instance id.
            if (!IsHost || Phase != Phase.Hunting || !Dashing) return;
            Vector3 pos = SeekerPosition();
            float radius = Abilities.DashHitRadius * Mathf.Max(1f, _roundScale);
            foreach (var item in AliveHiders())
                if (Vector3.Distance(PlayerPos(item) + Vector3.up * 0.8f, pos + Vector3.up * 0.8f) <= radius
                    && _dashHit.Add(item.photonView.ViewID))
                    HostDamage(item, Abilities.DashDamage, Abilities.Name(_dashType));
            foreach (var td in AliveDummies())
                if (Vector3.Distance(td.transform.position, pos) <= radius + 0.4f
                    && _dashHit.Add(-1000 - td.GetInstanceID()))
                    HostDamageDummy(td, Abilities.DashDamage, pos, Abilities.Name(_dashType));
        }

        /// <summary>
        /// The horizontal radius grows with `_roundScale` but never below the base. The vertical
        /// limit is 3 m for the flying charge and 2.5 m otherwise.
        /// </summary>
        private bool InChargeRadius(Vector3 seekerPos, Vector3 target)
        {
            float dy = Mathf.Abs(target.y - seekerPos.y);
            float radius = Abilities.ChargeRadius * Mathf.Max(1f, _roundScale);
            if (FlatDistance(seekerPos, target) > radius) return false;
            return dy < (_chargeType == AbilityType.FlyingCharge ? 3f : 2.5f);
        }

        // ---- noxious gas: slowing clouds, tranquilized vision -----------------------------

        private void GasTick()
        {
            // Gas clouds that report false from Step are destroyed and removed. While
            // tranquilized, the local player moves at 30% speed with reduced look speed. Once the
            // timer lapses, `_tranqShown` resets so the next dose shows the banner again.
            for (int i = _gas.Count - 1; i >= 0; i--)
                if (!_gas[i].Step(Time.deltaTime)) { _gas[i].Destroy(); _gas.RemoveAt(i); }
            if (Time.time < _tranqUntil)
            {
                var pc = PlayerController.instance;
                Compat.Call(pc, "OverrideSpeed", 0.3f, 0.2f);
                Compat.Call(pc, "OverrideLookSpeed", 0.25f, 0.5f, 1f, 0.2f);
            }
            else _tranqShown = false;
            // With no gas left, the code does nothing more. Otherwise, dummies inside any cloud
            // get a 0.3 s stun refreshed each frame.
            if (_gas.Count == 0) return;
            // dummies too: gas that only slowed living hiders teaches the wrong rule
            foreach (var td in AliveDummies())
                if (_gas.Any(g => g.Contains(td.transform.position + Vector3.up * 0.9f)))
                    td.Stun(0.3f, false);
            if (!LocalHider(out var me)) return;
            if (!_gas.Any(g => g.Contains(PlayerPos(me) + Vector3.up * 0.9f))) return;
            // The timer starts only when it is not already running, so staying in the gas does not
            // lengthen a dose. A new dose starts as soon as the old one ends while still inside.
            if (Time.time >= _tranqUntil) _tranqUntil = Time.time + Abilities.TranqTime;
            // The banner shows once per dose.
            if (!_tranqShown)
            {
                _tranqShown = true;
                Banner(L.Tranquilized, Abilities.UnityColor(AbilityType.NoxiousGas), 2.5f);
            }
        }

        private void DrawTranqOverlay(float sw, float sh)
        {
            // Draws a full-screen tint at 16% opacity in the gas color; it uses GUI calls, so it
            // belongs in an OnGUI pass.
            if (Time.time >= _tranqUntil) return;
            var col = Abilities.UnityColor(AbilityType.NoxiousGas);
            GUI.color = new Color(col.r, col.g, col.b, 0.16f);
            GUI.DrawTexture(new Rect(0f, 0f, sw, sh), _white);
            // Resetting to white keeps the tint off later GUI drawing.
            GUI.color = Color.white;
        }

        // ---- zero-G: tumble-aware host enforcement ----------------------------------------

        private void HostZeroG(Vector3 c, float r)
        {
            // Every hider still on the ground is asked in the same frame.
            bool ask = Time.time >= _zeroGRequestAt;
            // The host floats hiders inside radius r of c. Once caught, a hider stays in
            // `_zeroGCaught` even after leaving the radius. A tumbling hider is steered directly.
            // A grounded one is asked to tumble, and `ask` is read once before the loop, so every
            // grounded hider is asked in the same frame.
            foreach (var item in AliveHiders())
            {
                int id = item.photonView.ViewID;
                // stays enrolled once caught
                if (!_zeroGCaught.Contains(id) && Vector3.Distance(PlayerPos(item), c) > r) continue;
                _zeroGCaught.Add(id);
                // A hider without a tumble component is still enrolled but otherwise skipped.
                var tumble = Compat.Get<Component>(item, "tumble", null);
                if (tumble == null) continue;
                var tr = Compat.Get<Rigidbody>(tumble, "rb", null);
                bool tumbling = Compat.Get<bool>(item, "isTumbling", false)
                                || Compat.Get<bool>(tumble, "isTumbling", false);
                // The tumble override is refreshed every frame for every enrolled hider that has a
                // tumble component, whether it is tumbling yet or not.
                Compat.Call(tumble, "TumbleOverrideTime", 0.4f);
                // Only a non-kinematic tumble body is moved directly. Anything else falls through
                // to the tumble request.
                if (tumbling && tr != null && !tr.isKinematic)
                {
                    Compat.Call(tumble, "DisableCustomGravity", 0.3f);
                    var v = tr.velocity;
                    // Below 2.5 m above the center, the vertical speed eases toward 1.2 m/s
                    // upward, and above it toward 0, so hiders rise to about that height and
                    // hover. Horizontal speed keeps 97% each frame.
                    float target = tr.position.y < c.y + 2.5f ? 1.2f : 0f;
                    tr.velocity = new Vector3(
                        v.x * 0.97f,
                        Mathf.MoveTowards(v.y, target, 25f * Time.deltaTime),
                        v.z * 0.97f);
                    // a gentle steady drift, eased toward a fixed spin
                    tr.angularVelocity = Vector3.MoveTowards(
                        tr.angularVelocity, new Vector3(0.5f, 0.8f, 0.3f), 2f * Time.deltaTime);
                    // Logging is limited to one line per second across all hiders, not one per
                    // hider.
                    if (Time.time >= _zeroGLogAt)
                    {
                        _zeroGLogAt = Time.time + 1f;
                        Plugin.Log.LogInfo($"[Zero-G] host floats {id}: height {tr.position.y - c.y:0.0} m");
                    }
                }
                else if (ask)
                {
                    // ground / settling: ask, and re-ask less often
                    _zeroGRequestAt = Time.time + 0.4f;
                    // `_zeroGRequestAt` moves 0.4 s ahead, but `ask` stays true for the rest of
                    // this loop, so the next request comes at least 0.4 s later.
                    Compat.Call(tumble, "TumbleSet", true, false);
                }
            }
        }
    }
}
