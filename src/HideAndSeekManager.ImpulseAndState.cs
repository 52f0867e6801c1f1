/*
 * Runs the forced movement that tumble-based abilities put on players and holds much of the state
 * the partial class shares. On the host, queued launch jobs each wait until their victim is
 * tumbling on a simulated body, then set its velocity for a short window before spinning it. The
 * impulse ability plays an implosion, pulls a locally caught hider toward the seeker through
 * ImpulseTick, and after the ability's duration fires a shockwave. That shockwave turns the pull
 * into a one-time outward blast and, on the host, damages the hiders and dummies picked when the
 * ability was cast. ClearTumbleSpecials resets the flags and job list that these paths share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace HideAndSeekMonster;

public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Walks the jobs from the end so that RemoveAt(i) never skips the entry that follows the
    /// removed one.
    /// </summary>
    private void HostLaunchTick()
    {
        // Clearing on non-hosts means a client that later becomes host starts with no leftover
        // jobs.
        if (!IsHost)
        {
            _hostLaunches.Clear();
            return;
        }

        for (var i = _hostLaunches.Count - 1; i >= 0; i--)
        {
            var job = _hostLaunches[i];
            // A job ends when its victim is gone or 2 seconds after Start, whether or not it was
            // ever pushed.
            if (job.Victim == null || Time.time > job.Start + 2f)
            {
                Plugin.Log.LogInfo($"[Launch] host: stopped, pushed {job.Pushed:0.00}s");
                _hostLaunches.RemoveAt(i);
                continue;
            }

            var tc = Compat.Get<Component>(job.Victim, "tumble");
            var rb = tc != null ? Compat.Get<Rigidbody>(tc, "rb") : null;
            // Counts the victim as tumbling if either the avatar or its tumble component reports
            // it.
            var tum = Compat.Get<bool>(job.Victim, "isTumbling")
                || (tc != null && Compat.Get<bool>(tc, "isTumbling"));

            // LogAt starts at 0, so the first tick logs, and after that the log fires at most
            // every 0.2 s.
            if (Time.time >= job.LogAt)
            {
                job.LogAt = Time.time + 0.2f;
                Plugin.Log.LogInfo(
                    $"[Launch] host tick: tumbling={tum} rb={rb != null} kinematic={(rb != null ? rb.isKinematic.ToString() : "-")} speed={(rb != null ? rb.velocity.magnitude : 0f):0.0} pushed={job.Pushed:0.00}s");
            }

            // Without both the component and its body, the job just waits for the 2 s timeout.
            if (tc == null || rb == null) continue;

            // Until the body tumbles and is non-kinematic, no velocity is set, and TumbleSet is
            // re-sent at most every 0.4 s.
            if (!tum || rb.isKinematic)
            {
                if (Time.time >= job.RequestAt)
                {
                    job.RequestAt = Time.time + 0.4f;
                    Compat.Call(tc, "TumbleSet", true, false);
                }

                continue;
            }

            var v = job.Dir * job.Speed;
            // Forces a lift. With Dir (1,0,0) and Speed 10, v is (10,0,0), and y becomes max(0+3,
            // 5) = 5, giving (10,5,0).
            v.y = Mathf.Max(v.y + 3f, 5f);
            Compat.Call(tc, "TumbleOverrideTime", 1.2f);
            rb.velocity = v;

            // Pushed only grows on frames where velocity was set, so waiting time does not count
            // toward the 0.3 s push.
            job.Pushed += Time.deltaTime;
            if (job.Pushed >= 0.3f)
            {
                // After 0.3 s of pushing, a random spin of magnitude under 6 is added and the job
                // finishes.
                rb.angularVelocity = Random.insideUnitSphere * 6f;
                Plugin.Log.LogInfo("[Launch] host: launched");
                _hostLaunches.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The effect centres on the seeker's current position when there is one, and falls back to the
    /// given origin.
    /// </summary>
    private void OnImpulse(Vector3 origin)
    {
        var duration = Abilities.Duration(AbilityType.Impulse);
        var center = Seeker != null ? PlayerPos(Seeker) : origin;
        var color = Abilities.UnityColor(AbilityType.Impulse);

        Effects.Implode(center + Vector3.up * 0.1f, 18f, color, duration);
        if (_monster != null) _monster.PlayAttack();

        // Marks only this client's own hider as caught. ImpulseTick uses the flag, centre and end
        // time to pull it in.
        if (LocalHider(out var local) && InImpulse(center, PlayerPos(local)))
        {
            _impulseCaught = true;
            _impulseCenter = center;
            _impulseEnd = Time.time + duration;
            var tc = LocalTumble(out _);
            if (tc != null) Compat.Call(tc, "TumbleRequest", true, false);
        }

        // These stay null on non-hosts. The delayed action returns before iterating them unless
        // they were filled, also when this client has become the host during the delay.
        List<PlayerAvatar> victims = null;
        List<TestDummy> dummies = null;
        // Victims are fixed at cast time. A hider who leaves the range before the delay ends is
        // still damaged, and one who enters is not.
        if (IsHost)
        {
            victims = AliveHiders().Where(h => InImpulse(center, PlayerPos(h))).ToList();
            dummies = AliveDummies().Where(d => InImpulse(center, d.transform.position)).ToList();
            // Dummies are stunned 1 s past the duration, so they are still stunned when the blast
            // lands.
            foreach (var dummy in dummies) dummy.Stun(duration + 1f, false);
        }

        Later(duration, () =>
        {
            var pos = Seeker != null ? PlayerPos(Seeker) : center;
            // The shockwave radius is 18 * 0.8 = 14.4, placed at the seeker's position when the
            // delay ends.
            Effects.Shockwave(pos + Vector3.up * 0.3f, 18f * 0.8f, color, 0.5f);
            if (_monster != null) _monster.PlayRoar();

            // Turns the caught state into a 0.5 s blast window centred on the seeker's new
            // position. ImpulseTick then applies that blast once.
            if (_impulseCaught)
            {
                _impulseCaught = false;
                _impulseCenter = pos;
                _impulseBlastUntil = Time.time + 0.5f;
            }

            // Damage needs the client to be host both now and at cast time, and the round to still
            // be hunting. Hiders who died in the meantime are skipped.
            if (!IsHost || victims == null || Phase != Phase.Hunting) return;
            foreach (var h in victims)
                if (h != null && IsAlive(h)) HostDamage(h, Abilities.ImpulseDamage, "impulse");
            foreach (var d in dummies)
                if (d != null) HostDamageDummy(d, Abilities.ImpulseDamage, pos, "impulse");
        });
    }

    /// <summary>
    /// The test area is a cylinder. A point 2.9 above the centre and within ImpulseRange
    /// horizontally counts, while one 3.0 above does not.
    /// </summary>
    private static bool InImpulse(Vector3 center, Vector3 p) =>
        FlatDistance(center, p) <= Abilities.ImpulseRange && Mathf.Abs(p.y - center.y) < 3f;

    /// <summary>
    /// Has two exclusive modes. While caught it pulls each call. Otherwise, if a blast window is
    /// open, it applies the blast once and closes it.
    /// </summary>
    private void ImpulseTick()
    {
        if (_impulseCaught)
        {
            // This is a fallback release 1 s after the impulse ends, in case the delayed action
            // did not clear the flag.
            if (Time.time > _impulseEnd + 1f)
            {
                _impulseCaught = false;
                return;
            }

            var center = Seeker != null ? PlayerPos(Seeker) : _impulseCenter;
            var tc = LocalTumble(out var rb);
            // A short tumble override of 0.4 s is renewed on each call while caught.
            if (tc != null) Compat.Call(tc, "TumbleOverrideTime", 0.4f);

            var pos = rb != null ? rb.position : PlayerPos(GameRefs.LocalAvatar);
            var to = center - pos;
            to.y = 0f;
            var d = to.magnitude;
            // Horizontal pull toward the center, capped at 9. Inside 1.5 it stops so the
            // hider is not jittered across the center.
            var target = d > 1.5f
                ? (to / d) * Mathf.Min(d * 2.5f, 9f)
                : Vector3.zero;
            if (rb != null && !rb.isKinematic)
            {
                var v = rb.velocity;
                // Vertical speed is capped at 2, so the pull cannot lift the hider, but falling
                // speed is kept.
                rb.velocity = new Vector3(target.x, Mathf.Min(v.y, 2f), target.z);
            }
            else
            {
                // Without a simulated body, the pull becomes a slowdown through the player
                // controller's OverrideSpeed.
                Compat.Call(PlayerController.instance, "OverrideSpeed", 0.1f, 0.2f);
            }

            return;
        }

        // A value of 0 means no blast is pending. Both the delayed action and ClearTumbleSpecials
        // use it as the off state.
        if (_impulseBlastUntil <= 0f) return;
        if (Time.time > _impulseBlastUntil)
        {
            _impulseBlastUntil = 0f;
            return;
        }
        var tc2 = LocalTumble(out var rb2);
        var pos2 = rb2 != null ? rb2.position : PlayerPos(GameRefs.LocalAvatar);
        // The blast velocity is ImpulseBlastSpeed along Away from the stored centre, plus 6
        // upward.
        var v2 = Away(_impulseCenter, pos2) * Abilities.ImpulseBlastSpeed + Vector3.up * 6f;
        if (tc2 != null && rb2 != null && !rb2.isKinematic)
        {
            Compat.Call(tc2, "TumbleOverrideTime", 1f);
            rb2.velocity = v2;
            rb2.angularVelocity = Random.insideUnitSphere * 6f;
        }
        else LocalPush(v2 * 0.6f);
        // Cleared right after one application, so the blast is a single velocity change rather
        // than a sustained force.
        _impulseBlastUntil = 0f;
    }

    private void ClearTumbleSpecials()
    {
        // Resets every tumble-driven effect in this file, so none can carry on into the next
        // state.
        _launchAt = _impulseBlastUntil = 0f;
        _hostLaunches.Clear();
        _impulseCaught = false;
    }

    /// <summary>
    /// These static collections belong to the type, not to one manager instance.
    /// </summary>
    private static readonly Dictionary<int, int> _itemOwner = new();
    private static readonly HashSet<int> _lockedItems = new();
    private static readonly HashSet<EnemyParent> _debugSpawned = new();
    private static readonly HashSet<string> _emojiMissLogged = new();

    private readonly List<(Vector3 pos, string label)> _radarTargets = new();

    private readonly HashSet<int> _dashHit = new();
    private readonly HashSet<int> _leapHit = new();
    private readonly List<Projectile> _projectiles = new();

    private readonly Dictionary<int, int> _hp = new();
    private readonly Dictionary<int, float> _lastMonsterHit = new();
    private readonly List<(Vector3 pos, float expires)> _clouds = new();
    private readonly List<(float at, Action act)> _later = new();

    private readonly List<GasCloud> _gas = new();
    private readonly HashSet<int> _zeroGCaught = new();
    /// <summary>
    /// These arrays start empty rather than null.
    /// </summary>
    private int[] _revealIds = new int[0];
    private string[] _voteMaps = new string[0];
    private int[] _voteMapCounts = new int[0];
    private string[] _voteVolunteers = new string[0];
    private string[] _voteMapIds = new string[0];
    private readonly Dictionary<int, bool> _hostVolunteers = new();
    private readonly Dictionary<int, int> _hostMapVotes = new();

    private int _tuneClip = -1;

    private float _tuneB = 1f;
    private float _tuneSpeed = 1f;
    private string _tuneMsg = "";

    private readonly List<Balloon> _balloons = new();
    private readonly List<float> _balloonRecharge = new();

    private readonly Dictionary<int, string> _hostItemKey = new();

    private readonly HashSet<int> _ownedMissing = new();

    /// <summary>
    /// Lists item categories in a fixed sequence of twelve.
    /// </summary>
    private static readonly SemiFunc.itemType[] CategoryOrder =
        { SemiFunc.itemType.melee, SemiFunc.itemType.gun, SemiFunc.itemType.grenade,
            SemiFunc.itemType.mine, SemiFunc.itemType.drone, SemiFunc.itemType.orb,
            SemiFunc.itemType.healthPack, SemiFunc.itemType.tool, SemiFunc.itemType.tracker,
            SemiFunc.itemType.pocket_cart, SemiFunc.itemType.player_upgrade, SemiFunc.itemType.item_upgrade };

    private float _roundSpeed = 1f;
    private float _roundAttackRange = 2.8f;

    private readonly HashSet<int> _hiderViewIds = new();
    private bool _thirdPerson = true;

    private float _roundScale = 1f;

    private float _hideDuration = 30f;
    private readonly Dictionary<Color, Texture2D> _texCache = new();

    private static readonly Dictionary<int, int> _pistolShots = new();

    private float _laserChargeUntil = -1f;
    private float _laserEndTime = -1f;
    private Vector3 _laserAim = Vector3.forward;

    private static readonly HashSet<EnemyParent> _summoned = new();

    private readonly List<TestDummy> _dummies = new();

    private bool _debugOverlay = true;
    private string _lastError = "none";
    private string _lastAttackInfo = "-";

    private readonly Dictionary<int, float> _hiderOutTime = new();

    private readonly Dictionary<int, string> _roundNames = new();
    private readonly Dictionary<int, string> _roundKeys = new();
    private readonly HashSet<int> _seekerKilled = new();
    private int _roundSeekerId = -1;
    private readonly Dictionary<string, int> _totals = new();
    private readonly Dictionary<string, string> _totalNames = new();
    private string[] _sbNames = new string[0];
    private int[] _sbRound = new int[0];
    private int[] _sbTotal = new int[0];
    private bool[] _sbSeeker = new bool[0];

    private readonly Dictionary<int, float> _killCooldown = new();

    private int _selectedViewId = -1;

    private string _selectedMonster = RandomMonster;

    private Color _bannerColor = Color.white;

    private readonly Dictionary<InputAction, List<ButtonControl>> _actionControls = new();

    private readonly Dictionary<string, float> _errorLogged = new();

    private readonly Dictionary<int, bool> _bannedCache = new();
    private readonly HashSet<int> _hostFreeItemGiven = new();
    private readonly HashSet<int> _hostStartWeaponGiven = new();
    private readonly Dictionary<string, Sprite> _itemIcons = new();
    private readonly Dictionary<string, float> _iconRetryAt = new();

    private readonly List<(Rigidbody rb, float until, HashSet<int> hit)> _flying = new();
    private readonly List<(Collider a, Collider b)> _itemIgnored = new();

    private readonly Dictionary<string, float> _menuErrorAt = new();

    private float _rulesW = 300f;

    private readonly List<Minion> _minions = new();
    /// <summary>
    /// Holds the state of one minion. Pos and Yaw sit beside their networked NetPos and NetYaw
    /// counterparts.
    /// </summary>
    private class Minion
    {
        public int Id;
        public bool Banger;
        public GameObject Go;
        public Animator Anim;
        public Vector3 Pos;
        public Vector3 NetPos;
        public float Yaw;
        public float NetYaw;
        public float DieAt;
        public float NextHit;
        public float RepathAt;
        public int Corner;
        public Vector3[] Path = new Vector3[0];
        public Vector3 Offset;
        /// <summary>
        /// Starts at -1 rather than 0.
        /// </summary>
        public float FuseAt = -1f;
        public bool Exploded;
    }

    private readonly Dictionary<int, bool> _hostSkip = new();
    private readonly Dictionary<int, bool> _hostPickSkip = new();
    private readonly List<Vector3> _summonedLastPos = new();
    private readonly Dictionary<EnemyParent, float> _swarmHitAt = new();
    private int _htpPage = 1;
    private int _htpPageCount = -1;
    private int _htpLoaded = -1;

    private readonly List<Tornado> _tornados = new();

    private float _bashSpeedMul = 1f;
    private readonly HashSet<int> _bashHit = new();

    private readonly List<HostLaunchJob> _hostLaunches = new();
    /// <summary>
    /// Holds one pending host-side launch. HostLaunchTick reads it and removes it when the launch
    /// ends or times out.
    /// </summary>
    private class HostLaunchJob
    {
        public PlayerAvatar Victim;
        public Vector3 Dir;
        /// <summary>
        /// The speed defaults to Abilities.LaunchSpeed, and HostLaunchTick multiplies it with Dir.
        /// </summary>
        public float Speed = Abilities.LaunchSpeed;
        public float Start;
        public float Pushed;   // seconds of actual tumble travel
        /// <summary>
        /// LogAt and RequestAt start at 0, so the first tick both logs and sends a tumble request
        /// straight away.
        /// </summary>
        public float LogAt;
        public float RequestAt;
    }

    /// <summary>
    /// Pairs a showcase key with an ability. OnlyMonster, when set, names the one monster the entry
    /// applies to.
    /// </summary>
    private class ShowcaseEntry
    {
        public string Key;
        public AbilityType Ability;
        public string OnlyMonster;
    }

    /// <summary>
    /// The two Swarm entries share an ability and differ only by OnlyMonster. The "attack" entry
    /// uses AbilityType.None.
    /// </summary>
    private static readonly ShowcaseEntry[] ShowcaseEntries =
    {
        new() { Key = "attack", Ability = AbilityType.None },
        new() { Key = "clown", Ability = AbilityType.Laser },
        new() { Key = "huntsman", Ability = AbilityType.Shot },
        new() { Key = "sprint", Ability = AbilityType.Sprint },
        new() { Key = "duck", Ability = AbilityType.FlyingCharge },
        new() { Key = "charge", Ability = AbilityType.Charge },
        new() { Key = "lunge", Ability = AbilityType.Lunge },
        new() { Key = "xray", Ability = AbilityType.Reveal },
        new() { Key = "oogly", Ability = AbilityType.FlyingGrab },
        new() { Key = "mentalist", Ability = AbilityType.ZeroGGrab },
        new() { Key = "cleaning_crew", Ability = AbilityType.Bomb },
        new() { Key = "spewer", Ability = AbilityType.Puke },
        new() { Key = "noxious_gas", Ability = AbilityType.NoxiousGas },
        new() { Key = "gnomes", Ability = AbilityType.Swarm, OnlyMonster = "Gnome" },
        new() { Key = "bangers", Ability = AbilityType.Swarm, OnlyMonster = "Banger" },
        new() { Key = "rugrat", Ability = AbilityType.ItemThrow },
        new() { Key = "bowtie", Ability = AbilityType.Tornado },
        new() { Key = "pony", Ability = AbilityType.Lasso },
        new() { Key = "upscream", Ability = AbilityType.Launch },
        new() { Key = "trudge", Ability = AbilityType.Impulse },
        new() { Key = "balloon", Ability = AbilityType.BalloonMines },
        new() { Key = "tick", Ability = AbilityType.TumbleBash },
        new() { Key = "gambit", Ability = AbilityType.Gamble },
    };

    internal enum ItemRole
    {
        None,
        Both,
        Hiders,
        Hunter,
    }

    private enum MenuPage
    {
        Main,
        Showcase,
        HowToPlay,
    }
}
