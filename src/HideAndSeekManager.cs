/*
 * Holds the monster side of a hide-and-seek round: message ids, many per-client timers, the
 * seeker's special abilities, and host-side damage. TriggerSpecial runs on the seeker's client. It
 * checks the bash, cooldown, stun and balloon rules, rolls a gamble, then hands MsgLaser or
 * MsgSpecial to Send. OnSpecial takes a cast's ability, origin and direction and arms that
 * ability's timers, effects and projectiles on the client. Its host-only branches deal damage
 * through HostDamage. The host keeps hider HP in _hp, keyed by photon view id, and sends each
 * change as MsgDamage, which OnDamage turns into a real hurt on the victim's own client.
 * HostSyncHealth refreshes _hp from the game's health, except just after a monster hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Message type ids carried in network payloads. With the other Msg constants in the class
        /// they cover 1 to 31 with no repeats, so a new message type needs an unused number.
        /// </summary>
        private const int MsgStart = 1;
        private const int MsgKill = 2;
        private const int MsgEnd = 3;
        private const int MsgAttack = 4;
        private const int MsgRoar = 5;
        private const int MsgLaser = 6;
        private const int MsgAim = 7;
        private const int MsgChoose = 8;
        private const int MsgScore = 9;
        private const int MsgSpecial = 10;
        private const int MsgDamage = 11;
        private const int MsgReveal = 14;    // after-round survivor reveal
        private const int MsgRegroup = 15;
        private const float RevealSeconds = 6f;
        private float _revealEndAt;

        // ---- ability state
        float _revealUntil;
        /// <summary>
        /// Ability timers hold absolute Time.time deadlines. A state counts as active while
        /// Time.time is below its value, so the default 0 reads as inactive.
        /// </summary>
        float _chargeUntil;
        AbilityType _chargeType;
        float _grabUntil;
        AbilityType _grabType;
        bool _grabStunShown;
        bool _grabCaught;
        float _dashStart;
        float _dashEnd;
        AbilityType _dashType;
        Vector3 _dashDir;
        float _chargeTickAt;
        float _laserTickAt;
        float _leapUntil;
        float _stunUntil;
        /// <summary>
        /// Radius of the roar scan in OnRoarScan, measured with FlatDistance from the roar
        /// position.
        /// </summary>
        const float ScanRange = 15f;
        float _hpSyncTick;
        float _pukeUntil;
        float _pukeTickAt;
        float _pukeFxAt;
        float _pullUntil;
        float _pullFxAt;
        float _levitateUntil;
        float _chargeFxAt;
        bool _pulled;
        bool _levitating;
        float _cloudTickAt;
        /// <summary>
        /// These dash flags are all reset when a Charge or Lunge cast starts in OnSpecial.
        /// </summary>
        bool _dashLocalDone;
        bool _dashFromSet;
        Vector3 _dashFrom;
        float _dashDoneAt;
        bool _tranqShown;
        float _tranqUntil;
        float _grabFxAt;
        float _zeroGRequestAt;
        float _zeroGLogAt;

        // ---- round-vote
        const int MsgVoteStart = 16;
        const int MsgVote = 17;
        const int MsgVoteState = 18;
        const int MsgVoteResult = 19;

        const float VoteSeconds = 15f;
        bool _voteOpen;
        float _voteEndAt;
        bool _myVolunteer;
        int _myMapVote;
        string _voteResultText;
        float _voteResultUntil;

        Coroutine _afterRound;
        internal static string PendingLevel;  // picked map for next round
        string _nextSeekerKey;              // who is seeker next round
        bool _animTunerOpen;
        int _tuneRole;          // 0 seeker idle, 1 seeker roar, 2 hider
        float _tuneA;
        bool _tuneLoop;
        string _tuneLoadedFor;
        Vector2 _tuneScroll;

        const int MsgBalloon = 23;
        int _balloonNextId;
        float _balloonCheckAt;             // host: when the next position check runs

        const int MsgOwner = 27;
        bool _roundClassic;
        const int MsgItemLock = 29;
        Object _ownedScanLevel;
        float _ownedScanAt;
        internal bool MapChanging;          // level transition in flight
        const int MsgDebug = 25;           // host test tools
        const int DbgHeal = 1;
        const int DbgTeleport = 2;
        const int DbgSkipHide = 3;
        const int DbgResetCooldowns = 4;
        bool _debugOpen;
        int _debugEnemy;
        Vector2 _debugScroll;
        List<(string Name, PrefabRef Ref)> _dbgValuables, _dbgItems;
        int _debugValuable;           // 0 = <random>
        int _debugItem;               // 0 = <random>
        float _dbgListAt;

        GUIStyle _mCenterSmall;             // menu: centred small text

        // ---- networking
        const byte EventCode = 147;     // 200+ is Photon's reserved range
        const string Magic = "HNSM";
        const int MsgMonsterSet = 24;    // host shares its monster pick with everyone

        /// <summary>
        /// Sentinel monster name and the default for _monsterName. It is compared as a string, so
        /// it must not collide with a real monster name.
        /// </summary>
        const string RandomMonster = "<random>";

        // ---- round state (every client)
        float _phaseEndTime;
        float _roundHuntTime = 300f;   // THIS round's length
        bool _roundInfStamina;
        bool _roundBlind;
        MonsterVisual _monster;
        string _monsterName = RandomMonster;
        float _attackReadyAt;
        float _roarReadyAt;
        float _lungeUntil;

        InputAction _attackAction, _roarAction, _viewAction, _specialAction;
        float _specialReadyAt;
        bool _roundSeekerChooses;
        bool _choiceOpen;
        Vector2 _choiceScroll;
        int _choiceCols = 3;            // the grid's columns, as last drawn

        GUIStyle _cardStyle, _cardSelStyle, _chTitle, _chBody, _chBtn, _chBtnMain;

        // ---- seeker stuff
        float _aimSendTimer;
        const float LaserCharge = 0.6f;
        const float AttackHeight = 2.5f;    // vertical reach of the attack

        // ---- test mode
        bool _roundTest;
        int _dummyCounter;
        int _rawAttackPresses;
        int _rawRoarPresses;
        int _attackCount, _killCount;
        GUIStyle _debugStyle;

        float _resultsUntil;            // end-of-game board
        GUIStyle _scoreStyle;

        float _enemyTick;
        float _despawnPauseUntil;

        bool _menuOpen;
        string _bannerText;
        float _bannerUntil;
        float _flashUntil;              // screen tint

        Texture2D _white;
        GUIStyle _bigStyle, _hudStyle, _smallStyle;
        bool _actionsOffLogged;
        float _stunnedMsgAt;
        float _diagAt;
        bool _hostEndSent;

        bool _roundBanWeapons;
        float _banMsgAt;

        // ---- mid-round free pick
        const int MsgFreeItem = 26;
        bool _freePickOpen;
        bool _freeItemTaken;
        int _freePickSel;
        Vector2 _freePickScroll;
        List<string> _freeItemList;
        bool _roundFreeItem;
        bool _startWeaponTaken;
        List<string> _hunterExtraList;
        List<string> _monsterItemList;

        static bool _rolesLogged;
        List<string> _startWeaponList;
        float _iconScanAt;
        bool _iconLogged;
        /// <summary>
        /// Static, so one cache is shared by every manager instance.
        /// </summary>
        static Dictionary<string, (Texture tex, Rect rect)> _emoji;
        GUIStyle _cellLabel;

        // ---- custom items
        internal const int PistolShots = 2;
        const int MsgItem = 20;
        const float ItemPickRange = 4f;
        const float ItemThrowSpeed = 32f;
        const float ItemFlyTime = 2.5f;
        Rigidbody _heldItem;
        bool _holdingItem;

        // ---- lasso
        const int MsgLasso = 22;
        const int LassoMiss = -1;        // host-chosen victim id meaning "nobody was roped"
        const int LassoDummy = -2;       // host-chosen victim id meaning "a test dummy was roped"

        Vector3 _lassoOrigin;
        Vector3 _lassoDir;
        float _lassoFlyStart;
        float _lassoMaxDist;
        float _lassoUntil;
        float _lassoMissHideAt;
        bool _lassoFlying;
        PlayerAvatar _lassoVictim;
        TestDummy _lassoDummy;
        TestDummy _lassoPendingDummy;
        LineRenderer _lassoLine;

        // ---- pre-game settings
        Vector2 _menuScrollSeeker, _menuScrollMonster, _menuScrollRules;
        GUIStyle _mHead, _mSection, _mSmall;
        GUIStyle _pillOn, _pillOff;
        GUIStyle _mValue, _mCredits;

        // ---- swarm minions
        const int MsgMinionState = 12;
        const int MsgMinionDie = 13;
        const int MinionCount = 5;
        const float MinionLife = 30f;
        const int GnomeDamage = 10;
        const int BangerDamage = 35;
        const float BangerRadius = 3f;
        int _minionSerial;
        float _minionSendAt;
        const int MaxSwarmKeep = 8;
        float _swarmAssistAt;
        float _swarmLogAt;
        const float SwarmSight = 15f;    // pursuit range
        const float SwarmTouch = 1.5f;   // strike distance
        const int SwarmGnomeDamage = 10;
        const int SwarmBangerDamage = 35;

        const int MsgInspect = 30;
        const int VoteSkip = 2;
        float _inspectEndAt;
        int _inspectSkip;
        int _inspectTotal;
        bool _mySkip;

        MonsterVisual _afterMonster;
        float _nextRoundAt;

        Object _levelAtMapChange;
        float _levelReadySince;                // 0 = current level not seen ready yet

        const int MsgPick = 31;
        const int VotePickSkip = 3;
        float _pickEndAt;
        int _pickVotes, _pickTotal;
        bool _myPickSkip;

        MenuPage _menuPage;                  // which page of the pre-game screen is showing
        int _showcaseSel = -1;
        float _showcaseStart;
        Vector2 _showcaseScroll, _showcaseInfoScroll;
        GUIStyle _mCenter;             // centred title/info text
        Texture2D _htpTex;

        // ---- tornado
        float _tornadoScanAt;
        float _tornadoPushAt;

        // ---- tumble bash
        const int MsgBashStop = 28;
        float _bashUntil;
        float _bashFxAt;
        float _bashBounceReadyAt;
        Vector3 _bashDir;

        const int MsgLaunch = 21;
        float _launchAt;
        float _impulseEnd, _impulseBlastUntil;
        Vector3 _launchDir, _impulseCenter;
        bool _impulseCaught;
        float _launchStart, _launchApplyEnd, _launchRetryAt, _launchPushed;
        float _launchLogAt;            // host log throttle

        /// <summary>
        /// Both compare the stored deadline with the current Time.time on every read; nothing
        /// clears these fields when a state ends.
        /// </summary>
        bool Charging => Time.time < _chargeUntil;
        bool Grabbing => Time.time < _grabUntil;
        /// <summary>
        /// _dashEnd covers both the windup and the dash body, because _dashEnd is set after
        /// _dashStart. Attacks are therefore blocked from the moment a dash is cast.
        /// </summary>
        bool AttackBlocked => Charging || Grabbing || Time.time < _dashEnd || Bashing;
        /// <summary>
        /// Returns the latest deadline among the blockers that are active now. For example, at t=7
        /// with a charge until 10 and a dash ending at 8, the result is 10. With nothing active it
        /// returns _dashEnd, which is then already in the past.
        /// </summary>
        float AttackBlockedUntil => Mathf.Max(Mathf.Max(Charging ? _chargeUntil : 0f, Grabbing ? _grabUntil : 0f),
                                              Mathf.Max(_dashEnd, Bashing ? _bashUntil : 0f));
        bool DashWindup => Time.time < _dashStart;             // telegraph before a dash body
        /// <summary>
        /// True only after the windup has run out and before the dash ends; DashWindup covers the
        /// time before this.
        /// </summary>
        bool Dashing => Time.time >= _dashStart && Time.time < _dashEnd;

        /// <summary>
        /// The seeker's client counts targets in range and reports the count, then returns early.
        /// Every other client flashes and warns only if its own living avatar is within ScanRange.
        /// </summary>
        void OnRoarScan(Vector3 roarPos)
        {
            bool local = Seeker != null && GameRefs.IsLocal(Seeker);
            Effects.Shockwave(roarPos + Vector3.up * 0.1f, 30f, new Color(1f, 0.6f, 0.3f), 0.9f);

            if (local)
            {
                // Counts live hiders plus test dummies. For example, two hiders at 10 m and a
                // dummy at 20 m give found = 2.
                int found = AliveHiders().Count(h => FlatDistance(PlayerPos(h), roarPos) <= ScanRange)
                          + AliveDummies().Count(d => FlatDistance(d.transform.position, roarPos) <= ScanRange);
                Banner(found > 0 ? L.ScanFound(found) : L.ScanNothing, new Color(1f, 0.6f, 0.3f), 2.5f);
                Plugin.Log.LogInfo($"[Monster] scan: {found} player(s) within {ScanRange}m");
                return;
            }

            PlayerAvatar me = GameRefs.LocalAvatar;
            if (me != null && IsAlive(me) && FlatDistance(PlayerPos(me), roarPos) <= ScanRange)
            {
                _flashUntil = Time.time + 0.6f;
                Banner(L.Scanned, new Color(1f, 0.5f, 0.3f), 2f);
            }
        }

        /// <summary>
        /// Reads the game's "health" field through the Compat helper. It gives 100 when the avatar
        /// or its health component is null, and passes 100 to Compat.Get as well.
        /// </summary>
        static int GameHealth(PlayerAvatar p)
        {
            if (p == null || p.playerHealth == null) return 100;
            return Compat.Get<int>(p.playerHealth, "health", 100);
        }

        /// <summary>
        /// Host-only HP bookkeeping. The first hit on a hider seeds _hp from the game's health. The
        /// result is clamped at 0, broadcast, and leads to HostKill at 0. For example, 30 HP taking
        /// 35 gives 0, and HostKill runs.
        /// </summary>
        void HostDamage(PlayerAvatar h, int dmg, string how)
        {
            // Dead targets and zero or negative damage are ignored, so this path can never heal.
            if (h == null || !IsAlive(h) || dmg <= 0) return;
            int id = h.photonView.ViewID;
            if (!_hp.TryGetValue(id, out int hp)) hp = GameHealth(h);
            hp = Mathf.Max(0, hp - dmg);
            _hp[id] = hp;
            // The timestamp shields this HP value from HostSyncHealth for 1.5 s and marks
            // RecentlyHitByMonster for 2.5 s.
            _lastMonsterHit[id] = Time.time;
            Plugin.Log.LogInfo($"[Damage] {NameOf(h)} -{dmg} by {how} -> {hp} HP");
            Send(MsgDamage, id, dmg, hp);
            if (hp <= 0) HostKill(h);
        }

        /// <summary>
        /// Dummies keep their own Hp on the object and send nothing over the network. A lethal hit
        /// goes to KillDummy and skips the damage banner.
        /// </summary>
        void HostDamageDummy(TestDummy d, int dmg, Vector3 from, string how)
        {
            if (d == null || d.Dead) return;
            d.Hp = Mathf.Max(0, d.Hp - dmg);
            _lastAttackInfo = L.Damage(d.DummyName, dmg, d.Hp) + "  (" + how + ")";
            if (d.Hp <= 0)
            {
                KillDummy(d, from, how);
                return;
            }
            Banner(L.Damage(d.DummyName, dmg, d.Hp), new Color(1f, 0.55f, 0.3f), 1.2f);
        }

        // Host: re-read the game's health once a second, except for hiders the monster hit moments ago.
        void HostSyncHealth()
        {
            // Counts down by frame time, so the loop below runs about once per second.
            _hpSyncTick -= Time.deltaTime;
            if (_hpSyncTick > 0f) return;
            _hpSyncTick = 1f;
            foreach (PlayerAvatar p in AliveHiders())
            {
                int id = p.photonView.ViewID;
                // Hiders hit by the monster within the last 1.5 s are skipped, so the value
                // HostDamage just wrote is not replaced by the game's reading during that window.
                if (!_lastMonsterHit.TryGetValue(id, out float at) || !(Time.time - at < 1.5f))
                    _hp[id] = GameHealth(p);
            }
        }

        /// <summary>
        /// Uses a 2.5 s window, longer than the 1.5 s that HostSyncHealth skips.
        /// </summary>
        bool RecentlyHitByMonster(int id)
        {
            return _lastMonsterHit.TryGetValue(id, out float at) && Time.time - at < 2.5f;
        }

        /// <summary>
        /// Runs per client. The seeker sees a banner, and only the victim's own client applies the
        /// hurt. Lethal hits (hpLeft 0) are not hurt here, because the host calls HostKill for
        /// those.
        /// </summary>
        void OnDamage(int victimId, int dmg, int hpLeft)
        {
            PlayerAvatar victim = FindByViewId(victimId);
            if (victim == null) return;

            if (Seeker != null && GameRefs.IsLocal(Seeker))
                Banner(L.Damage(NameOf(victim), dmg, hpLeft), new Color(1f, 0.55f, 0.3f), 1.2f);

            if (!victim.isLocal || !IsAlive(victim) || hpLeft <= 0) return;
            PlayerHealth health = victim.playerHealth;
            if (health == null) return;
            // godMode and invincibleTimer are cleared first so the game's Hurt call is not
            // absorbed. Reflection failures are logged at debug level and swallowed.
            try
            {
                Compat.Set(health, "godMode", false);
                Compat.Set(health, "invincibleTimer", 0f);
                Compat.Call(health, "Hurt", new object[] { dmg, false });
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Hurt failed: " + e.Message);
            }
        }

        AbilityType CurrentAbility
            => _monster != null ? _monster.Ability : AbilityType.None;

        /// <summary>
        /// The checks run in a set order: no ability, then bash cancel, cooldown, stun, and the
        /// balloon stock. The cooldown is committed before the gamble roll or the send.
        /// </summary>
        void TriggerSpecial()
        {
            AbilityType ab = CurrentAbility;
            if (ab == AbilityType.None) { Banner(L.NoSpecial, Color.white, 1.5f); return; }

            // Pressing during a bash only sends the stop, and comes before the cooldown check, so
            // a bash can be cancelled at any time.
            if (Bashing) { Send(MsgBashStop); return; }

            if (Time.time < _specialReadyAt) return;
            if (StunnedBlocks()) return;
            // Blocks only when no balloons are left to place and none are out. A 0.5 s cooldown
            // stops the banner repeating every frame.
            if (ab == AbilityType.BalloonMines && BalloonsLeft <= 0 && _balloons.Count == 0)
            {
                Banner(L.NoBalloons(NextBalloonIn), Abilities.UnityColor(ab), 1.5f);
                _specialReadyAt = Time.time + 0.5f;   // spam guard
                return;
            }
            // An ItemThrow with empty hands costs only 1 s. ab is still Gamble at this point, so a
            // gamble uses Gamble's cooldown, not the cooldown of the rolled ability.
            _specialReadyAt = Time.time + Cd(ab == AbilityType.ItemThrow && !_holdingItem ? 1f : Abilities.Cooldown(ab));
            Plugin.Log.LogInfo($"[Monster] special pressed: {ab}");

            bool gambled = false;
            if (ab == AbilityType.Gamble)
            {
                // Random.Range with int arguments excludes the upper bound, so every table entry
                // can be rolled, each with equal odds.
                ab = Abilities.GambleTable[UnityEngine.Random.Range(0, Abilities.GambleTable.Length)];
                gambled = true;
                Plugin.Log.LogInfo($"[Monster] gamble rolled: {ab}");
            }

            // The laser goes out as its own message carrying only the aim. The gamble banner is
            // shown locally because that message has no gamble flag.
            if (ab == AbilityType.Laser)
            {
                if (gambled) Banner(L.Gambled(Abilities.Name(ab)), Abilities.UnityColor(AbilityType.Gamble), 2f);
                Send(MsgLaser, LocalAimDirection());
                return;
            }

            // Without a monster visual, the origin falls back to 1.5 m above the seeker's
            // position.
            Vector3 origin = _monster != null ? _monster.MuzzlePosition : SeekerPosition() + Vector3.up * 1.5f;
            if (ab == AbilityType.BalloonMines) origin = SeekerPosition();
            Vector3 dir = LocalAimDirection();
            // Down while balloons remain to place, up otherwise. PlaceBalloon receives this as
            // dir.y > 0.5.
            if (ab == AbilityType.BalloonMines)
                dir = (BalloonsLeft > 0) ? Vector3.down : Vector3.up;

            Send(MsgSpecial, (int)ab, origin, dir, gambled);
        }

        void OnSpecial(AbilityType ability, Vector3 origin, Vector3 dir, bool gambled = false)
        {
            bool localCast = Seeker != null && GameRefs.IsLocal(Seeker);
            // A near-zero direction becomes world forward, so later maths never normalises a zero
            // vector.
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;

            if (gambled) Banner(L.Gambled(Abilities.Name(ability)), Abilities.UnityColor(AbilityType.Gamble), 2f);
            string usedText = L.AbilityUsedByMonster(ability);
            // Other clients announce the ability, except after a gamble, whose banner was already
            // shown just above.
            if (!localCast && !gambled && !string.IsNullOrEmpty(usedText))
                Banner(usedText, Abilities.UnityColor(ability), 2f);
            // A gambled cast plays the Gamble animation with a duration of 0 instead of the rolled
            // ability's own.
            if (_monster != null)
                _monster.PlaySpecial(gambled ? AbilityType.Gamble : ability, gambled ? 0f : Abilities.Duration(ability));

            switch (ability)
            {
                case AbilityType.Shot:
                    // The tracer stops at the first wall within 60 m, and the host checks hits
                    // only up to that distance.
                    Vector3 tip = RayToWall(origin, dir, 60f, out float hitDist);
                    Effects.Tracer(origin, tip, Abilities.UnityColor(ability), 0.07f, 0.35f);
                    if (_monster != null) _monster.PlayAttack();
                    if (IsHost) HostShotHits(origin, dir, hitDist);
                    break;

                case AbilityType.Sprint:
                case AbilityType.FlyingCharge:
                    // Sprint and FlyingCharge share the charge timer, and the first charge tick
                    // waits 0.15 s.
                    _chargeUntil = Time.time + Abilities.Duration(ability);
                    _chargeType = ability;
                    _chargeTickAt = Time.time + 0.15f;
                    if (_monster != null) _monster.PlayRoar();
                    if (localCast && ability == AbilityType.FlyingCharge)
                    {
                        // The seeker lifts off.
                        Compat.Call(PlayerController.instance, "ForceImpulse", new object[] { Vector3.up * 5f });
                    }
                    break;

                case AbilityType.Leap:
                    _leapUntil = Time.time + Abilities.Duration(ability);
                    // Clearing the hit set lets each new leap hit the same targets again. Only the
                    // caster actually moves.
                    _leapHit.Clear();
                    if (_monster != null) _monster.PlayAttack();
                    if (localCast) DoLeap(dir);
                    break;

                case AbilityType.Reveal:
                    OnRadarPing(localCast);
                    break;

                case AbilityType.Throw:
                    // Throw is launched flatter and faster (17 forward, 3.5 up) than Bomb (13
                    // forward, 4.5 up).
                    _projectiles.Add(new Projectile(origin,
                        dir * 17f + Vector3.up * 3.5f, Abilities.UnityColor(ability),
                        AbilityType.Throw, 0.45f));
                    if (_monster != null) _monster.PlayAttack();
                    break;

                case AbilityType.Bomb:
                    _projectiles.Add(new Projectile(origin,
                        dir * 13f + Vector3.up * 4.5f, Abilities.UnityColor(ability),
                        AbilityType.Bomb, 0.7f));
                    if (_monster != null) _monster.PlayAttack();
                    break;

                case AbilityType.Puke:
                    _pukeUntil = Time.time + Abilities.Duration(ability);
                    _pukeTickAt = Time.time + 0.2f;
                    if (_monster != null) _monster.PlayRoar();
                    break;

                case AbilityType.Levitate:
                    Vector3 center = Seeker != null ? PlayerPos(Seeker) : origin;
                    Effects.Shockwave(center + Vector3.up * 0.1f, 20f, Abilities.UnityColor(ability), 0.8f);
                    if (_monster != null) _monster.PlayRoar();
                    float suspendSecs = Abilities.Duration(ability);
                    // Only a local hider within LevitateRange of the seeker is suspended on this
                    // client.
                    if (LocalHider(out PlayerAvatar leviMe) && Vector3.Distance(PlayerPos(leviMe), center) <= Abilities.LevitateRange)
                        _levitateUntil = Time.time + suspendSecs;
                    if (IsHost)
                    {
                        // The victims are fixed at cast time. A hider who leaves range is still
                        // damaged when the timer ends, unless already dead, since HostDamage skips
                        // the dead.
                        var leviVictims = AliveHiders().Where(p => Vector3.Distance(p.transform.position, center) <= Abilities.LevitateRange).ToList();
                        var leviDummies = AliveDummies().Where(d => Vector3.Distance(d.transform.position, center) <= Abilities.LevitateRange).ToList();
                        // Dummies are lifted 2 m now and lowered by the same 2 m when the Later
                        // callback runs.
                        foreach (var d in leviDummies) d.transform.position += Vector3.up * 2f;
                        Later(suspendSecs, () =>
                        {
                            foreach (var p in leviVictims)
                                HostDamage(p, Abilities.LevitateDamage, "levitate");
                            foreach (var d in leviDummies) d.transform.position -= Vector3.up * 2f;
                        });
                    }
                    break;

                case AbilityType.Slam:
                    if (_monster != null) _monster.PlayAttack();
                    // The slam lands after the ability's duration, at the origin captured at cast
                    // time.
                    Later(Abilities.Duration(ability), () => OnSlam(origin));
                    break;

                case AbilityType.Swarm:
                    OnSwarm(origin);
                    break;

                case AbilityType.ItemThrow:
                    // The throw is resolved by the host. The attack animation plays only if an
                    // item is in hand on this client.
                    if (IsHost) HostItemThrow(dir);
                    if (_holdingItem && _monster != null) _monster.PlayAttack();
                    break;

                case AbilityType.TumbleBash:
                    OnTumbleBash(dir);
                    break;

                case AbilityType.BalloonMines:
                    PlaceBalloon(origin, dir.y > 0.5f);
                    break;

                case AbilityType.Lasso:
                    OnLassoThrow(origin, dir);
                    break;

                case AbilityType.Tornado:
                    SpawnTornado(origin);
                    break;

                case AbilityType.Launch:
                    if (IsHost) HostLaunch(dir);
                    break;

                case AbilityType.Impulse:
                    OnImpulse(origin);
                    break;

                case AbilityType.Charge:
                case AbilityType.Lunge:
                    _dashType = ability;
                    // The dash timeline runs from the windup to _dashStart, then the body to
                    // _dashEnd. For example, a cast at t=10 with a 0.5 s windup and a 0.8 s dash
                    // is dashing from 10.5 to 11.3.
                    _dashStart = Time.time + Abilities.DashWindup;   // telegraph before the dash
                    _dashEnd = _dashStart + Abilities.DashTime(_dashType);
                    _dashHit.Clear();
                    _dashLocalDone = _dashFromSet = false;
                    _dashDoneAt = 0f;
                    Vector3 dashHeading = dir;
                    // The caster uses its own view's forward instead of the direction in the
                    // message.
                    if (localCast)
                    {
                        var view = GameRefs.ViewTransform(Seeker);
                        if (view != null) dashHeading = view.forward;
                    }
                    if (ability == AbilityType.Charge)
                    {
                        // Ground rush: flatten so camera pitch can't tip the charge.
                        dashHeading.y = 0f;
                        // Looking straight up or down leaves almost nothing after flattening, so
                        // the monster's facing is used instead.
                        if (dashHeading.sqrMagnitude < 0.001f) dashHeading = MonsterForward();
                    }
                    _dashDir = dashHeading.normalized;
                    if (_monster != null) _monster.PlayRoar();
                    break;

                case AbilityType.NoxiousGas:
                    Vector3 anchor = (Seeker != null ? PlayerPos(Seeker) : origin) + Vector3.up * 1.2f;
                    Vector3 awayDir = MonsterForward();
                    var roseGold = Abilities.UnityColor(ability);
                    // One cloud at the anchor, four drifting out along the diagonals.
                    for (int i = 0; i < Abilities.GasClouds; i++)
                    {
                        // Cloud 0 stays at the anchor. Clouds 1 to 4 drift at 45°, 135°, 225° and
                        // 315° around the vertical from the monster's facing.
                        Vector3 driftDir = i == 0 ? Vector3.zero : Quaternion.Euler(0f, (i - 1) * 90f + 45f, 0f) * awayDir;
                        _gas.Add(new GasCloud(anchor, driftDir * Abilities.GasSpread, Time.time + Abilities.GasTime, roseGold));
                    }
                    if (_monster != null) _monster.PlayRoar();
                    break;

                case AbilityType.FlyingGrab:
                case AbilityType.ZeroGGrab:
                    // The stun-shown, caught and effect timers are reset so a new grab starts
                    // clean.
                    _grabUntil = Time.time + Abilities.Duration(ability);
                    _grabType = ability;
                    _grabStunShown = false;
                    _grabCaught = false;
                    _grabFxAt = 0f;
                    if (_monster != null) _monster.PlayAttack();
                    Plugin.Log.LogInfo($"[Monster] {ability} active for {Abilities.Duration(ability)}s, radius {Abilities.GrabRadius(ability)}m");
                    break;

                case AbilityType.Pull:
                    Vector3 focus = Seeker != null ? PlayerPos(Seeker) : origin;
                    _pullUntil = Time.time + Abilities.Duration(ability);
                    _pullFxAt = 0f;
                    // Whether this client is pulled is decided once, at cast time, from its
                    // distance to the seeker.
                    _pulled = LocalHider(out PlayerAvatar pulledMe) &&
                              Vector3.Distance(PlayerPos(pulledMe), focus) <= Abilities.PullRange;
                    if (_monster != null) _monster.PlayRoar();
                    break;

                case AbilityType.Shockwave:
                    Vector3 wave = Seeker != null ? PlayerPos(Seeker) : origin;
                    Effects.Shockwave(wave + Vector3.up * 0.5f, 20f, Abilities.UnityColor(ability), 0.6f);
                    if (_monster != null) _monster.PlayRoar();
                    PlayerAvatar me = GameRefs.LocalAvatar;
                    // The caster is exempt. A live local player within 10 m (flat) is stunned for
                    // the duration and pushed away from the wave and upward.
                    if (!localCast && me != null && IsAlive(me) &&
                        FlatDistance(PlayerPos(me), wave) < 10f)
                    {
                        _stunUntil = Time.time + Abilities.Duration(ability);
                        Banner(L.Stunned, Abilities.UnityColor(ability), 2f);
                        LocalPush(Away(wave, PlayerPos(me)) * 7f + Vector3.up * 2.5f);
                    }
                    break;
                case AbilityType.Gamble:
                    break;   // the cast site always picks the underlying ability before dispatching
            }
        }

        void DoLeap(Vector3 dir)
        {
            // The vertical component is dropped so camera pitch does not change the leap. A zero
            // result falls back to world forward.
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            flat = flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
            PlayerController pc = PlayerController.instance;
            bool pushed = Compat.Call(pc, "MoveForce", new object[] { flat, 22f, 0.45f });
            // If the MoveForce call fails, _lungeUntil is set for 0.8 s as a fallback. The upward
            // impulse below runs either way.
            if (!pushed) _lungeUntil = Time.time + 0.8f;
            Compat.Call(pc, "ForceImpulse", new object[] { Vector3.up * 6f + flat * 4f });
        }

        // The slam lands: a local hider within SlamRadius is knocked back, and the host deals
        // SlamDamage to every hider and dummy within it.
        void OnSlam(Vector3 origin)
        {
            // Shockwave takes a diameter here, twice SlamRadius, so the ring matches the damage
            // area.
            Effects.Shockwave(origin + Vector3.up * 0.1f, Abilities.SlamRadius * 2f, Abilities.UnityColor(AbilityType.Slam), 0.5f);
            if (LocalHider(out PlayerAvatar me) && Vector3.Distance(PlayerPos(me), origin) <= Abilities.SlamRadius)
                LocalPush(Away(origin, PlayerPos(me)) * 7f + Vector3.up * 2.5f);
            // The knockback above happens in any phase, but damage is dealt only by the host
            // during Hunting.
            if (!IsHost || Phase != Phase.Hunting) return;
            foreach (var h in AliveHiders())
                if (Vector3.Distance(PlayerPos(h), origin) <= Abilities.SlamRadius) HostDamage(h, Abilities.SlamDamage, "slam");
            foreach (var d in AliveDummies())
                if (Vector3.Distance(d.transform.position, origin) <= Abilities.SlamRadius) HostDamageDummy(d, Abilities.SlamDamage, origin, "slam");
        }
    }
}
