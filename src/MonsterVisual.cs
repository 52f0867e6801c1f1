/*
 * Replaces a player's on-screen character with a monster body and keeps it in step with that
 * player. Create makes a root holder object and Init fills it with either a clone of a catalog
 * enemy prefab or a body built from primitives. Init then strips the clone down to visual
 * components, scales and grounds it, and hides the avatar's own renderers and shadows. Each
 * LateUpdate follows the avatar, smooths facing and speed, and drives stealth, hidden parts and
 * animators. Public calls such as PlayAttack, SetAttackForm and LaserFrame set timestamps and
 * flags that LateUpdate reads, and OnDestroy restores what HideOriginal changed on the avatar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace HideAndSeekMonster;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// Puts a monster model on a player's character and hides the player's own look.
/// </summary>
internal class MonsterVisual : MonoBehaviour
{
    /// <summary>
    /// The avatar being disguised. When it is destroyed, FollowTarget returns null and LateUpdate
    /// destroys this object.
    /// </summary>
    private PlayerAvatar _avatar;
    /// <summary>
    /// Decides which transform is followed, whether the avatar mesh is hidden, whether the body
    /// faces the camera, whether stealth applies, and whether the model dump is logged.
    /// </summary>
    private bool _isLocal;
    /// <summary>
    /// Container named "Body" holding the cloned enemy visual or the primitive fallback. It is
    /// scaled, grounded and toggled by ApplyVisibility.
    /// </summary>
    private Transform _body;
    /// <summary>
    /// Animator on the chosen visual root. It stays null for the primitive fallback and for clones
    /// whose visual root has no Animator.
    /// </summary>
    private Animator _animator;
    private AudioSource _audio;
    /// <summary>
    /// Avatar renderers that HideOriginal disabled. OnDestroy re-enables every one still alive.
    /// </summary>
    private readonly System.Collections.Generic.List<Renderer> _hiddenRenderers = new();
    private bool _grounded = true;
    /// <summary>
    /// Renderers whose transforms match the profile's HideParts. LateUpdate forces them off unless
    /// the monster is charging or inside its reveal window.
    /// </summary>
    private readonly List<Renderer> _hideParts = new();
    /// <summary>
    /// Both start at -99 so the first frames see a finished attack and no special. (Time.time + 99)
    /// / ActTime is at least 1 for any ActTime up to 99 s, and specT is never below the initial
    /// _specDur of zero.
    /// </summary>
    private float _attackAt = -99f, _specAt = -99f;
    /// <summary>
    /// Starts at 2 m and is replaced by the measured model height only when the measurement exceeds
    /// 0.2 m. It sets the roll pivot, sound height and muzzle height.
    /// </summary>
    public float BodyHeight { get; private set; } = 2f;
    public string LastSoundInfo { get; private set; } = "-";
    public string DebugInfo { get; private set; } = "";
    private string _subtree = "-";
    /// <summary>
    /// Renderers disabled by TrimStrayRenderers. They are disabled rather than forced off, so
    /// ApplyVisibility never shows them again, and they are also handed to the clip animator's
    /// KeepOff.
    /// </summary>
    private readonly List<Renderer> _strayRenderers = new();
    /// <summary>
    /// Body local scale captured after the spawn scale is applied. Grounding thresholds, bob
    /// height, the attack copy and minion clones are all derived from it.
    /// </summary>
    private Vector3 _baseScale = Vector3.one;
    /// <summary>
    /// Original shadow mode of each avatar renderer, recorded once so OnDestroy can put it back.
    /// </summary>
    private readonly Dictionary<Renderer, UnityEngine.Rendering.ShadowCastingMode> _shadowOff = new();
    private bool _bodyVisible = true;
    private MonsterCatalog.Entry _entry;
    private Vector3 _lastPos;
    /// <summary>
    /// _refreshTimer counts down to the next HideOriginal pass. _lungeTimer counts down the 0.45 s
    /// attack pose. _yaw is the smoothed facing angle and _age is the seconds since creation.
    /// </summary>
    private float _refreshTimer, _lungeTimer, _yaw, _age;
    /// <summary>
    /// Counts how many delayed re-groundings have run, from 0 up to 2.
    /// </summary>
    private int _regrounds;
    private ClipAnimator _clips;
    private AnimProfiles.Profile _profile;
    public ClipAnimator Clips => _clips;
    public AnimProfiles.Profile Profile => _profile;
    private RuntimeAnimatorController _savedCtrl;
    private bool _charging, _stealthHidden;
    /// <summary>
    /// Time.time until which a stealthed monster and its hidden parts stay shown.
    /// </summary>
    private float _revealUntil;
    /// <summary>
    /// Smoothed vertical and horizontal speed of the followed transform, in m/s.
    /// </summary>
    private float _vy, _hSpeed;
    private Vector3 _lastTargetPos;
    private ProcAnim _proc;
    private float _specDur;
    /// <summary>
    /// Set only by BuildFallback. Animate swings these primitives when they exist.
    /// </summary>
    private Transform _jaw, _armL, _armR;
    public string MonsterName => _entry?.Name ?? "Monster";
    public bool IsLocalMonster => _isLocal;
    public bool IsFallback { get; private set; }
    /// <summary>
    /// Eye-glow light of the primitive fallback, flickered in Animate.
    /// </summary>
    private Light _light;
    /// <summary>
    /// Unlit shader looked up once and shared by every instance for the emissive fallback parts.
    /// </summary>
    private static Shader _unlit;
    /// <summary>
    /// Pitch in degrees set from outside. LateUpdate tilts the holder by it and suppresses the bob
    /// while it is non-zero.
    /// </summary>
    public float RollAngle;
    /// <summary>
    /// _stripped counts destroyed clone components. _stripFailed counts those that could not be
    /// removed and were only disabled.
    /// </summary>
    private int _stripped, _stripFailed;
    private bool _attackForm;
    /// <summary>
    /// Computed lazily on the first Animate call that has a controller. Null means it has not been
    /// evaluated yet.
    /// </summary>
    private bool? _onlyChaseWhenBig;
    private float _smoothSpeed;
    /// <summary>
    /// Separate copy of the body showing only monster-form parts. It stays null when the model has
    /// no such parts.
    /// </summary>
    private Transform _attackBody;
    /// <summary>
    /// Set before the build runs, so a body without monster-form parts is examined only once.
    /// </summary>
    private bool _attackBodyBuilt;

    /// <summary>
    /// Returns null for a null avatar. Otherwise the component goes on a new root-level object and
    /// is fully initialised before the caller gets it.
    /// </summary>
    public static MonsterVisual Create(PlayerAvatar avatar, string monsterName, float scale)
    {
        if (avatar is null) return null;
        var v = new GameObject("HNS_Monster").AddComponent<MonsterVisual>();
        v.Init(avatar, monsterName, scale);
        return v;
    }

    private void Init(PlayerAvatar avatar, string monsterName, float scale)
    {
        _avatar = avatar;
        // The local flag is fixed here. A change of local player later does not change follow or
        // visibility behaviour.
        _isLocal = avatar != null && GameRefs.IsLocal(avatar);
        _entry = MonsterCatalog.Find(monsterName);
        // The profile is looked up by the catalog name when one is found, else by the raw
        // requested name. If the lookup throws, a default Profile is used so later member access
        // works.
        try { _profile = AnimProfiles.For(_entry != null ? _entry.Name : monsterName); }
        catch (Exception e) { Plugin.Log.LogWarning("[Anim] profile failed: " + e); _profile = new AnimProfiles.Profile(); }

        // Places the holder on the player before any model exists, so grounding against
        // transform.position and the first-frame speed of zero are both correct.
        var target = FollowTarget();
        if (target != null)
        {
            transform.position = target.position;
            _lastTargetPos = target.position;
            _yaw = target.eulerAngles.y;
        }
        _lastPos = transform.position;

        if (_entry != null)
        {
            // A clone exception is only logged. _body stays null and the fallback below takes
            // over.
            try { _body = CloneEnemyVisual(_entry.Prefab); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not clone '{_entry.Name}': {e.Message}");
            }
        }
        else if (!string.IsNullOrEmpty(monsterName))
        {
            Plugin.Log.LogWarning($"Monster '{monsterName}' not in catalog – using custom monster.");
        }

        // The fallback is used when the name is not in the catalog, when cloning threw, or when
        // the clone had no renderers.
        if (_body == null) { IsFallback = true; BuildFallback(); }

        // Multiplies the container's existing scale, and _baseScale records the result before any
        // rotation tweak.
        _body.localScale *= scale;
        _baseScale = _body.localScale; // per-monster facing fixes (e.g. head tilted downward)
        // Tilts one named monster 45 degrees about X. Pre-multiplying applies the tilt in the
        // holder's space rather than the model's.
        if (!IsFallback && _entry != null && _entry.Name.ToLowerInvariant() == "oogly")
            _body.localRotation = Quaternion.Euler(-45f, 0f, 0f) * _body.localRotation;
        // Profile flag that turns the model 180 degrees about Y to face the other way.
        if (!IsFallback && _profile.Flip)
            _body.localRotation = Quaternion.Euler(0f, 180f, 0f) * _body.localRotation;
        // A clip animator is tried only for cloned models with an Animator. The zero tick starts
        // it grounded and at rest.
        if (!IsFallback && _animator != null)
        {
            _savedCtrl = _animator.runtimeAnimatorController;
            // _savedCtrl keeps the controller in place before the clip animator is created on the
            // same Animator.
            _clips = ClipAnimator.TryCreate(_animator, MonsterName, _profile);
            if (_clips != null) _clips.Tick(0f, 0f, true, 0f);
        }
        if (!IsFallback && _profile.Proc.Count > 0)
        {
            // The procedural animator pivots on the container's first child, which is the cloned
            // visual, so the container's grounding offset stays intact.
            var pivot = _body.childCount > 0 ? _body.GetChild(0) : _body;
            _proc = ProcAnim.Create(pivot, _profile.Proc, MonsterName);
        }
        if (!IsFallback && _profile.HideParts.Count > 0)
        {
            foreach (var t in _body.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name.ToLowerInvariant();
                // An entry ending in "*" matches any name containing the text before the star,
                // otherwise the whole name must match, ignoring case. For example "tail*" matches
                // "BigTail_01", while "tail" matches only "Tail".
                if (!_profile.HideParts.Any(h => h.EndsWith("*") ? n.Contains(h.TrimEnd('*').Trim().ToLowerInvariant()) : n == h.Trim().ToLowerInvariant())) continue;
                // Every renderer below a matching transform is collected, and the Contains check
                // skips duplicates when matches nest.
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !_hideParts.Contains(r)) _hideParts.Add(r);
            }
            Plugin.Log.LogInfo($"[Monster] '{MonsterName}': {_hideParts.Count} hidden part(s) (only visible while attacking)");
        }
        // Runs before GroundBody so disabled stray renderers are left out of the height fit.
        if (!IsFallback) TrimStrayRenderers(scale);
        if (_clips != null) _clips.KeepOff(_strayRenderers);
        SetLayerRecursive(gameObject, 0); // Default, so the far camera always sees it

        // Moves the body so its lowest part sits at the holder and returns the fitted size. An
        // empty fit leaves BodyHeight at its default.
        var fit = GroundBody();
        if (fit.y > 0.2f) BodyHeight = fit.y;

        // The renderer count, size and animator parameters below are collected only for DebugInfo
        // and the log.
        int renderers = _body.GetComponentsInChildren<Renderer>(true).Length;
        string anim = "none";
        if (_animator != null)
        {
            var ctrl = _animator.runtimeAnimatorController;
            anim = ctrl == null ? "no controller"
                : $"{ctrl.name} [{string.Join(", ", _animator.parameters.Select(p => p.name + ":" + p.type))}]";
        }
        DebugInfo = $"Model: {(IsFallback ? "CUSTOM (fallback)" : "game enemy")}\n" +
                    $"Subtree: {_subtree}\n" +
                    $"Renderers: {renderers}   Size: {fit.x:0.0} x {fit.y:0.0} x {fit.z:0.0} m\n" +
                    $"Stripped components: {_stripped} (failed: {_stripFailed})\n" +
                    $"Sounds: roar {_entry?.RoarClips.Count ?? 0}, attack {_entry?.AttackClips.Count ?? 0}\n" +
                    $"Animator: {anim}";
        Plugin.Log.LogInfo($"[Monster] '{MonsterName}' built for {(_isLocal ? "local" : "remote")} player\n{DebugInfo}");
        // The detailed dump is written only for the local player's own monster.
        if (_isLocal) LogModelDump();

        // Attack form for monsters that swap model for combat; standard ones switch via their animator.
        if (!IsFallback && _entry != null && _entry.Ability == AbilityType.FlyingCharge && !ClipsHandleCharge)
            BuildAttackBody();

        // 3D source with linear falloff: full volume within 3 m, silent beyond 40 m.
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.spatialBlend = 1f;            // 3D: positional
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 3f;
        _audio.maxDistance = 40f;
        _audio.volume = 1f;                  // overridden per play
        _audio.playOnAwake = false;

        // Runs last, once the monster hierarchy exists. HideOriginal skips renderers under this
        // holder, so only the avatar's renderers are touched.
        HideOriginal();
    }

    /// <summary>Copy an enemy prefab's visual subtree (meshes + animator + randomized colors) onto an empty holder.</summary>
    private Transform CloneEnemyVisual(GameObject prefab)
    {
        // Instantiating under an inactive parent keeps the clone inactive in the hierarchy, so its
        // scripts do not run Awake or OnEnable before they are stripped.
        var holder = new GameObject("HNS_Holder");
        holder.SetActive(false);

        // Lasers must SURVIVE the strip – monsters fire them in-game and the system needs exactly that component.
        var clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
        // The laser lookup is guarded. If it throws, laser stays null and the clone is handled as
        // laserless.
        SemiLaser laser = null;
        try { laser = clone.GetComponentInChildren<SemiLaser>(true); } catch { }
        Transform laserRoot = laser != null ? laser.transform : null;

        StripComponents(clone, laserRoot); // only needed stuff stays; stripping a required component kills its object

        Transform visual = null;
        int best = 0;
        // The visual root is the Animator with the most renderers beneath it, and the first one
        // wins ties. With Animators holding 3 and 12 renderers, the one with 12 is chosen.
        foreach (var a in clone.GetComponentsInChildren<Animator>(true))
        {
            int r = a.GetComponentsInChildren<Renderer>(true).Length;
            if (r > best) { best = r; visual = a.transform; }
        }
        // With no Animator carrying renderers, the whole clone is used and best stays 0 in the
        // subtree note.
        if (visual == null) visual = clone.transform;
        _subtree = $"{visual.name} ({best} renderers under animator)";

        // Nothing left to show after stripping: the holder is destroyed and null sends Init to the
        // fallback.
        if (visual.GetComponentsInChildren<Renderer>(true).Length == 0)
        {
            Plugin.Log.LogWarning($"[Monster] '{prefab.name}' has no renderers after stripping – fallback.");
            Destroy(holder);
            return null;
        }

        // Moves the laser under the visual with its world pose kept, so it leaves the holder
        // together with the visual before the holder is destroyed.
        if (laserRoot != null && !laserRoot.IsChildOf(visual)) laserRoot.SetParent(visual, true);

        // The visual is reset to the container's origin. GroundBody later offsets the container,
        // not the visual.
        var container = new GameObject("Body").transform;
        container.SetParent(transform, false);
        visual.SetParent(container, false);
        visual.localPosition = Vector3.zero;
        visual.localRotation = Quaternion.identity;
        visual.gameObject.SetActive(true);

        // Whatever part of the clone lies outside the chosen visual goes with the holder. Destroy
        // takes effect at the end of the frame.
        Destroy(holder);

        // Read from the chosen visual root. When the fallback choice was the clone root without an
        // Animator, this is null and the clip path is skipped.
        _animator = visual.GetComponent<Animator>();
        if (_animator != null)
        {
            _animator.applyRootMotion = false;             // world stays put; we move the holder ourselves
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.enabled = true;
            // Monsters with the FlyingCharge ability start their animator in the non-big form, and
            // all others start big.
            InitAnimator(_animator, _entry?.Ability != AbilityType.FlyingCharge); // demons standard; Turkina grows later
        }

        // Keep the laser object alive at the same place, visible ONLY while the game fires it.
        if (laser != null)
        {
            // Keeps the laser's world pose, and saves its local pose under the holder so PinLaser
            // can restore it every frame.
            laserRoot.SetParent(transform, true); // independent of the animator, so it doesn't face down
            laserRoot.gameObject.SetActive(true);
            _gameLaser = laser;
            _laserRoot = laserRoot;
            _laserLocalPos = laserRoot.localPosition;
            _laserLocalRot = laserRoot.localRotation;
            Plugin.Log.LogInfo($"[Monster] game laser kept ('{laserRoot.name}')");
        }

        // Only force renderers on when nothing visible is left at all.
        var rends = container.GetComponentsInChildren<Renderer>(true);
        // Renderers are forced on only when not a single non-particle renderer is enabled and
        // active. A partly visible model keeps its own on/off choices.
        bool anyVisible = rends.Any(r => r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer));
        foreach (var r in rends)
        {
            if (!anyVisible && !(r is ParticleSystemRenderer))
            {
                r.enabled = true;
                r.gameObject.SetActive(true);
            }
            if (r is SkinnedMeshRenderer skin) skin.updateWhenOffscreen = true; // keep animating when out of view
        }
        return container;
    }

    /// <summary>
    /// Collects every component that Keep rejects and that is not under keepSubtree, then destroys
    /// in up to 12 passes. Each pass skips components another component still requires, so
    /// dependents go first. If A requires B, pass 1 destroys A and pass 2 destroys B. A pass with
    /// no destruction ends the loop, and leftovers are only disabled.
    /// </summary>
    private void StripComponents(GameObject clone, Transform keepSubtree)
    {
        bool Strippable(Component c) => c != null && !Keep(c) && (keepSubtree == null || !c.transform.IsChildOf(keepSubtree));
        var strip = clone.GetComponentsInChildren<Component>(true).Where(Strippable).ToList();
        for (int pass = 0; pass < 12 && strip.Count > 0; pass++)
        {
            bool progressed = false;
            foreach (var c in strip.ToArray())
            {
                // Unity's overloaded equality makes already-destroyed components compare equal to
                // null, so they are dropped without counting.
                if (c == null) { strip.Remove(c); continue; }
                if (IsRequiredByOther(c)) continue;
                // DestroyImmediate removes the component at once, so the next IsRequiredByOther
                // check in the same pass no longer sees it.
                UnityEngine.Object.DestroyImmediate(c);
                strip.Remove(c);
                _stripped++; progressed = true;
            }
            if (!progressed) break;
        }
        // What remains could not be removed. Behaviours among them are disabled so their scripts
        // do not run.
        strip.RemoveAll(c => c == null);
        _stripFailed = strip.Count;
        foreach (var c in strip)
            if (c is Behaviour b) b.enabled = false;
    }

    /// <summary>Cached RequireComponent attributes per type.</summary>
    private static readonly Dictionary<Type, Type[]> RequiresCache = new();

    /// <summary>
    /// Gathers the up to three types named by each RequireComponent attribute on a type, inherited
    /// ones included. The static cache serves every instance, so each type's attributes are read
    /// once.
    /// </summary>
    private static Type[] Requires(Type t)
    {
        if (RequiresCache.TryGetValue(t, out var cached))
            return cached;
        var list = new List<Type>();
        foreach (RequireComponent attr in t.GetCustomAttributes(typeof(RequireComponent), true))
        {
            if (attr.m_Type0 != null) list.Add(attr.m_Type0);
            if (attr.m_Type1 != null) list.Add(attr.m_Type1);
            if (attr.m_Type2 != null) list.Add(attr.m_Type2);
        }
        var arr = list.ToArray();
        RequiresCache[t] = arr;
        return arr;
    }

    /// <summary>True when another remaining component depends on this one – removing it would throw.</summary>
    private static bool IsRequiredByOther(Component c)
    {
        // Looks only at components on the same GameObject. A requirement blocks removal only when
        // c is the last component assignable to the required type, so one of two duplicate
        // colliders may still go.
        var type = c.GetType();
        foreach (var other in c.GetComponents<Component>())
        {
            if (other == null || other == c) continue;
            foreach (var req in Requires(other.GetType()))
                if (req.IsAssignableFrom(type) && c.GetComponents(req).Length <= 1)
                    return true;
        }
        return false;
    }

    /// <summary>Give the animator a valid state so it can't fail while updating. The monster always starts big.</summary>
    private static void InitAnimator(Animator anim, bool bigForm = true)
    {
        // Nothing to initialise without a controller. Minion clones call this too, so the checks
        // must handle any clone.
        if (anim == null || anim.runtimeAnimatorController == null) return;
        try
        {
            // A clone can come out of pooling frozen mid-clip (bubbles in air, stuck attack pose) – start clean.
            anim.Rebind();

            // Records each change, such as "isBig=True" or "spawn!", for one log line.
            var done = new List<string>();
            foreach (var p in anim.parameters)
            {
                // Parameters are matched by lowercase substring. A bool containing "big" or
                // "grown" takes the first branch even if it also contains "small".
                var n = p.name.ToLowerInvariant();
                if (p.type == AnimatorControllerParameterType.Bool)
                {
                    // Never wanted at start: despawning, stunned/dead, leaving. Tips state machines into the wrong clip.
                    if (n.Contains("big") || n.Contains("grown"))
                    { anim.SetBool(p.nameHash, bigForm); done.Add($"{p.name}={bigForm}"); }
                    else if (n.Contains("despawn") || n.Contains("stun") || n.Contains("dead")
                        || n.Contains("death") || n.Contains("leav") || n.Contains("fall") || n.Contains("small"))
                    { anim.SetBool(p.nameHash, false); done.Add($"{p.name}=false"); }
                }
                else if (p.type == AnimatorControllerParameterType.Trigger)
                {
                    // For example "Spawn" fires but "Despawn" does not. "SmallToBig" and
                    // "Transform" count as becoming big, while "TransformSmall" does not, and
                    // these fire only when bigForm is true.
                    bool spawn = n.Contains("spawn") && !n.Contains("despawn");
                    bool becomeBig = n.Contains("tobig") || n.Contains("smalltobig") || (n.Contains("transform") && !n.Contains("small"));
                    if (spawn || (becomeBig && bigForm))
                    { anim.SetTrigger(p.nameHash); done.Add($"{p.name}!"); }
                }
            }
            // Flush the pending trigger transition NOW (in a normal game frame), before the animator is relocated
            // into a dead clone and its first-ever update fails inside Unity's transform code.
            anim.Update(0f);
            if (done.Count > 0) Plugin.Log.LogInfo("[Monster] animator init: " + string.Join(", ", done));
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Monster] animator init failed: " + e.Message); }
    }

    /// <summary>Hide renderers outside the monster's own area – they belong to other enemies, vehicles etc.
    /// (They were being dragged about by the clone's reparenting, looking like other monsters flying around.)</summary>
    private void TrimStrayRenderers(float scale)
    {
        // The radius grows with scale but never drops below 5 m. At scale 2 it is 10 m, and a
        // renderer whose bounds diagonal exceeds 24 m counts as stray.
        int hidden = 0;
        float radius = 5f * Mathf.Max(1f, scale);
        foreach (var r in _body.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            var name = r.gameObject.name.ToLowerInvariant();
            // Trails and lines follow a fixed point and would drag along as streaks; the game laser's own lines stay.
            bool stray = r is TrailRenderer
                || (r is LineRenderer && (_gameLaser == null || !r.transform.IsChildOf(_gameLaser.transform)))
                || name.Contains("trail") || name.Contains("grabbed");
            // Distance and size are checked only for enabled, active renderers with non-degenerate
            // bounds. Disabled ones are judged by type and name alone.
            if (!stray && r.enabled && r.gameObject.activeInHierarchy)
            {
                // Far from the body or oversized: it belongs to something else.
                if (r.bounds.size.sqrMagnitude > 0.0001f)
                    stray = Vector3.Distance(r.bounds.center, _body.position) > radius
                        || r.bounds.size.magnitude > 12f * Mathf.Max(1f, scale);
            }
            if (stray)
            {
                // Disabling, rather than setting forceRenderingOff, keeps these hidden through
                // every later ApplyVisibility call.
                r.enabled = false;
                _strayRenderers.Add(r);
                hidden++;
            }
        }
        if (hidden > 0) Plugin.Log.LogInfo($"[Monster] '{MonsterName}': hid {hidden} stray renderer(s)");
    }

    /// <summary>Switch to the angry/attack appearance, for monsters that keep a second form.</summary>
    public void SetAttackForm(bool on)
    {
        // Repeated calls with the same value do nothing, so triggers are not fired twice.
        if (_attackForm == on) return;
        _attackForm = on;
        // Swaps to the attack copy first. If one exists, the animator is left alone.
        SwapFormRenderers(on);

        // Only use the animator when we don't have a real monster-form model to show instead.
        if (_attackBody != null) return;
        if (_animator == null || _animator.runtimeAnimatorController == null) return;
        var tried = new List<string>();
        foreach (var p in _animator.parameters)
        {
            var n = p.name.ToLowerInvariant();
            // "detransform", "tosmall" and "bigtosmall" mark the off direction. They are tested
            // first because they also contain "transform" or "big".
            bool isTransformOff = n.Contains("detransform") || n.Contains("de transform") || n.Contains("tosmall") || n.Contains("bigtosmall");
            if (p.type == AnimatorControllerParameterType.Bool)
            {
                // Names meaning big, angry, chasing, attacking or flying follow on, and "small" or
                // off-transform names get the opposite. For example "IsSmall" is set to false when
                // the form is turned on.
                if (n.Contains("big") || n.Contains("grown") || (n.Contains("transform") && !isTransformOff)
                    || n.Contains("angry") || n.Contains("aggro") || n.Contains("chase") || n.Contains("attack")
                    || n.Contains("fly"))
                { _animator.SetBool(p.nameHash, on); tried.Add($"{p.name}={on}"); }
                else if (n.Contains("small") || isTransformOff)
                { _animator.SetBool(p.nameHash, !on); tried.Add($"{p.name}={!on}"); }
            }
            else if (p.type == AnimatorControllerParameterType.Trigger)
            {
                // Turning on fires transform-like triggers such as "Transform" or "Notice".
                // Turning off fires only the off-transform ones such as "Detransform".
                bool transformish = !isTransformOff && (n.Contains("transform") || n.Contains("tobig") || n.Contains("attackstart") || n.Contains("notice"));
                if (on ? transformish : isTransformOff)
                { _animator.SetTrigger(p.nameHash); tried.Add($"{p.name}!"); }
            }
        }
        Plugin.Log.LogInfo($"[Monster] attack form {(on ? "on" : "off")}: {(tried.Count > 0 ? string.Join(", ", tried) : "no matching animator parameters")}");
    }

    /// <summary>Log the clone's animator setup and mesh placement, to find the right (non-flying) appearance.</summary>
    private void LogModelDump()
    {
        // Failures in the dump are logged and ignored so they cannot stop monster creation.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[ModelDump] '{MonsterName}' prefab={_entry?.Prefab?.name}");
            foreach (var a in _body.GetComponentsInChildren<Animator>(true))
            {
                sb.AppendLine($"  animator '{Path(a.transform)}' ctrl={(a.runtimeAnimatorController != null ? a.runtimeAnimatorController.name : "none")} enabled={a.enabled}");
                if (a.runtimeAnimatorController != null)
                    sb.AppendLine("    params: " + string.Join(", ", a.parameters.Select(p => p.name + ":" + p.type)));
                if (a.runtimeAnimatorController != null)
                    sb.AppendLine("    clips: " + string.Join(", ", a.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().Take(60)));
            }
            int shown = 0;
            foreach (var r in _body.GetComponentsInChildren<Renderer>(true))
            {
                if (shown++ >= 80) { sb.AppendLine("  ..."); break; }
                var b = r.bounds;
                // Bounds centres are printed relative to the holder so offsets from the player's
                // feet can be read directly.
                sb.AppendLine($"  {r.GetType().Name} '{Path(r.transform)}' on={r.enabled && r.gameObject.activeInHierarchy} center={b.center - transform.position} size={b.size}");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
        catch (Exception e) { Plugin.Log.LogWarning("model dump failed: " + e.Message); }
    }

    /// <summary>
    /// Joins names from t up to, but not including, this holder, root first, giving for example
    /// "Body/Visual/Mesh". A transform outside the holder yields its full path to the scene root.
    /// </summary>
    private string Path(Transform t)
    {
        var parts = new List<string>();
        while (t != null && t != transform) { parts.Add(t.name); t = t.parent; }
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>Is this renderer part of the monster's ATTACK form (as opposed to its normal/small form)?</summary>
    private static bool IsMonsterFormPart(Renderer r, Transform root)
    {
        // Names are checked as written, case-sensitive. The walk stops at root, so ancestors above
        // the passed root never count.
        if (r.gameObject.name.Contains("Mon ")) return true; // prefixed form marker
        for (var t = r.transform; t != null && t != root; t = t.parent)
            if (t.name == "MONSTER") return true; // dedicated monster-form container (Oogly/Valuable)
        return false;
    }

    /// <summary>Build a copy of the body showing only the monster-form parts (shown while attacking).</summary>
    private void BuildAttackBody()
    {
        // A missing body or a model without monster-form parts leaves _attackBody null, and
        // SwapFormRenderers then falls back to the animator.
        _attackBodyBuilt = true;
        if (_body == null) return;
        bool hasMonsterParts = _body.GetComponentsInChildren<Renderer>(true).Any(r => IsMonsterFormPart(r, _body) && !r.gameObject.name.Contains("Substitute"));
        if (!hasMonsterParts)
        {
            Plugin.Log.LogInfo($"[Monster] '{MonsterName}' has no separate monster-form parts");
            return;
        }
        // Copies the body in its current state: stripped, grounded offset and current forced-off
        // flags included.
        var ab = Instantiate(_body.gameObject, transform);
        ab.name = "AttackBody";
        _attackBody = ab.transform;
        _attackBody.localPosition = _body.localPosition;
        _attackBody.localRotation = _body.localRotation;
        // The copy is drawn 1.6 times the base scale of the normal body.
        _attackBody.localScale = _baseScale * 1.6f;
        // No animators on it: its own (small-form or fighting-trigger) animation must not switch parts off again.
        foreach (var a in ab.GetComponentsInChildren<Animator>(true)) DestroyImmediate(a);
        int shown = 0;
        foreach (var r in ab.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer) continue;
            bool isMonster = IsMonsterFormPart(r, _attackBody) && !r.gameObject.name.Contains("Substitute");
            // Only monster-form parts stay enabled, and the forced-off flag is cleared.
            // ApplyVisibility sets it again once the copy is shown.
            r.enabled = isMonster;
            r.forceRenderingOff = false;
            if (isMonster)
            {
                shown++;
                // The prefab can leave the monster-form container unscaled (a small limb beside it), which drowns the silhouette.
                for (var t = r.transform; t != null && t != _attackBody; t = t.parent)
                {
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                    var s = t.localScale;
                    // Any ancestor with an axis scale below 0.05 is reset to one. For example a
                    // container at (1, 0.01, 1) becomes (1, 1, 1), and inactive ancestors are
                    // activated.
                    if (Mathf.Abs(s.x) < 0.05f || Mathf.Abs(s.y) < 0.05f || Mathf.Abs(s.z) < 0.05f) t.localScale = Vector3.one;
                }
            }
        }
        // The copy starts inactive. SwapFormRenderers activates it only while the attack form is
        // on.
        ab.SetActive(false);
        Plugin.Log.LogInfo($"[Monster] '{MonsterName}': attack-form copy built ({shown} parts)");
    }

    /// <summary>
    /// True when the clip animator has a "charge" clip. Such monsters show their charge through
    /// clips, and no attack copy is used.
    /// </summary>
    private bool ClipsHandleCharge => _clips != null && _clips.Has("charge");

    /// <summary>Switch between normal and monster-form model for this monster type.</summary>
    private void SwapFormRenderers(bool on)
    {
        // Builds the copy on first use when Init did not. A monster without monster-form parts
        // returns at the null check.
        if (ClipsHandleCharge) return; // the original animator shows this monster's own fighting clip
        if (!_attackBodyBuilt) BuildAttackBody();
        if (_attackBody == null) return;
        // Copies the position again because GroundBody may have moved the normal body since the
        // copy was made.
        _attackBody.localPosition = _body.localPosition; // keep any monster-specific body offset
        _attackBody.gameObject.SetActive(on);
        ApplyVisibility();

        if (on)
        {
            var shown = _attackBody.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
            string note = shown.Length == 0 ? "none" : $"{shown.Length} visible, first at {shown[0].bounds.center - transform.position} size {shown[0].bounds.size}";
            Plugin.Log.LogInfo($"[Monster] form swap: monster ({note})");
        }
        else Plugin.Log.LogInfo("[Monster] form swap: normal");
    }

    /// <summary>Show the normal body unless hidden, stealthed or replaced by the attack form.</summary>
    private void ApplyVisibility()
    {
        // The normal body shows only when it is shown, not stealthed, and not replaced by an
        // attack copy that is in use. Its lights follow the same rule.
        bool visible = _bodyVisible && !_stealthHidden && (!_attackForm || _attackBody == null);
        if (_body != null)
        {
            // Uses forceRenderingOff, so the enabled flags of strays and attack-part selections
            // stay untouched.
            foreach (var r in _body.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !visible;
            foreach (var l in _body.GetComponentsInChildren<Light>(true)) l.enabled = visible;
        }
        if (_attackBody != null)
        {
            foreach (var r in _attackBody.GetComponentsInChildren<Renderer>(true))
                r.forceRenderingOff = !_bodyVisible || _stealthHidden;
        }
    }

    /// <summary>Components that make up the visual and survive the strip.</summary>
    private static bool Keep(Component c) => c is Transform or (Renderer and not ParticleSystemRenderer)
        or MeshFilter or Animator or Light or LODGroup;

    /// <summary>Move the model so its lowest point is at our feet, and report its size.</summary>
    private Vector3 GroundBody()
    {
        // Considers only active, enabled, non-particle renderers that are not forced off. With
        // none, it returns zero and moves nothing.
        var rs = _body.GetComponentsInChildren<Renderer>(false)
            .Where(r => r.enabled && !(r is ParticleSystemRenderer) && !r.forceRenderingOff).ToArray();
        if (rs.Length == 0) return Vector3.zero;
        Vector3 mid = Vector3.zero;
        foreach (var r in rs) mid += r.bounds.center;
        mid /= rs.Length;
        // Drops outliers farther than 4 m × scale from the mean centre, or larger than 10 m ×
        // scale across. If every renderer is dropped, all of them are used.
        float maxDist = 4f * Mathf.Max(1f, _baseScale.y);
        var near = rs.Where(r => Vector3.Distance(r.bounds.center, mid) < maxDist
                                 && r.bounds.size.magnitude < 10f * Mathf.Max(1f, _baseScale.y)).ToArray();
        if (near.Length == 0) near = rs;
        var b = near[0].bounds;
        foreach (var r in near) b.Encapsulate(r.bounds);
        // Lowers the body by the gap between the union's bottom and the holder. A bottom 0.3 m
        // above the feet moves the body down 0.3 m, and a negative gap moves it up.
        float drop = b.min.y - transform.position.y;
        _body.position -= new Vector3(0f, drop, 0f);
        return b.size;
    }

    /// <summary>
    /// A hand-built figure of primitives about 2.3 m tall. _jaw, _armL, _armR and _light are kept
    /// for Animate to move.
    /// </summary>
    private void BuildFallback()
    {
        _body = new GameObject("Body").transform;
        _body.SetParent(transform, false);
        Color dark = new Color(0.07f, 0.03f, 0.04f);
        Color crimson = new Color(0.35f, 0.04f, 0.05f);
        Color ivory = new Color(0.85f, 0.82f, 0.7f);
        Color eye = new Color(1f, 0.1f, 0.05f);

        // Torso and chest plate
        Part(PrimitiveType.Capsule, _body, new Vector3(0f,   1.15f, 0f),    new Vector3(0.95f, 0.75f, 0.7f), Vector3.zero, dark);
        Part(PrimitiveType.Sphere,  _body, new Vector3(0f,   1.35f, 0.18f), new Vector3(0.7f, 0.55f, 0.45f),  Vector3.zero, crimson);
        for (int i = 0; i < 4; i++)
            Part(PrimitiveType.Cube, _body, new Vector3(0f, 1.75f - i * 0.22f, -0.33f - i * 0.02f),
                new Vector3(0.06f, 0.22f, 0.06f), new Vector3(-35f, 45f, 0f), ivory);

        // Head (leans forward) with jaw
        var head = new GameObject("Head").transform;
        head.SetParent(_body, false);
        head.localPosition = new Vector3(0f, 2f, 0.15f);
        Part(PrimitiveType.Sphere, head, Vector3.zero, new Vector3(0.62f, 0.5f, 0.6f), Vector3.zero, dark);
        Part(PrimitiveType.Cylinder, head, new Vector3(-0.22f, 0.3f, -0.05f), new Vector3(0.07f, 0.22f, 0.07f), new Vector3(-20f, 0f, 30f), ivory);
        Part(PrimitiveType.Cylinder, head, new Vector3(0.22f, 0.3f, -0.05f), new Vector3(0.07f, 0.22f, 0.07f), new Vector3(-20f, 0f, -30f), ivory);
        Part(PrimitiveType.Sphere, head, new Vector3(-0.13f, 0.06f, 0.27f), Vector3.one * 0.11f, Vector3.zero, eye, emissive: true);
        Part(PrimitiveType.Sphere, head, new Vector3(0.13f, 0.06f, 0.27f), Vector3.one * 0.11f, Vector3.zero, eye, emissive: true);
        _jaw = new GameObject("Jaw").transform;
        _jaw.SetParent(head, false);
        _jaw.localPosition = new Vector3(0f, -0.15f, 0.12f);
        Part(PrimitiveType.Cube, _jaw, new Vector3(0f, -0.04f, 0.1f), new Vector3(0.42f, 0.08f, 0.3f), Vector3.zero, crimson);
        for (int i = 0; i < 5; i++)
            Part(PrimitiveType.Cube, _jaw, new Vector3(-0.16f + i * 0.08f, 0.02f, 0.23f), new Vector3(0.03f, 0.08f, 0.03f), Vector3.zero, ivory);

        // Long skeletal arms
        _armL = Arm(_body, -1, dark, ivory);
        _armR = Arm(_body, 1, dark, ivory);

        // Legs
        Part(PrimitiveType.Capsule, _body, new Vector3(-0.25f, 0.4f, 0f), new Vector3(0.28f, 0.42f, 0.28f), Vector3.zero, dark);
        Part(PrimitiveType.Capsule, _body, new Vector3(0.25f, 0.4f, 0f), new Vector3(0.28f, 0.42f, 0.28f), Vector3.zero, dark);

        // Eye glow
        var glow = new GameObject("Glow");
        glow.transform.SetParent(head, false);
        glow.transform.localPosition = new Vector3(0f, 0f, 0.6f);
        _light = glow.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = eye;
        _light.range = 4f;
        _light.intensity = 2.5f;
        _light.shadows = LightShadows.None;
    }

    /// <summary>
    /// side -1 builds the left arm and +1 the right. The sign mirrors the shoulder offset, the tilt
    /// and the three claws across the X axis.
    /// </summary>
    private static Transform Arm(Transform parent, int side, Color skin, Color bone)
    {
        var arm = new GameObject(side < 0 ? "ArmL" : "ArmR").transform;
        arm.SetParent(parent, false);
        arm.localPosition = new Vector3(0.55f * side, 1.6f, 0.05f);
        Part(PrimitiveType.Capsule, arm, new Vector3(0.05f * side, -0.45f, 0.1f), new Vector3(0.2f, 0.45f, 0.2f), new Vector3(-15f, 0f, 10 * side), skin);
        for (int i = -1; i <= 1; i++)
            Part(PrimitiveType.Cube, arm, new Vector3(0.08f * side + i * 0.06f, -0.95f, 0.2f), new Vector3(0.03f, 0.2f, 0.03f), new Vector3(-30f, 0f, 0f), bone);
        return arm;
    }

    /// <summary>
    /// The primitive's collider is removed so the body does not block anything. Emissive parts get
    /// the cached unlit shader, and every part has shadows off.
    /// </summary>
    private static void Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Vector3 euler, Color color, bool emissive = false)
    {
        var go = GameObject.CreatePrimitive(type);
        var col = go.GetComponent<Collider>();
        if (col != null) Destroy(col);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        go.transform.localEulerAngles = euler;
        var rend = go.GetComponent<Renderer>();
        if (rend == null) return;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (emissive)
        {
            // Tries each shader in turn and caches the first one found. If none exists, the part
            // keeps its default material in the chosen colour.
            if (_unlit == null) _unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (_unlit != null) rend.material = new Material(_unlit);
        }
        rend.material.color = color;
    }

    /// <summary>
    /// Includes inactive children so parts that are shown later are on the same layer.
    /// </summary>
    private static void SetLayerRecursive(GameObject go, int layer)
    {
        foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
    }

    /// <summary>
    /// Remote players are followed through their visuals transform and the local player through the
    /// avatar root. Null means the avatar is gone.
    /// </summary>
    private Transform FollowTarget()
    {
        if (_avatar == null) return null;
        if (!_isLocal && _avatar.playerAvatarVisuals != null) return _avatar.playerAvatarVisuals.transform;
        return _avatar.transform;
    }

    /// <summary>Hide the real avatar: its shadows always, and for remote players also its mesh.</summary>
    private void HideOriginal()
    {
        // Safe to repeat: LateUpdate calls this every 0.5 s, and ContainsKey keeps the first
        // recorded shadow mode instead of overwriting it with Off.
        if (_avatar == null) return;

        var hideIn = new List<Transform> { _avatar.transform };
        if (_avatar.playerAvatarVisuals != null)
            hideIn.Add(_avatar.playerAvatarVisuals.transform);

        // Hide the avatar's shadows, but never the monster's own
        foreach (var root in hideIn)
        {
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Skips renderers under this holder, and ones whose shadows are already off.
                if (r == null || r.transform.IsChildOf(transform)) continue;
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off) continue;
                if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                {
                    // Shadow-only renderers draw nothing but shadow, so they are disabled outright
                    // and recorded for OnDestroy.
                    if (r.enabled) { r.enabled = false; if (!_hiddenRenderers.Contains(r)) _hiddenRenderers.Add(r); }
                    continue;
                }
                if (!_shadowOff.ContainsKey(r)) _shadowOff[r] = r.shadowCastingMode;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // The local player keeps their own mesh. Only remote players have their mesh renderers
        // disabled.
        if (_isLocal || _avatar.playerAvatarVisuals == null) return;

        var meshParent = _avatar.playerAvatarVisuals.meshParent;
        // Uses the visuals' meshParent when set, else the whole visuals hierarchy.
        var meshRoot = meshParent != null ? meshParent.transform : _avatar.playerAvatarVisuals.transform;
        foreach (var r in meshRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.enabled) continue;
            r.enabled = false;
            if (!_hiddenRenderers.Contains(r)) _hiddenRenderers.Add(r);
        }
    }

    /// <summary>
    /// Order matters: follow and facing, roll, re-hiding, re-grounding, speed estimates, bob,
    /// stealth, then the animators, which read the speeds computed just above.
    /// </summary>
    private void LateUpdate()
    {
        var target = FollowTarget();
        // A destroyed avatar ends the monster, and OnDestroy restores whatever the avatar still
        // has.
        if (target == null) { Destroy(gameObject); return; }
        transform.position = target.position;

        // Face the camera (the player's look direction), not the movement direction
        float yawTarget = target.eulerAngles.y;
        var view = _isLocal ? GameRefs.ViewTransform(_avatar) : null;
        if (view != null)
        {
            var flat = view.forward; flat.y = 0;
            if (flat.sqrMagnitude > 0.001f)
                yawTarget = Quaternion.LookRotation(flat).eulerAngles.y;
        }
        // The exponential factor makes the smoothing frame-rate independent. At 60 fps it closes
        // about 18% of the remaining angle per frame, and LerpAngle takes the short way across
        // 360.
        _yaw = Mathf.LerpAngle(_yaw, yawTarget, 1f - Mathf.Exp(-12f * Time.deltaTime));
        transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

        // Tip up by RollAngle about the feet (while charging into a fly)
        if (Mathf.Abs(RollAngle) > 0.01f)
        {
            float half = BodyHeight * 0.5f;
            var rot = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(RollAngle, 0f, 0f);
            transform.rotation = rot;
            // Keeps the point half of BodyHeight above the target fixed while pitching. With
            // height 2 and roll 90 at yaw 0, the holder moves to target + (0, 1, -1).
            transform.position = target.position + Vector3.up * half - rot * (Vector3.up * half);
        }

        // Game can re-enable hidden renderers (state changes); keep them hidden
        _refreshTimer -= Time.deltaTime;
        if (_refreshTimer <= 0f)
        {
            _refreshTimer = 0.5f;
            HideOriginal();
        }

        // Re-measure twice, after animators/other monsters have settled, so the size is right
        _age += Time.deltaTime;
        // The body is re-grounded exactly twice, at 0.6 s and at 2 s of age, or later once it is
        // shown: a hidden or stealthed body has nothing to fit.
        if (_body != null && _bodyVisible && !_stealthHidden && ((_regrounds == 0 && _age > 0.6f) || (_regrounds == 1 && _age > 2f)))
        {
            _regrounds++;
            var fit = GroundBody();
            if (fit.y > 0.2f) BodyHeight = fit.y;
            Plugin.Log.LogInfo($"[Monster] '{MonsterName}' re-grounded, size {fit.x:0.0} x {fit.y:0.0} x {fit.z:0.0} m");
        }

        // Speed of the holder itself in m/s, measured before the bob offset is added. The dt floor
        // avoids division by zero on a zero-length frame.
        float speed = (transform.position - _lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
        _lastPos = transform.position;

        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        Vector3 tgtDelta = target.position - _lastTargetPos; _lastTargetPos = target.position;
        // A jump of more than 10 m in a frame is ignored instead of producing a speed spike.
        if (tgtDelta.sqrMagnitude > 100f) tgtDelta = Vector3.zero; // teleport etc.
        // Both speeds ease toward the new value with factor 1 - exp(-10 dt), about 15% of the gap
        // per 60 fps frame.
        _hSpeed = Mathf.Lerp(_hSpeed, new Vector2(tgtDelta.x, tgtDelta.z).magnitude / dt, 1f - Mathf.Exp(-10f * dt));
        _vy = Mathf.Lerp(_vy, tgtDelta.y / dt, 1f - Mathf.Exp(-10f * dt));
        _grounded = CheckGrounded(target);

        // Subtle life motion when no game animation drives it
        if (_profile != null && _profile.Bob > 0f && _grounded && _hSpeed > 0.5f && Mathf.Abs(RollAngle) < 0.01f)
            transform.position += Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 9f)) * _profile.Bob
                * Mathf.Clamp01(_hSpeed / 3f) * _baseScale.y;

        // Stealth applies only as seen by other players. A monster stays shown while charging,
        // inside its reveal window, or while a clip action plays.
        bool wantStealth = _profile != null && _profile.Hidden && !_isLocal && !_charging
            && Time.time > _revealUntil && (_clips == null || !_clips.ActionPlaying);
        // ApplyVisibility runs only on a change, not every frame.
        if (wantStealth != _stealthHidden) { _stealthHidden = wantStealth; ApplyVisibility(); }

        if (_clips != null) _clips.Tick(Time.deltaTime, _hSpeed, _grounded, _vy);
        if (_proc != null)
        {
            // Attack progress runs from 0 to 1 over ActTime, with a floor of 0.1 s, and -1 is
            // passed outside that window.
            float attackProgress = (Time.time - _attackAt) / Mathf.Max(0.1f, _profile.ActTime);
            float specT = Time.time - _specAt;
            // The special weight ramps over 0.2 s at each end. With a duration of 1 s it is 0.5 at
            // 0.1 s, 1 at 0.5 s and 0.5 at 0.9 s.
            float specW = specT >= 0f && specT < _specDur
                ? Mathf.Clamp01(Mathf.Min(specT / 0.2f, (_specDur - specT) / 0.2f)) : 0f;
            _proc.Tick(Time.deltaTime, _hSpeed, attackProgress >= 0f && attackProgress < 1f ? attackProgress : -1f, specW, specT);
        }
        if (_hideParts.Count > 0)
        {
            bool visible = _bodyVisible && !_stealthHidden && (!_attackForm || _attackBody == null);
            // Hidden parts appear only while the body is shown and the monster is charging or
            // inside its reveal window.
            bool show = _charging || Time.time < _revealUntil;
            foreach (var r in _hideParts) if (r != null) r.forceRenderingOff = !visible || !show;
        }
        Animate(speed);
    }

    /// <summary>Drive the real animator when present (param names vary per monster); procedural gait as backup.
    /// The clone's root motion is ignored and the holder moved instead, so the model stays glued to its controller.</summary>
    private void Animate(float speed)
    {
        // Drives the controller's own parameters only when no clip animator exists. The primitive
        // limbs below move only when BuildFallback created them.
        float t = Time.time;
        if (_lungeTimer > 0f) _lungeTimer -= Time.deltaTime;

        if (_clips == null && _animator != null && _animator.runtimeAnimatorController != null)
        {
            // Some monsters only have chase/attack clips for their big form (Large Hunger walks
            // like a small one while small). For those, scale the animation speed with the movement speed.
            if (_onlyChaseWhenBig == null)
            {
                var clips = _animator.runtimeAnimatorController.animationClips.Select(c => c.name.ToUpperInvariant()).ToArray();
                bool hasIsBig = _animator.parameters.Any(p => p.name.ToLowerInvariant() == "isbig");
                // True when an "isbig" parameter exists, some clip starts with BIG, and no BIG
                // clip contains IDLE or WALK.
                _onlyChaseWhenBig = hasIsBig && clips.Any(c => c.StartsWith("BIG")) && !clips.Any(c => c.StartsWith("BIG") && (c.Contains("IDLE") || c.Contains("WALK")));
            }
            if (_onlyChaseWhenBig == true)
            {
                if (_age > 3f)
                {
                    _smoothSpeed = Mathf.Lerp(_smoothSpeed, speed, 1f - Mathf.Exp(-8f * Time.deltaTime));
                    // After 3 s of age, playback follows smoothed movement: frozen below 0.4 m/s,
                    // otherwise speed / 5 clamped to 0.35–1.4. So 3 m/s plays at 0.6, 1 m/s at
                    // 0.35 and 10 m/s at 1.4.
                    _animator.speed = _smoothSpeed < 0.4f ? 0f : Mathf.Clamp(_smoothSpeed / 5f, 0.35f, 1.4f);
                }
            }
            foreach (var p in _animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Bool)
                {
                    var n = p.name.ToLowerInvariant();
                    // Walk or move bools turn on above 0.3 m/s. A bool named exactly "idle" stays
                    // on up to 3.5 m/s.
                    if (n.Contains("walk") || n.Contains("move")) _animator.SetBool(p.nameHash, speed > 0.3f);
                    else if (n == "idle") _animator.SetBool(p.nameHash, speed <= 3.5f);
                    else if (!_attackForm)
                    {
                        // The angry/chase state machines take over the nav, so stay in the normal form
                        // until the monster actually attacks. (Turkina's ChaseHurt is absorbing – it can
                        // never get back out until Charge.)
                        if (n.Contains("run") || n.Contains("sprint") || n.Contains("chase")) _animator.SetBool(p.nameHash, speed > 3.5f);
                        else if (n.Contains("attack")) _animator.SetBool(p.nameHash, _lungeTimer > 0f);
                    }
                }
                else if (p.type == AnimatorControllerParameterType.Float)
                {
                    var n = p.name.ToLowerInvariant();
                    // Speed and velocity floats receive the holder's raw speed in m/s.
                    if (n.Contains("speed") || n.Contains("velocity")) _animator.SetFloat(p.nameHash, speed);
                }
            }
        }

        // For the fallback body, arm swing grows to 35 degrees at 4 m/s, and the arms move in
        // opposite phase. During a lunge both pitch a further 70 degrees and the jaw opens to 35
        // instead of 10.
        float swing = Mathf.Clamp01(speed / 4f) * 35f;
        float lunge = _lungeTimer > 0f ? -70f : 0f;
        if (_jaw != null) _jaw.localEulerAngles = new Vector3((_lungeTimer > 0f ? 35f : 10f) + Mathf.Sin(t * 3f) * 10f, 0f, 0f);
        if (_armL != null) _armL.localEulerAngles = new Vector3(Mathf.Sin(t * 8f) * swing - 20f + lunge, 0f, 0f);
        if (_armR != null) _armR.localEulerAngles = new Vector3(-Mathf.Sin(t * 8f) * swing - 20f + lunge, 0f, 0f);
        // Perlin noise in roughly 0–1 makes the glow flicker between about 2.2 and 3.4.
        if (_light != null) _light.intensity = 2.2f + Mathf.PerlinNoise(t * 4f, 0f) * 1.2f;
    }

    /// <summary>Grounded if something other than us is within reach below the feet.</summary>
    private bool CheckGrounded(Transform target)
    {
        // Casts from 0.3 m above the feet for 0.75 m, so ground up to 0.45 m below counts. All
        // layers are tested, triggers are ignored, and colliders of this holder or any player are
        // skipped.
        foreach (var hit in Physics.RaycastAll(target.position + Vector3.up * 0.3f,
                    Vector3.down, 0.75f, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null) continue;
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null) continue;
            if (hit.collider.GetComponentInParent<PlayerController>() != null) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Charging also stops stealth and shows hidden parts in LateUpdate, besides informing the clip
    /// animator.
    /// </summary>
    public void SetCharging(bool on)
    {
        _charging = on;
        if (_clips != null) _clips.Charging = on;
    }

    /// <summary>
    /// Only the clip animator uses this. Without one, the call has no effect.
    /// </summary>
    public void SetCarrying(bool on)
    {
        if (_clips != null) _clips.Carrying = on;
    }

    /// <summary>Play a special-ability clip (worm emerging/repositioning) for its duration and stay visible meanwhile.</summary>
    public void PlaySpecial(AbilityType ability, float duration)
    {
        // Stays shown for at least 1.2 s, and the procedural special window lasts at least 0.8 s.
        // The clip animator receives the unmodified duration.
        _revealUntil = Time.time + Mathf.Max(1.2f, duration);
        _specAt = Time.time; _specDur = Mathf.Max(0.8f, duration);
        if (_clips != null) _clips.PlayAction("special", duration);
    }

    /// <summary>
    /// Starts the 0.45 s lunge used by Animate and the attack window used by the procedural
    /// animator. The reveal window is extended to at least 1.2 s from now, never shortened.
    /// </summary>
    public void PlayAttack()
    {
        _lungeTimer = 0.45f;
        _revealUntil = Mathf.Max(_revealUntil, Time.time + 1.2f); // shown while attacking, hidden otherwise
        _attackAt = Time.time;
        if (_clips != null) _clips.PlayAction("attack", 0f);
        if (_animator != null && _animator.runtimeAnimatorController != null)
        {
            // Normal attacks are triggers – let only the controller's valid transitions play one
            bool chasing = _hSpeed > 3.5f;
            foreach (var p in _animator.parameters)
            {
                if (p.type != AnimatorControllerParameterType.Trigger) continue;
                var n = p.name.ToLowerInvariant();
                if (n.Contains("attack")) { _animator.SetTrigger(p.nameHash); continue; }
                bool chase = n.Contains("chase");
                // Any trigger containing "attack" fires. A bite trigger fires only if it is a
                // chase bite while chasing above 3.5 m/s, or a non-chase bite unless it is an idle
                // bite while chasing. At 5 m/s "ChaseBite" and "Bite" fire but "IdleBite" does
                // not.
                if (n.Contains("bite") && (chase ? chasing : (!n.Contains("idle") || !chasing))) _animator.SetTrigger(p.nameHash);
            }
        }
        PlaySound(_entry?.AttackSounds, _entry?.AttackClips, 1f);
    }

    /// <summary>
    /// Uses the roar lists and a louder volume argument than attacks.
    /// </summary>
    public void PlayRoar()
    {
        PlaySound(_entry?.RoarSounds, _entry?.RoarClips, 1.3f);
    }

    /// <summary>Every monster sound must stop within MaxSoundSeconds, whatever the audio source.</summary>
    private const float MaxSoundSeconds = 2.5f;
    /// <summary>
    /// Only one source is tracked at a time. Starting a sound on a different source stops the
    /// previous one if it is still playing.
    /// </summary>
    private AudioSource _lastSource;
    private Coroutine _soundCap;

    /// <summary>
    /// Every sound passed here gets a new cap timer, replacing any earlier one. A null source only
    /// cancels the running cap.
    /// </summary>
    private void CapSound(AudioSource src)
    {
        if (_lastSource != null && _lastSource != src && _lastSource.isPlaying) _lastSource.Stop();
        _lastSource = src;
        if (_soundCap != null) StopCoroutine(_soundCap);
        _soundCap = src != null ? StartCoroutine(FadeOutAfter(src, MaxSoundSeconds)) : null;
    }

    /// <summary>
    /// After the wait, volume falls linearly to zero over 0.3 s; at 0.15 s it is half. The source
    /// is then stopped and its volume restored so the next play starts at full level.
    /// </summary>
    private System.Collections.IEnumerator FadeOutAfter(AudioSource src, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        if (src == null) yield break;
        float v0 = src.volume;
        for (float t = 0f; t < 0.3f && src != null; t += Time.deltaTime)
        {
            src.volume = v0 * (1f - t / 0.3f);
            yield return null;
        }
        if (src != null) { src.Stop(); src.volume = v0; }
    }

    /// <summary>Play a game roar/attack sound (the monster has no SFX component) or fall back to a generated growl.
    /// Plays through our own source we can stop – the game's free SFX keeps playing after its emitter despawns.</summary>
    private void PlaySound(List<Sound> sounds, List<AudioClip> clips, float volume)
    {
        // Sounds come from 70% of the body height, capped at 2.5 m. A 2 m body plays at 1.4 m
        // above the feet.
        var at = transform.position + Vector3.up * Mathf.Min(BodyHeight, 2.5f) * 0.7f;
        if (sounds != null && sounds.Count > 0)
        {
            // A game sound is picked at random. If it returns a source, that source is capped and
            // its pitch is left unchanged.
            var s = sounds[UnityEngine.Random.Range(0, sounds.Count)];
            try
            {
                var src = s.Play(at, volume, 1f, 1f, 1f);
                if (src != null)
                {
                    // Game handed back its own source: track & cap it, but leave its pitch alone
                    CapSound(src);
                    LastSoundInfo = "game sound: " + (src.clip != null ? src.clip.name : "?");
                    return;
                }
                else LastSoundInfo = "game sound returned no source";
            }
            catch (Exception e) { LastSoundInfo = "game sound failed: " + e.Message; }
        }

        // Without a usable game sound, a random clip from the list plays on this object's own
        // source, or the generated growl if the list is empty.
        AudioClip clip = null;
        if (clips != null && clips.Count > 0) clip = clips[UnityEngine.Random.Range(0, clips.Count)];
        if (clip == null) { clip = Growl(); LastSoundInfo = "generated growl (monster has no sounds)"; }
        else LastSoundInfo = "audio source: " + clip.name;
        if (_audio == null) return;
        if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        if (_lastSource != null && _lastSource != _audio && _lastSource.isPlaying) _lastSource.Stop();
        _audio.Stop();
        // Slight random pitch from 0.9 to 1.05 keeps repeated attacks from sounding identical.
        _audio.pitch = UnityEngine.Random.Range(0.9f, 1.05f);
        _audio.clip = clip;
        _audio.volume = volume;
        _audio.Play();
        CapSound(_audio);
    }

    /// <summary>
    /// Generated once and shared by every monster.
    /// </summary>
    private static AudioClip _growl;

    /// <summary>A low synthesized growl used when the monster has no sounds of its own.</summary>
    private static AudioClip Growl()
    {
        // 1.4 s of mono audio at 44.1 kHz (61,740 samples). A sawtooth near 70 Hz, wobbling
        // between about 30 and 110 Hz, is mixed with low-passed noise. It fades in over 1/6 s and
        // out over the last 0.5 s.
        if (_growl != null) return _growl;
        int len = 44100 * 14 / 10;
        var data = new float[len];
        // A fixed seed makes the noise, and so the clip, the same every time it is built.
        var rng = new System.Random(7);
        float phase = 0f, noise = 0f;
        for (int i = 0; i < len; i++)
        {
            float time = i / 44100f;
            float env = Mathf.Clamp01(time * 6f) * Mathf.Clamp01((1.4f - time) * 2f);
            float f = 70f + 25f * Mathf.Sin(time * 9f) + 15f * Mathf.Sin(time * 23f);
            phase += 2 * Mathf.PI * f / 44100f;
            noise = noise * 0.97f + ((float)rng.NextDouble() * 2f - 1f) * 0.03f;
            // Phase divided by pi, wrapped to 0–2 and shifted, gives a sawtooth in -1 to 1 at
            // frequency f.
            float saw = (phase / Mathf.PI % 2f) - 1f;
            data[i] = env * (saw * 0.55f + noise * 3f) * 0.6f;
        }
        _growl = AudioClip.Create("HNS_Growl", len, 1, 44100, false);
        _growl.SetData(data, 0);
        return _growl;
    }

    /// <summary>
    /// The drawn beam and its hit light, used when no game laser exists or it has failed. Both are
    /// created on first use.
    /// </summary>
    private LineRenderer _line;
    private Light _lineLight;

    /// <summary>
    /// Restores the saved local pose first, so rotations never accumulate across frames. With an
    /// aim, the whole laser object turns about its shoot point until the shoot direction matches
    /// the aim.
    /// </summary>
    private void PinLaser(Vector3? aimDir = null)
    {
        if (_laserRoot == null) return;
        _laserRoot.localPosition = _laserLocalPos;
        _laserRoot.localRotation = _laserLocalRot;
        if (aimDir is Vector3 d && d.sqrMagnitude > 0.001f)
        {
            // Aim the game's own laser visual at where OUR line goes
            var shoot = Compat.Get<Transform>(_gameLaser, "shootTransform");
            var oriPos = shoot != null ? shoot.position : _laserRoot.position;
            var delta = Quaternion.FromToRotation(shoot != null ? shoot.forward : _laserRoot.forward, d.normalized);
            _laserRoot.rotation = delta * _laserRoot.rotation;
            // Rotate the whole object around the laser's own origin so the beam still starts there
            _laserRoot.position = oriPos + delta * (_laserRoot.position - oriPos);
        }
    }
    /// <summary>
    /// True for a kept game laser, or for catalog entries marked as having one.
    /// </summary>
    public bool HasLaser => _gameLaser != null || (_entry != null && _entry.HasLaser);
    /// <summary>
    /// A kept game laser always reports the Laser ability, whatever the catalog says.
    /// </summary>
    public AbilityType Ability => _gameLaser != null ? AbilityType.Laser : Abilities.For(_entry);
    private SemiLaser _gameLaser;
    private Transform _laserRoot;
    private Vector3 _laserLocalPos;
    private Quaternion _laserLocalRot;
    /// <summary>
    /// Once set, the game laser is not tried again and the drawn line is used.
    /// </summary>
    private bool _gameLaserBroken;
    private bool _laserFiring;
    /// <summary>Where the laser beam effectively begins – ours actually starts from this point.</summary>
    public Vector3 MuzzlePosition
    {
        // With a game laser, the beam starts at its shoot transform. Otherwise it starts at 80% of
        // body height, clamped to 0.8–3 m, and 0.3 m forward; a 2 m body gives 1.6 m.
        get
        {
            if (_gameLaser != null)
            {
                if (!_laserFiring) PinLaser(); // keep the effect mesh aligned while idle; while firing the aim continuously reorients it
                var go = Compat.Get<Transform>(_gameLaser, "shootTransform");
                return go != null ? go.position : _gameLaser.transform.position;
            }
            return transform.position + Vector3.up * Mathf.Clamp(BodyHeight * 0.8f, 0.8f, 3f) + transform.forward * 0.3f;
        }
    }
    /// <summary>
    /// Called each frame while firing. The game laser is used when LaserActive reports success, and
    /// the drawn line is hidden.
    /// </summary>
    public void LaserFrame(Vector3 start, Vector3 end, bool hitting)
    {
        if (_gameLaser != null && !_gameLaserBroken)
        {
            try
            {
                _laserFiring = true;
                PinLaser(end - start); // orient the effect mesh toward where our beam goes
                if (Compat.Call(_gameLaser, "LaserActive", start, end, hitting))
                {
                    HideLine();
                    return;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Monster] game laser failed: {e.Message}"); }
            // Reached when the call throws or returns false, so either outcome switches to the
            // drawn line permanently.
            _gameLaserBroken = true; // fall back to our drawn line for good
        }
        DrawLine(start, end, hitting);
    }

    /// <summary>
    /// Clears the firing flag so MuzzlePosition pins the laser again, and restores its resting
    /// pose.
    /// </summary>
    public void LaserStop()
    {
        _laserFiring = false;
        HideLine();
        PinLaser();
    }

    private void DrawLine(Vector3 start, Vector3 end, bool hitting)
    {
        // The line and hit light are built once, parented to this holder so they are destroyed
        // with it. World-space points let the beam ignore the holder's rotation.
        if (_line == null)
        {
            var lineObj = new GameObject("HNS_Laser");
            lineObj.transform.SetParent(transform, false);
            _line = lineObj.AddComponent<LineRenderer>();
            _line.positionCount = 2;
            _line.useWorldSpace = true;
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
            if (sh != null) _line.material = new Material(sh);
            _line.startColor = new Color(1f, 0.95f, 0.9f);
            _line.endColor = new Color(1f, 0.1f, 0.05f);
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var glow = new GameObject("HNS_LaserHit");
            glow.transform.SetParent(lineObj.transform, false);
            _lineLight = glow.AddComponent<Light>();
            _lineLight.type = LightType.Point;
            _lineLight.color = new Color(1f, 0.2f, 0.1f);
            _lineLight.range = 4f;
            _lineLight.intensity = 4f;
        }

        _line.enabled = true;
        // Width flickers between 0.14 and 0.22 m, and the far end is 1.4 times wider.
        float width = 0.18f + Mathf.Sin(Time.time * 40f) * 0.04f;
        _line.startWidth = width;
        _line.endWidth = width * 1.4f;
        _line.SetPosition(0, start);
        _line.SetPosition(1, end);
        // The hit light sits at the beam end and shines only while the beam is hitting something.
        _lineLight.enabled = hitting;
        _lineLight.transform.position = end;
    }

    private void HideLine()
    {
        if (_line != null) _line.enabled = false;
        if (_lineLight != null) _lineLight.enabled = false;
    }

    /// <summary>Show or hide the monster body (but keep the object alive, e.g. for movement phases).</summary>
    public void SetBodyVisible(bool visible)
    {
        // No-op without a body or when the value is unchanged. Stealth and attack form still apply
        // on top of it.
        if (_body == null || _bodyVisible == visible) return;
        _bodyVisible = visible;
        ApplyVisibility();
    }

    /// <summary>A fresh, visible copy of the monster's own model, e.g. for a minion.</summary>
    public GameObject CloneBodyForMinion()
    {
        // The fallback body gives no minion. The returned holder starts at the world origin, and
        // the caller positions and owns it.
        if (_body == null || IsFallback) return null;
        var holder = new GameObject("HNS_Minion");
        var clone = UnityEngine.Object.Instantiate(_body.gameObject, holder.transform);
        clone.transform.localPosition = _body.localPosition;
        clone.transform.localRotation = _body.localRotation;
        clone.transform.localScale = _baseScale;
        // The copy inherits the body's current forced-off flags and light states, so both are
        // reset to shown.
        foreach (var r in clone.GetComponentsInChildren<Renderer>(true)) { r.forceRenderingOff = false; }
        foreach (var l in clone.GetComponentsInChildren<Light>(true)) l.enabled = true;
        var anim = clone.GetComponentInChildren<Animator>();
        if (anim != null) anim.enabled = true;
        // pooled clones come out of a prefab already mid-pose; start from the controller's entry state
        if (anim != null) { anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; InitAnimator(anim, true); }
        return holder;
    }

    /// <summary>
    /// Destruction happens at the end of the frame, and OnDestroy then gives the avatar back its
    /// look.
    /// </summary>
    public void Remove() => Destroy(gameObject);

    /// <summary>
    /// Disposes the clip animator and restores shadow modes and enabled flags, skipping any
    /// renderer that has since been destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (_clips != null) { _clips.Destroy(); _clips = null; }
        foreach (var kv in _shadowOff)
            if (kv.Key != null) kv.Key.shadowCastingMode = kv.Value;
        _shadowOff.Clear();
        foreach (var r in _hiddenRenderers)
            if (r != null) r.enabled = true;
        _hiddenRenderers.Clear();
    }
}
