/*
 * Drives the round frame by frame on every peer. Awake builds the ability input actions, and
 * Pressed reads them with a fallback that polls their button controls directly. Update runs the
 * menu key and a fixed set of always-on handlers. While a round is active it switches Hiding to
 * Hunting on the local clock, then runs the seeker, beam and ability ticks in that order, and on
 * the host HostTick decides the winner. The seeker's keys only record cooldown timestamps and send
 * messages. HostEnd lets the end message go out once per round. The developer panel is drawn here
 * with IMGUI.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Host-authoritative round logic: phases, scoring, classic-gameplay adjustments,
    /// ability cooldowns, and win conditions. Runs on every peer, but only the host (or
    /// a single-player session) makes decisions; everyone else executes sub-events.
    /// </summary>
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Assigned in Awake, so it is null until a manager has woken, and a later manager replaces
        /// it.
        /// </summary>
        public static HideAndSeekManager Instance { get; private set; }

        /// <summary>
        /// Starts at Lobby; RoundActive counts both Hiding and Hunting as a running round.
        /// </summary>
        internal Phase Phase { get; private set; } = Phase.Lobby;
        internal bool RoundActive => Phase != Phase.Lobby;
        internal PlayerAvatar Seeker { get; private set; }
        internal bool SeekerInvincibleThisRound { get; private set; }

        /// <summary>
        /// True in a single-player session or for the Photon master client; every decision below
        /// that changes the outcome is gated on it.
        /// </summary>
        private static bool IsHost => !SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient;

        private void Awake()
        {
            Instance = this;
            _white = Texture2D.whiteTexture;
            ThirdPersonCamera.Hook();
            // Abilities use their own input actions instead of Unity's Input class, so
            // they react even when the game's PlayerAvatar.Update is not running
            // (e.g. while our animation tuner is open).
            _attackAction = MakeAction(Plugin.AttackBinding.Value, "<Mouse>/leftButton");
            _roarAction = MakeAction(Plugin.RoarBinding.Value, "<Mouse>/rightButton");
            // The roar also listens on R: the game binds that key to physics-grab rotate,
            // which starves the right-click action.
            try
            {
                // The Input System rejects binding changes on an enabled action, hence disable,
                // add, enable. If a step throws, the catch swallows it, and an action left
                // disabled is switched back on by Pressed on its next read.
                _roarAction.Disable();
                _roarAction.AddBinding("<Keyboard>/r");
                _roarAction.Enable();
            }
            catch { }
            _viewAction = MakeAction(Plugin.ToggleViewBinding.Value, "<Keyboard>/v");
            // The special also listens on F: in-game middle-click opens the ping wheel.
            _specialAction = MakeAction(Plugin.SpecialBinding.Value, "<Mouse>/middleButton");
            try
            {
                _specialAction.Disable();
                _specialAction.AddBinding("<Keyboard>/f");
                _specialAction.Enable();
            }
            catch { }
        }

        /// <summary>
        /// Returns true if the action fired this frame, or else if any button control resolved from
        /// its binding paths was pressed this frame; both checks are per frame, so repeated calls
        /// in one frame agree.
        /// </summary>
        private bool Pressed(InputAction a)
        {
            if (a == null) return false;
            // The warning flag is shared by all actions, so only the first action ever found
            // disabled is logged, but every disabled action is re-enabled.
            if (!a.enabled)
            {
                // A binding must never end up silently dead: say so once and switch it back on.
                if (!_actionsOffLogged)
                {
                    _actionsOffLogged = true;
                    Plugin.Log.LogWarning($"[Input] '{a}' was switched off by something – switched on again, reading the keys directly");
                }
                try { a.Enable(); } catch { }
            }

            bool pressed = false;
            // An exception from the action counts as not pressed and drops through to the direct
            // read.
            try { pressed = a.WasPressedThisFrame(); } catch { }
            if (pressed) return true;

            // Fallback: read the controls directly, bypassing the action state machine.
            if (!_actionControls.TryGetValue(a, out var ctrl))
            {
                ctrl = new List<UnityEngine.InputSystem.Controls.ButtonControl>();
                foreach (var b in a.bindings)
                {
                    try
                    {
                        foreach (var c in UnityEngine.InputSystem.InputSystem.FindControls(b.effectivePath))
                            if (c is UnityEngine.InputSystem.Controls.ButtonControl bc) ctrl.Add(bc);
                    }
                    catch { }
                }
                if (ctrl.Count > 0) _actionControls[a] = ctrl;
            }
            foreach (var bc in ctrl)
                if (bc != null && bc.wasPressedThisFrame) return true;
            return false;
        }

        /// <summary>
        /// A blank configured binding, or one the constructor throws on, falls back to the default
        /// path; MakeAction("", "&lt;Keyboard&gt;/v") binds V. The action is returned already
        /// enabled.
        /// </summary>
        private static InputAction MakeAction(string binding, string fallback)
        {
            InputAction act;
            try { act = new InputAction(binding: string.IsNullOrWhiteSpace(binding) ? fallback : binding); }
            catch { act = new InputAction(binding: fallback); }
            act.Enable();
            return act;
        }

        /// <summary>
        /// Registration is paired with OnDisable, so Photon events reach this component only while
        /// it is enabled.
        /// </summary>
        private void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        private void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        private void Update()
        {
            // Whole-tick isolation: one failing handler must never starve the others, or whole
            // features silently stop working.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Read from Keyboard.current directly, so it is skipped when no keyboard exists;
            // closing the menu always resets it to the main page.
            if (kb != null && kb[Plugin.MenuKey.Value].wasPressedThisFrame)
            {
                _menuOpen = !_menuOpen;
                if (!_menuOpen) SetMenuPage(MenuPage.Main);
                // Re-derive the next monster right as the menu opens, so the player
                // sees their actual role before committing to a monster.
                if (_menuOpen && IsHost) ResolveNextSeeker();
            }

            // These handlers run before the RoundActive check, so they work in the lobby too;
            // DebugMenuKey and RunLater are called without the Safe wrapper.
            DebugMenuKey();
            Safe("weapon ban", WeaponBanTick);
            Safe("free item", FreeItemKeys);
            Safe("hunter melee", HunterMeleeTick);
            Safe("next round", NextRoundTick);
            Safe("inspect keys", InspectKeys);
            Safe("pick", PickTick);
            Safe("owned items", HostOwnedItemsTick);
            RunLater();

            // Keep the cursor free over our menus even between game-input resets.
            if (CursorWanted)
            {
                ShowCursor();
                Compat.Call(Compat.Static("CursorManager", "instance"), "Unlock", 0.2f);
                Compat.Call(PlayerController.instance, "InputDisable", 0.2f);
            }

            // Outside a round the third-person camera is forced off and nothing below runs.
            if (!RoundActive)
            {
                ThirdPersonCamera.Active = false;
                return;
            }
            // Each peer aborts on its own when the seeker is gone or the level is left, without
            // waiting for the host.
            if (Seeker == null || !InLevel())
            {
                EndRoundLocal(Winner.Aborted, false);
                return;
            }

            // Every peer switches on its own Time.time; the hunt deadline restarts from now, so
            // hiding ending at 60 s with a 300 s hunt ends the hunt at 360 s. Only the host
            // rebroadcasts the monster name.
            if (Phase == Phase.Hiding && Time.time >= _phaseEndTime)
            {
                Phase = Phase.Hunting;
                if (IsHost && Seeker != null) Send(MsgMonsterSet, _monsterName);
                _phaseEndTime = Time.time + _roundHuntTime;
                Banner(L.HuntStarted, new Color(1f, 0.2f, 0.2f), 3f);
                if (_monster != null) _monster.PlayRoar();
            }

            // Counted on every peer whenever a key is pressed during a round, whatever the role or
            // cooldown.
            Safe("input", () =>
            {
                if (Pressed(_attackAction)) _rawAttackPresses++;
                if (Pressed(_roarAction)) _rawRoarPresses++;
                if (Plugin.TestMode.Value) InputDiag();
            });

            // Test keys are live only in test rounds and only while no overlay is open.
            if (_roundTest && !_menuOpen && !_debugOpen && !_animTunerOpen)
                Safe("test keys", TestKeys);
            Safe("choice keys", ChoiceKeys);

            // LocalSeekerTick refreshes the seeker's own aim before LaserTick draws the beam, so
            // the local beam uses this frame's aim.
            Safe("seeker", LocalSeekerTick);
            Safe("laser", LaserTick);
            Safe("abilities", AbilityTick);

            // Win conditions are evaluated last, after this frame's beam damage has been applied.
            if (IsHost) Safe("host", HostTick);
        }

        /// <summary>Knocked over right now – the angry bashed swarm or any ordinary fall.</summary>
        private bool SeekerStunned()
        {
            // False while bashing. Otherwise true only if the tumble component reports tumbling
            // and its rigidbody is non-kinematic and active in the hierarchy.
            var av = Seeker;
            if (av == null || Bashing) return false;
            var t = Compat.Get<Component>(av, "tumble", null);
            if (t == null || !Compat.Get<bool>(t, "isTumbling", false)) return false;
            var rb = Compat.Get<Rigidbody>(t, "rb", null);
            return rb != null && !rb.isKinematic && rb.gameObject.activeInHierarchy;
        }

        /// <summary>Diagnostics: state of everything that can block the keys.</summary>
        private void InputDiag()
        {
            // Logs only on a frame where one of the four keys was pressed, and at most once per
            // second: presses at 10.0 s and 10.5 s give one line, and the next is allowed at 11.0
            // s.
            if (!(Pressed(_attackAction) || Pressed(_roarAction) ||
                  Pressed(_specialAction) || Pressed(_viewAction)) || Time.time < _diagAt) return;
            _diagAt = Time.time + 1f;
            bool localSeeker = Seeker != null && GameRefs.IsLocal(Seeker);
            var t = Seeker != null ? Compat.Get<Component>(Seeker, "tumble", null) : null;
            var rb = t != null ? Compat.Get<Rigidbody>(t, "rb", null) : null;
            Plugin.Log.LogInfo($"[Diag] key: seeker={localSeeker} phase={Phase} classic={_roundClassic} " +
                $"menu={_menuOpen} debug={_debugOpen} " +
                $"tuner={_animTunerOpen} pick={_freePickOpen} typing={GameRefs.IsTyping} cursor={CursorWanted} " +
                $"tumbling={t != null && Compat.Get<bool>(t, "isTumbling", false)} " +
                $"kinematic={(rb != null ? rb.isKinematic.ToString() : "-")} " +
                $"actionsOn={_attackAction.enabled}/{_specialAction.enabled} " +
                $"cdAttack={Mathf.Max(0, _attackReadyAt - Time.time):0.0} cdSpecial={Mathf.Max(0, _specialReadyAt - Time.time):0.0} " +
                $"blocked={AttackBlocked}");
        }

        /// <summary>Knocked over (e.g. by the angry swarm) – the abilities cannot be used.</summary>
        private bool StunnedBlocks()
        {
            // Returns true on every call while stunned; the log line and banner are throttled to
            // one per 1.5 s through _stunnedMsgAt.
            if (!SeekerStunned()) return false;
            if (Time.time >= _stunnedMsgAt)
                Plugin.Log.LogInfo("[Monster] ability blocked: knocked over");
            if (Time.time >= _stunnedMsgAt)
            {
                _stunnedMsgAt = Time.time + 1.5f;
                Banner(L.StunnedNoAbilities, new Color(1f, 0.8f, 0.3f), 1.2f);
            }
            return true;
        }

        // ---------------------------------------------------------------- Seeker

        private void LocalSeekerTick()
        {
            // Runs on every peer; local is false everywhere but the seeker's own machine, which
            // limits most of what follows.
            bool local = Seeker != null && GameRefs.IsLocal(Seeker);
            // The third-person camera exists for the monster's own abilities; it stays
            // off in classic rounds.
            ThirdPersonCamera.Active = local && Phase == Phase.Hunting && _thirdPerson && !_roundClassic;

            // Classic rounds only freeze the seeker while hiding and skip everything below,
            // including all ability keys.
            if (_roundClassic)
            {
                if (local && Phase == Phase.Hiding)
                    Safe("freeze", () => Compat.Call(PlayerController.instance, "InputDisable", 0.2f));
                return;
            }

            // The view follows the monster's own size: camera height and distance
            // grow with its body height.
            float bodyHeight = _monster != null ? _monster.BodyHeight : 2f;
            // With the default body height of 2 the distance is at least 3.7 and the height 0.7;
            // with a 5 m body, at least 7 and the clamped maximum of 3.
            ThirdPersonCamera.Distance = Mathf.Max(Plugin.CameraDistance.Value, bodyHeight * 1.1f + 1.5f);
            ThirdPersonCamera.Height = Mathf.Clamp(bodyHeight - 1.3f, 0.6f, 3f);

            if (!local) return;

            // The 3D body is only shown while the third-person view works.
            if (_monster != null) _monster.SetBodyVisible(ThirdPersonCamera.Working);

            // Renewed every frame, so grabbing stays disabled while this setting is off.
            if (!Plugin.MonsterCanGrab.Value)
                Safe("grab", () => Compat.Set(Compat.Static("PhysGrabber", "instance"), "grabDisableTimer", 0.25f));

            var pc = PlayerController.instance;
            // During hiding the seeker is frozen and returns here, so no speed, stamina or ability
            // keys apply.
            if (Phase == Phase.Hiding)
            {
                Safe("freeze", () => Compat.Call(pc, "InputDisable", 0.2f));
                return;
            }

            Safe("speed", () =>
            {
                // Firing pins the seeker: speed overridden to zero and horizontal velocity cleared
                // while vertical velocity is kept, so falling still works.
                if (LaserActive())
                {
                    Compat.Call(pc, "OverrideSpeed", 0f, 0.2f);
                    var rb = Compat.Get<Rigidbody>(pc, "rb", null);
                    if (rb != null) rb.velocity = new Vector3(0f, rb.velocity.y, 0f);
                    return;
                }
                // Dash and bash movement are left alone so the override does not cap them.
                if (Time.time < _dashEnd || Bashing) return;
                // Multipliers compound: a round speed of 1.2 during a lunge gives 1.2 × 1.8 =
                // 2.16, further scaled while charging or holding the lasso. A product of about 1
                // skips the override.
                float speed = _roundSpeed * (Time.time < _lungeUntil ? 1.8f : 1f)
                                          * (Charging ? Abilities.ChargeSpeed(_chargeType) : 1f)
                                          * (LassoHolding ? Abilities.LassoMonsterSpeed : 1f);
                if (!Mathf.Approximately(speed, 1f)) Compat.Call(pc, "OverrideSpeed", speed, 0.2f);
            });
            // Stamina is topped back up to its start value every frame, with 100 as the default.
            if (_roundInfStamina)
                Safe("stamina", () => Compat.Set(pc, "EnergyCurrent", Compat.Get<float>(pc, "EnergyStart", 100f)));

            // With an overlay open or while typing, the keys below are ignored and aim streaming
            // pauses; movement handling above still runs.
            if (_menuOpen || _debugOpen || _animTunerOpen || _freePickOpen || GameRefs.IsTyping) return;

            // ---- Abilities / settings keys ----

            Safe("view key", () =>
            {
                if (!Pressed(_viewAction)) return;
                _thirdPerson = !_thirdPerson;
                Plugin.Log.LogInfo($"[Monster] view -> {(_thirdPerson ? "third" : "first")} person (camera: {ThirdPersonCamera.MainCameraName})");
            });

            Safe("attack key", () =>
            {
                // The cooldown is checked before the stun check, so stun messages appear only for
                // presses that would otherwise fire. A blocked attack shows a banner without
                // spending the cooldown.
                if (!Pressed(_attackAction) || Time.time < _attackReadyAt) return;
                if (StunnedBlocks()) return;
                if (AttackBlocked)
                {
                    Banner(L.NoAttackWhileCharging, Abilities.UnityColor(Charging ? _chargeType : _grabType), 1f);
                    return;
                }
                _attackReadyAt = Time.time + Cd(Plugin.AttackCooldown.Value);
                // The 0.35 s lunge window gives the 1.8× speed factor used in the speed block
                // above.
                _lungeUntil = Time.time + 0.35f;
                var view = GameRefs.ViewTransform(Seeker);
                Plugin.Log.LogInfo("[Monster] attack pressed");
                Send(MsgAttack,
                    SeekerPosition(), view != null ? view.forward : Seeker.transform.forward);
            });

            Safe("roar key", () =>
            {
                // Unlike the attack, the roar is not stopped by AttackBlocked, only by cooldown
                // and stun.
                if (!Pressed(_roarAction) || Time.time < _roarReadyAt) return;
                if (StunnedBlocks()) return;
                _roarReadyAt = Time.time + Cd(Plugin.RoarCooldown.Value);
                Plugin.Log.LogInfo("[Monster] roar pressed");
                Send(MsgRoar, SeekerPosition());
            });

            Safe("special key", () =>
            {
                // No cooldown check here, unlike attack and roar.
                if (!Pressed(_specialAction)) return;
                TriggerSpecial();
            });

            // While the beam is live, keep streaming our aim to everyone.
            if (LaserActive())
            {
                // Aim is refreshed every frame for the local beam but sent at most every 0.1 s,
                // unreliably. The timer only counts down while firing, so the first send of a new
                // beam happens at once if the timer already ran out.
                _laserAim = LocalAimDirection();
                _aimSendTimer -= Time.deltaTime;
                if (_aimSendTimer <= 0f)
                {
                    _aimSendTimer = 0.1f;
                    Safe("aim", () => SendUnreliable(MsgAim, _laserAim));
                }
            }
        }

        /// <summary>Cooldowns are skipped entirely while testing, so every input stays reachable.</summary>
        private float Cd(float seconds) => _roundTest ? 0.15f : seconds;

        /// <summary>
        /// _laserEndTime is set to -1 after a stop, which keeps this false until a new end time is
        /// set.
        /// </summary>
        private bool LaserActive() => Time.time < _laserEndTime;

        /// <summary>Where the seeker looks, resolved against the world so the beam ends
        /// on what the eyes are on.</summary>
        private Vector3 LocalAimDirection()
        {
            // Casts from the eye up to 40 m, then aims the muzzle at that point, so the beam ends
            // where the crosshair is rather than parallel to it. If the nearest hit is a player,
            // the target stays 40 m out along the view. Muzzle and target closer than 0.1 m fall
            // back to the view direction.
            var view = GameRefs.ViewTransform(Seeker);
            if (view == null) return Seeker != null ? Seeker.transform.forward : Vector3.forward;
            Vector3 from = _monster != null ? _monster.MuzzlePosition : view.position;
            Vector3 toward = view.position + view.forward * 40f;
            if (Physics.Raycast(view.position, view.forward, out var hit, 40f,
                    Physics.AllLayers, QueryTriggerInteraction.Ignore) &&
                !IsPlayerCollider(hit.collider))
                toward = hit.point;
            var dir = toward - from;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : view.forward;
        }

        /// <summary>
        /// Counts any collider under a player avatar, player controller or monster visual, so the
        /// monster's own body never stops its beam.
        /// </summary>
        private static bool IsPlayerCollider(UnityEngine.Collider c)
        {
            return c != null && (c.GetComponentInParent<PlayerAvatar>() != null ||
                                 c.GetComponentInParent<PlayerController>() != null ||
                                 c.GetComponentInParent<MonsterVisual>() != null);
        }

        /// <summary>Beam, every peer: draws the visible ray from the gun muzzle to the
        /// first obstacle; the host applies the damage along it. The seeker aims with
        /// their own eyes (no network round trip); everyone else uses the aim the
        /// seeker streams.</summary>
        private void LaserTick()
        {
            if (_monster == null) return;

            if (!LaserActive())
            {
                // LaserStop runs once per beam: resetting the end time to -1 fails the > 0 check
                // on later frames.
                if (_laserEndTime > 0f) { _monster.LaserStop(); _laserEndTime = -1f; }
                return;
            }

            // Nothing is drawn and no damage is dealt until the charge-up ends.
            if (Time.time < _laserChargeUntil) return;   // still charging up

            Vector3 origin = _monster.MuzzlePosition;
            Vector3 dir = _laserAim.sqrMagnitude > 0.01f ? _laserAim.normalized : _monster.transform.forward;
            const float range = 30f;
            Vector3 visibleEnd = origin + dir * range;
            bool hitObstacle = false;

            // RaycastAll returns hits unordered, so the loop keeps the nearest non-player hit.
            // Hits at 12 m (player), 25 m and 18 m (walls) end the beam at 18 m with hitObstacle
            // set; no hit leaves the full 30 m.
            var hits = Physics.RaycastAll(origin, dir, range,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float best = range;
            foreach (var h in hits)
            {
                if (IsPlayerCollider(h.collider)) continue;   // players pass through the beam
                if (h.distance >= best) continue;
                best = h.distance;
                visibleEnd = h.point;
                hitObstacle = true;
            }

            // Beam + muzzle glow, on every peer.
            _monster.LaserFrame(origin, visibleEnd, hitObstacle);

            // Damage uses the same clipped end point, so hiders behind the obstacle are not hit.
            if (IsHost) HostLaserHits(origin, visibleEnd);
        }

        /// <summary>Host applies the throttled hold-damage along the visible beam.</summary>
        private void HostLaserHits(Vector3 a, Vector3 b)
        {
            // Damage is dealt at most once per DamageTick. In that tick each living hider or dummy
            // within 0.8 m of the beam is hit, checked at 0.8 m above a hider's position and 0.9 m
            // above a dummy's, so one target can be hit every tick.
            if (Time.time < _laserTickAt) return;
            _laserTickAt = Time.time + Abilities.DamageTick;

            foreach (var h in AliveHiders())
            {
                if (DistanceToSegment(PlayerPos(h) + Vector3.up * 0.8f, a, b) < 0.8f)
                    HostDamage(h, Abilities.LaserDamage, "laser");
            }
            foreach (var d in AliveDummies())
            {
                if (DistanceToSegment(d.transform.position + Vector3.up * 0.9f, a, b) < 0.8f)
                    HostDamageDummy(d, Abilities.LaserDamage, a, "laser");
            }
        }

        /// <summary>
        /// Projects p onto the segment and clamps to its ends. With a=(0,0,0), b=(10,0,0),
        /// p=(4,0.5,0): t=0.4, closest point (4,0,0), distance 0.5. For p=(12,0,0), t clamps to 1,
        /// giving 2. A zero-length segment measures to a.
        /// </summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        // ---------------------------------------------------------------- Host

        private void HostTick()
        {
            // Once the end has been sent, the host does nothing more this round.
            if (_hostEndSent) return;
            if (Plugin.DisableEnemies.Value)
            {
                _enemyTick -= Time.deltaTime;
                // Enemies are despawned once a second; during a despawn pause the timer is held at
                // 0.2 s or more, so the next sweep comes at least 0.2 s after the pause ends.
                if (Time.time < _despawnPauseUntil) _enemyTick = Mathf.Max(_enemyTick, 0.2f);
                if (_enemyTick <= 0f) { _enemyTick = 1f; DespawnEnemies(); }
            }

            var hiders = AliveHiders();
            // Eliminations are stamped before the win checks, so the last hider's out time exists
            // when scores are sent.
            if (!_roundTest) RecordEliminations(hiders);

            // Checked in every phase, so the monster dying ends the round for the hiders even
            // during hiding.
            if (!IsAlive(Seeker))
            {
                Plugin.Log.LogInfo("[Round] monster died – hiders win");
                HostEnd(Winner.MonsterDied, true);
                return;
            }

            if (Phase == Phase.Hunting)
            {
                // Test rounds never end by elimination, only by the hunt timer.
                if (hiders.Count == 0 && AliveDummies().Count == 0 && !_roundTest)
                    { HostEnd(Winner.Seeker, true); return; }
                if (Time.time >= _phaseEndTime)
                    { HostEnd(Winner.Hiders, true); return; }
            }
            else if (Phase == Phase.Hiding)
            {
                // Losing all hiders before the hunt aborts without scores.
                if (hiders.Count == 0 && !_roundTest) HostEnd(Winner.Aborted, false);
            }
        }

        private void HostEnd(Winner w, bool scores)
        {
            // The flag makes later calls no-ops, so scores and the end message go out once; scores
            // are sent first.
            if (_hostEndSent) return;
            _hostEndSent = true;
            if (scores) HostSendScores();
            Send(MsgEnd, (int)w);
        }

        private void HostKill(PlayerAvatar h)
        {
            int view = h.photonView.ViewID;
            // A kill for the same view ID is ignored for 2 s: killed at 30 s, further calls are
            // dropped until 32 s.
            if (_killCooldown.TryGetValue(view, out float ready) && Time.time < ready) return;
            _killCooldown[view] = Time.time + 2f;
            if (!_roundTest) _seekerKilled.Add(view);
            Send(MsgKill, view);
        }

        /// <summary>Identity must survive a rejoin. Prefer the Steam ID, else fall back to
        /// the player's name, see <see cref="NameOf"/>.</summary>
        private static string PlayerKey(PlayerAvatar p)
        {
            var steam = Compat.Get<string>(p, "steamID", null);
            // The prefix keeps a name-based key apart from an ID-based one.
            return !string.IsNullOrEmpty(steam) ? steam : "name:" + NameOf(p);
        }

        private void HostBeginScoring(PlayerAvatar seeker, IEnumerable<PlayerAvatar> hiders)
        {
            // All per-round tables are cleared, then the name and key of every hider and the
            // seeker are captured by view ID, so later scoring can look them up without the
            // avatar.
            _hiderOutTime.Clear();
            _roundNames.Clear();
            _roundKeys.Clear();
            _seekerKilled.Clear();
            _roundSeekerId = seeker.photonView.ViewID;
            foreach (var p in hiders.Concat(new[] { seeker }))
            {
                int v = p.photonView.ViewID;
                _roundNames[v] = NameOf(p);
                _roundKeys[v] = PlayerKey(p);
            }
        }

        private void RecordEliminations(List<PlayerAvatar> aliveHiders)
        {
            // Hider dropped out of the alive list = eliminated (left/crashed/killed).
            foreach (int id in _hiderViewIds)
            {
                // Each hider gets one out time, the first frame it is missing from the alive list.
                // It is credited to the seeker only if its avatar can still be found, so a hider
                // who left the game is not counted as a kill.
                if (_hiderOutTime.ContainsKey(id)) continue;
                bool alive = aliveHiders.Any(p => p.photonView.ViewID == id);
                if (alive) continue;
                _hiderOutTime[id] = Time.time;
                if (!_roundTest && FindByViewId(id) != null) _seekerKilled.Add(id);
            }
        }

        // ---------------------------------------------------------------- Developer menu (F7)

        private void DrawDebugMenu(float sw, float sh, float u)
        {
            EnsureMenuStyles(u);
            // At 1920×1080 with u = 1 the panel is 460×820, placed at x 1440, y 130: right-aligned
            // with a 20u margin and centred vertically.
            float pw = Mathf.Min(460f * u, sw - 40f * u);
            float ph = Mathf.Min(sh - 80f * u, 820f * u);
            var panel = new Rect(sw - pw - 20f * u, (sh - ph) / 2f, pw, ph);
            GUI.DrawTexture(panel, Tex(new Color(0.06f, 0.06f, 0.08f, 0.97f)));
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 4f * u), Tex(new Color(0.3f, 0.6f, 1f, 1f)));
            GUI.Label(new Rect(panel.x + 16f * u, panel.y + 10f * u, panel.width - 140f * u, 36f * u),
                "DEBUG  (F7)", _mSection);
            if (FitButton(new Rect(panel.xMax - 116f * u, panel.y + 10f * u, 100f * u, 32f * u), L.Close))
                _debugOpen = false;

            var body = new Rect(panel.x + 16f * u, panel.y + 54f * u,
                panel.width - 32f * u, panel.height - 70f * u);
            // Non-hosts get only the notice and the animation tuner button.
            if (!IsHost)
            {
                GUI.Label(body, L.DebugHostOnly, _mSmall);
                if (FitButton(new Rect(body.x, body.y + 80f * u, body.width, 36f * u),
                    "Animation tuner"))
                { _animTunerOpen = true; _debugOpen = false; }
                return;
            }

            float rowH = 36f * u, gap = 6f * u;
            // The scroll content has a fixed height of 1400u, however many rows are drawn.
            var inner = new Rect(0f, 0f, body.width - 18f * u, 1400f * u);
            _debugScroll = UiUtil.VScroll(body, _debugScroll, inner);
            // The finally ends the scroll view even if a row throws, so the IMGUI begin and end
            // calls stay paired.
            try
            {
                float y = 0f;
                float cw = inner.width;
                // The local functions share y: Head advances 30u and Row advances one row plus
                // gap, while Btn draws at the current y without moving, which lets two half-width
                // buttons sit side by side.
                void Head(string t)
                {
                    FitLabel(new Rect(0f, y, cw, 28f * u), t, _mSection);
                    y += 30f * u;
                }
                bool Btn(string t, float x, float wid)
                    => FitButton(new Rect(x, y, wid, rowH), t);
                void Row() => y += rowH + gap;

                float half = (cw - gap) / 2f;

                Head(L.DebugPlayers);
                if (Btn(L.DebugReviveAll, 0f, half)) DebugReviveAll();
                if (Btn(L.DebugHealAll, half + gap, half))
                    Send(MsgDebug, DbgHeal, Vector3.zero);
                Row();
                if (Btn(L.DebugAllToMe, 0f, half))
                    Send(MsgDebug, DbgTeleport, HostFront(1.5f));
                if (Btn(L.DebugAllToTruck, half + gap, half))
                    Send(MsgDebug, DbgTeleport, TruckPosition());
                Row();

                Head(L.DebugRound);
                // GUI.enabled greys out buttons whose action does not apply right now, and it is
                // set back to true before the next section.
                GUI.enabled = RoundActive && Phase == Phase.Hiding;
                if (Btn(L.DebugSkipHide, 0f, half))
                    Send(MsgDebug, DbgSkipHide, Vector3.zero);
                GUI.enabled = RoundActive;
                // Sends the end message directly rather than through HostEnd, so no scores are
                // sent and the end-sent flag is not set.
                if (Btn(L.Abort, half + gap, half))
                    Send(MsgEnd, (int)Winner.Aborted);
                GUI.enabled = true;
                Row();
                if (Btn(L.DebugResetCooldowns, 0f, cw))
                    Send(MsgDebug, DbgResetCooldowns, Vector3.zero);
                Row();

                Head(L.DebugEnemies);
                var entries = MonsterCatalog.Entries;
                if (entries.Count > 0)
                {
                    // The index is clamped each draw in case the catalog has shrunk; the arrows
                    // wrap, so ◀ from 0 with 5 entries goes to 4.
                    _debugEnemy = Mathf.Clamp(_debugEnemy, 0, entries.Count - 1);
                    if (Btn("◀", 0f, 44f * u)) _debugEnemy = (_debugEnemy - 1 + entries.Count) % entries.Count;
                    FitLabel(new Rect(50f * u, y, cw - 100f * u, rowH),
                        $"<b>{entries[_debugEnemy].Name}</b>", CenterStyleSmall(u));
                    if (Btn("▶", cw - 44f * u, 44f * u)) _debugEnemy = (_debugEnemy + 1) % entries.Count;
                    Row();
                    GUI.enabled = InLevel();
                    if (Btn(L.DebugSpawnEnemy, 0f, half))
                        DebugSpawnEnemy(entries[_debugEnemy]);
                    GUI.enabled = true;
                    if (Btn(L.DebugKillEnemies, half + gap, half))
                        DebugKillEnemies();
                    Row();
                }

                // The spawn lists are rebuilt on every draw; SpawnPicker advances y by reference.
                BuildSpawnLists();
                Head(L.DebugValuables);
                SpawnPicker(ref y, cw, rowH, gap, u, _dbgValuables, ref _debugValuable, L.DebugSpawnHere);
                Head(L.DebugItems);
                SpawnPicker(ref y, cw, rowH, gap, u, _dbgItems, ref _debugItem, L.DebugSpawnHere);

                Head(L.DebugDummies);
                if (Btn(L.DebugSpawnDummy, 0f, half))
                    SpawnDummyAt(HostFront(4f));
                if (Btn(L.DebugRemoveDummies, half + gap, half))
                    ClearDummies();
                Row();

                Head("Animations");
                if (Btn("Animation tuner", 0f, half))
                { _animTunerOpen = true; _debugOpen = false; }
                if (Btn("Dump clips to log", half + gap, half))
                { AnimProfiles.DumpAll(); Banner("Clips written to the log", Color.white, 2f); }
                Row();

                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                GUI.Label(new Rect(0f, y, cw, _mSmall.CalcHeight(new GUIContent(L.DebugHint), cw) + 4f * u), L.DebugHint, _mSmall);
                GUI.color = Color.white;
            }
            finally { GUI.EndScrollView(); }
        }

        private GUIStyle CenterStyleSmall(float u)
        {
            // The style is created once, but its font size is set again on every call so it
            // follows changes in u.
            if (_mCenterSmall == null)
                _mCenterSmall = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, richText = true };
            _mCenterSmall.fontSize = Mathf.RoundToInt(18f * u);
            return _mCenterSmall;
        }
    }
}
