/*
 * Spawns short-lived visual effects and holds the tuning tables for monster abilities. GasCloud
 * and Projectile are plain objects that each own a sphere with no collider, and they only advance
 * when their Step method is called. The Effects helpers build spheres or lines that are not
 * tracked after creation; an attached Mover or Fader component animates each one every frame and
 * destroys it when its life ends. GasCloud, Mover and growing non-flat Fader spheres use
 * Effects.NearCamera to hide their renderer when the camera gets close. Abilities maps monster
 * names to abilities and supplies cooldowns, durations, colours and damage constants, and a
 * Harmony postfix applies a voted level after the run's level is set.
 */
using System.Linq;
using UnityEngine;

namespace HideAndSeekMonster
{
    // semi-transparent gas cloud drifting forward: whoever enters it chokes
    internal class GasCloud
    {
        /// <summary>
        /// _pos is the simulated centre and _vel its drift velocity. Step updates both, then copies
        /// _pos to the visual.
        /// </summary>
        private Vector3 _pos, _vel;
        /// <summary>
        /// Absolute Time.time at which Step starts returning false.
        /// </summary>
        private readonly float _until;
        /// <summary>
        /// Creation time. The fade-in, the radius growth and the pulse phase are all measured from
        /// it.
        /// </summary>
        private readonly float _born;
        private readonly GameObject _go;
        private readonly Renderer _r;
        /// <summary>
        /// Base colour. Step keeps its RGB and rewrites only the alpha every tick.
        /// </summary>
        private readonly Color _c;
        public GasCloud(Vector3 pos, Vector3 vel, float until, Color color)
        {
            _pos = pos; _vel = vel; _until = until; _born = Time.time; _c = color;
            _go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the visual sphere takes no part in physics; the cloud's
            // reach is tested with Contains instead.
            var col = _go.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            _go.transform.position = pos; _go.transform.localScale = Vector3.one * 0.5f;
            _r = _go.GetComponent<Renderer>();
            // Falls back to the second shader if the first is missing. If both are missing, the
            // primitive's default material is kept, but its colour is still set.
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            // Alpha starts at 0 so the cloud fades in; Step raises it over the first half second.
            if (_r != null) { if (sh != null) _r.material = new Material(sh); _r.material.color = new Color(color.r, color.g, color.b, 0f); _r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
        }

        /// <summary>
        /// Squared distances avoid a square root. Right after creation Radius is 0, so only the
        /// exact centre point counts as inside.
        /// </summary>
        public bool Contains(Vector3 p) => (p - _pos).sqrMagnitude <= Radius * Radius;

        /// <summary>
        /// Grows linearly from 0 to GasRadius over 0.8 s. For example, 0.4 s after birth the radius
        /// is 1.8 × 0.5 = 0.9.
        /// </summary>
        private float Radius => Abilities.GasRadius * Mathf.Clamp01((Time.time - _born) / 0.8f);

        /// <returns>true while the cloud exists.</returns>
        public bool Step(float dt)
        {
            // Once expired, the cloud neither moves nor updates its visual.
            if (Time.time >= _until) return false;
            var move = _vel * dt;
            // Probes all layers with a 0.5 sphere, up to the step length plus 0.5, ignoring
            // triggers. On a hit the cloud does not advance this tick.
            if (move.sqrMagnitude > 0f && Physics.SphereCast(_pos, 0.5f, move.normalized,
                    out RaycastHit hit, move.magnitude + 0.5f, ~0, QueryTriggerInteraction.Ignore))
                _vel = Vector3.zero; // stops on the surface it hit
            else
                _pos += move;
            // Velocity decays by 1.5 × speed × dt plus 0.01 per tick, so it eventually reaches
            // exactly zero. Example: speed 4 with dt 0.02 gives a delta of 0.13, leaving speed
            // 3.87.
            _vel = Vector3.MoveTowards(_vel, Vector3.zero, _vel.magnitude * 1.5f * dt + 0.01f);
            // Without a visual, only the movement above is simulated and the cloud still reports
            // as alive.
            if (_go == null) return true;

            float life = _until - Time.time;
            // The alpha is capped at 0.22: it fades in over 0.5 s after birth and fades out over
            // the last 1.5 s. For example, 0.25 s old with 5 s left gives 0.22 × 0.5 × 1 = 0.11.
            float alpha = 0.22f * Mathf.Clamp01((Time.time - _born) / 0.5f) * Mathf.Clamp01(life / 1.5f);
            float pulse = 1f + 0.05f * Mathf.Sin(Time.time * 2f + _born); // "pulsando"
            _go.transform.position = _pos;
            // Scale is the diameter (twice Radius) times a pulse between 0.95 and 1.05. The phase
            // offset by _born keeps different clouds out of step with each other.
            _go.transform.localScale = Vector3.one * Radius * 2f * pulse;
            // The renderer is hidden while the camera is inside the cloud or within 0.4 of its
            // edge.
            if (_r != null) { _r.material.color = new Color(_c.r, _c.g, _c.b, alpha); _r.enabled = !Effects.NearCamera(_pos, Radius + 0.4f); }
            return true;
        }

        public void Destroy()
        {
            // Destroys the per-renderer material instance first, then the sphere itself.
            if (_r != null) Object.Destroy(_r.material);
            if (_go != null) Object.Destroy(_go);
        }
    }

    /// <summary>
    /// A ballistic sphere that glows with a coloured light. The caller drives it through Step,
    /// Blink and SyncVisual and reads or writes its public fields.
    /// </summary>
    internal class Projectile
    {
        public Vector3 Position;
        public Vector3 Velocity;
        /// <summary>
        /// Seconds since creation. It keeps counting even while Resting, so Blink timing does not
        /// stop.
        /// </summary>
        public float Age;
        public bool Dead;
        public Color Color;
        public AbilityType Kind;

        private readonly GameObject _visual;
        // landed: no more gravity or movement is simulated
        public bool Resting;

        /// <summary>
        /// size is the sphere's diameter. The light, with range 3 and intensity 2, is a child
        /// component of the visual, so it moves and is destroyed together with it.
        /// </summary>
        public Projectile(Vector3 pos, Vector3 vel, Color color, AbilityType kind = AbilityType.Throw, float size = 0.45f)
        {
            Position = pos;
            Velocity = vel;
            Color = color;
            Kind = kind;
            _visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = _visual.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            _visual.transform.localScale = Vector3.one * size;
            _visual.transform.position = pos;
            var r = _visual.GetComponent<Renderer>();
            if (r != null) r.material.color = color;

            var light = _visual.AddComponent<Light>();
            light.color = color;
            light.range = 3f;
            light.intensity = 2f;
        }

        /// <summary>
        /// Moves the visual to Position without simulating anything, for use when Position is
        /// changed directly.
        /// </summary>
        public void SyncVisual()
        {
            if (_visual != null) _visual.transform.position = Position;
        }

        /// <summary>Blinks slowly at first, then faster as the fuse runs out.</summary>
        public void Blink(float fuse)
        {
            if (_visual == null) return;
            var l = _visual.GetComponent<Light>();
            if (l == null) return;
            // Maps Age over fuse to 0–1. The flash rate then rises linearly from 6 to 40 radians
            // per second.
            float frac = Mathf.Clamp01(Age / fuse);
            float flashRate = Mathf.Lerp(6f, 40f, frac);
            // The light is a square wave between 3 and 0.4. Example: Age 0.5 with fuse 2 gives a
            // rate of 14.5, and sin(7.25) is positive, so the intensity is 3.
            l.intensity = Mathf.Sin(Age * flashRate) > 0f ? 3f : 0.4f;
        }

        public void Step(float dt)
        {
            Age += dt;
            // A resting projectile keeps its last position and rotation.
            if (Resting) return;
            // Velocity is updated before position (semi-implicit Euler), so gravity already
            // affects this tick's move. No collision is checked here.
            Velocity += Physics.gravity * dt;
            Position += Velocity * dt;
            if (_visual != null)
            {
                _visual.transform.position = Position;
                // The sphere spins at 400 and 300 degrees per second on X and Y.
                _visual.transform.Rotate(400f * dt, 300f * dt, 0f);
            }
        }

        public void Destroy()
        {
            if (_visual != null) Object.Destroy(_visual);
        }
    }

    /// <summary>Pequenos efeitos visuais locais: rastro, onda de choque e partículas.</summary>
    internal static class Effects
    {
        /// <summary>
        /// A shared shader for every effect material; it is looked up lazily on first use.
        /// </summary>
        private static Shader _shader;
        /// <summary>
        /// If neither shader is found, the cache stays null, so Shader.Find is retried on each
        /// access and the materials keep their defaults.
        /// </summary>
        private static Shader Shader => _shader != null
            ? _shader
            : (_shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));

        /// <summary>A shot trail that fades.</summary>
        public static void Tracer(Vector3 a, Vector3 b, Color color, float width, float life)
        {
            // A standalone object. The Fader added below destroys it after life seconds.
            var go = new GameObject("HNS_Tracer");
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startWidth = width;
            // The line tapers to 60% width at point b. Colours run from white at a to the given
            // colour at b.
            lr.endWidth = width * 0.6f;
            if (Shader != null) lr.material = new Material(Shader);
            lr.startColor = Color.white;
            lr.endColor = color;
            var fader = go.AddComponent<Fader>();
            // No renderer and a maxSize of 0: the Fader only fades the line's two end colours to
            // zero alpha.
            fader.Init(life, lr, null, 0f);
        }

        public static void Shockwave(Vector3 center, float maxSize, Color color, float life = 0.6f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.transform.position = center;
            // Starts at scale 0.5, the value the Fader's growth lerp also begins from, so there is
            // no size jump on the first frame.
            go.transform.localScale = Vector3.one * 0.5f;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (Shader != null) r.material = new Material(Shader);
                // Alpha is capped at 0.22 so a large sphere stays see-through.
                r.material.color = new Color(color.r, color.g, color.b, Mathf.Min(color.a, 0.22f));
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var f = go.AddComponent<Fader>();
            // Grows from 0.5 to maxSize with a square-root ease, fast at first. Example: maxSize
            // 10 and life 0.6 give size 5.25 at 0.15 s, since k = 0.25 and its square root is 0.5.
            f.Init(life, null, r, maxSize);
            // large waves grow flat, like a disc on the ground
            f.Flat = maxSize >= 12f;
        }

        // marks an imminent attack (visual-only): a flat ring on the ground with the damage radius,
        // growing and fading while the blow winds up. Transparent.
        public static void Ring(Vector3 center, float maxSize, Color color, float life)
        {
            // maxSize is the final horizontal scale; on Unity's unit-diameter sphere, that is the
            // ring's diameter.
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            go.transform.position = center;
            // Starts flattened. Because Flat is set, the Fader's first Update switches the Y scale
            // to 0.08.
            go.transform.localScale = new Vector3(0.5f, 0.05f, 0.5f);
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (Shader != null) r.material = new Material(Shader);
                // Unlike Shockwave, the caller's alpha is used as given and fades from there.
                r.material.color = color;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var f = go.AddComponent<Fader>();
            f.Init(life, null, r, maxSize);
            f.Flat = true;
        }

        /// <summary>Point too close to the camera: the caller hides the renderer.</summary>
        internal static bool NearCamera(Vector3 p, float dist)
        {
            // With no main camera the check reports false, so callers keep their renderers
            // visible.
            var cam = GameRefs.MainCamera;
            if (cam == null) return false;
            // with the camera in third person, its offset is added to the position
            return (cam.transform.position + (ThirdPersonCamera.Working ? ThirdPersonCamera.LastOffset : Vector3.zero) - p).sqrMagnitude < dist * dist;
        }

        /// <summary>
        /// A small droplet that flies with vel, optionally under gravity. Its Mover fades it out
        /// and destroys it after life seconds.
        /// </summary>
        public static void Blob(Vector3 pos, Vector3 vel, Color color, float life, bool gravity = true)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.transform.position = pos;
            // Each blob gets a random diameter between 0.12 and 0.25.
            go.transform.localScale = Vector3.one * Random.Range(0.12f, 0.25f);
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (Shader != null) r.material = new Material(Shader);
                r.material.color = color;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var m = go.AddComponent<Mover>();
            m.Init(vel, life, gravity, r);
        }

        /// <summary>
        /// The opposite of Shockwave: a flat disc that shrinks toward 0.2 while fading.
        /// </summary>
        public static void Implode(Vector3 center, float startSize, Color color, float life)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            go.transform.position = center;
            go.transform.localScale = new Vector3(startSize, 0.08f, startSize);
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (Shader != null) r.material = new Material(Shader);
                // The alpha is fixed at 0.25, whatever the colour's own alpha.
                r.material.color = new Color(color.r, color.g, color.b, 0.25f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var f = go.AddComponent<Fader>();
            // A negative maxSize tells Fader to shrink from startSize. Example: startSize 6 at k =
            // 0.5 gives lerp(6, 0.2, 0.25) = 4.55.
            f.Init(life, null, r, -startSize);
            f.Flat = true;
        }

        /// <summary>
        /// Moves its object with a fixed initial velocity, fades its alpha linearly and destroys
        /// the object after _life seconds.
        /// </summary>
        private class Mover : MonoBehaviour
        {
            private Vector3 _v;
            private float _life;
            private float _t;
            private bool _gravity;
            private Renderer _r;
            private Color _c;

            public void Init(Vector3 v, float life, bool gravity, Renderer r)
            {
                _v = v; _life = life; _gravity = gravity; _r = r;
                // Stores the starting colour so the fade scales its original alpha. If there is no
                // renderer, only movement and destruction run.
                if (_r != null) _c = _r.material.color;
            }

            private void Update()
            {
                _t += Time.deltaTime;
                // Gravity is applied before moving, the same way as Projectile.Step.
                if (_gravity) _v += Physics.gravity * Time.deltaTime;
                transform.position += _v * Time.deltaTime;
                // The blob is hidden while its centre is within 1.2 of the camera.
                if (_r != null) _r.enabled = !Effects.NearCamera(transform.position, 1.2f);
                // Alpha is the initial alpha × (1 − t/life). For example, halfway through it is
                // half the original alpha.
                if (_r != null) _r.material.color = new Color(_c.r, _c.g, _c.b, _c.a * (1f - _t / _life));
                if (_t >= _life) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Fades a LineRenderer or a Renderer to zero alpha over _life seconds, optionally resizing
        /// it, then destroys its object.
        /// </summary>
        private class Fader : MonoBehaviour
        {
            private float _life;
            private float _t;
            /// <summary>
            /// The sign chooses the mode: positive grows from 0.5 to this size, negative shrinks
            /// from its magnitude to 0.2, and zero only fades.
            /// </summary>
            private float _maxSize;
            private LineRenderer _lr;
            private Renderer _r;
            /// <summary>
            /// _c0 and _c1 are the captured start and end colours. With a Renderer, only _c0 is
            /// used.
            /// </summary>
            private Color _c0;
            private Color _c1;

            // flat (thin Y axis): only the horizontal radius grows in the same tick
            public bool Flat;

            public void Init(float life, LineRenderer lr, Renderer r, float maxSize = 0f)
            {
                _life = life; _lr = lr; _r = r; _maxSize = maxSize;
                if (_lr != null) { _c0 = _lr.startColor; _c1 = _lr.endColor; }
                // The shown callers pass either a line or a renderer, never both. The renderer's
                // colour is captured here so the fade keeps its RGB.
                if (_r != null) _c0 = _r.material.color;
            }

            private void Update()
            {
                _t += Time.deltaTime;
                // Normalised progress from 0 to 1. Clamping keeps the final frame at full fade
                // even if time overshoots.
                float k = Mathf.Clamp01(_t / _life);
                if (_lr != null)
                {
                    _lr.startColor = new Color(_c0.r, _c0.g, _c0.b, 1f - k);
                    _lr.endColor = new Color(_c1.r, _c1.g, _c1.b, 1f - k);
                }
                if (_r != null)
                {
                    if (_maxSize > 0f)
                    {
                        // The square-root ease covers half the growth by a quarter of the life.
                        float size = Mathf.Lerp(0.5f, _maxSize, Mathf.Sqrt(k));
                        transform.localScale = Flat ? new Vector3(size, 0.08f, size) : Vector3.one * size;
                        // Only spherical waves are hidden near the camera, using their current
                        // radius plus 0.5; flat discs stay visible.
                        if (!Flat) _r.enabled = !Effects.NearCamera(transform.position, size * 0.5f + 0.5f);
                    }
                    else if (_maxSize < 0f)
                    {
                        // The squared ease shrinks slowly at first and fast at the end.
                        float size = Mathf.Lerp(-_maxSize, 0.2f, k * k);
                        transform.localScale = Flat ? new Vector3(size, 0.08f, size) : Vector3.one * size;
                    }
                    _r.material.color = new Color(_c0.r, _c0.g, _c0.b, _c0.a * (1f - k));
                }
                // Destroys the object once life has elapsed. The last visible frame has alpha 0.
                if (_t >= _life) Destroy(gameObject);
            }
        }
    }

    /// <summary>Each monster's ability and its settings (cooldown, duration, colour and damage).</summary>
    internal static class Abilities
    {
        /// <summary>
        /// Tuning constants for the abilities. Within this document, only GasRadius (used for
        /// GasCloud's radius) and BalloonReplace (the BalloonMines cooldown) are read here.
        /// </summary>
        public const int ShotDamage = 60;
        public const int ThrowDamage = 40;
        public const int LeapDamage = 40;
        public const int LaserDamage = 50;
        public const float DamageTick = 0.5f;
        public const int RapidChargeDamage = 20;
        public const int FlyingChargeDamage = 10;
        public const float ChargeRadius = 2.2f;
        public const float RadarRange = 30f;
        public const int BombDamage = 50;
        public const int CloudDamage = 10;
        public const int PukeDamage = 10;
        public const int LevitateDamage = 30;
        public const int SlamDamage = 50;
        public const float BombRadius = 4f;
        public const float CloudRadius = 3f;
        public const float CloudTime = 5f;
        public const float PukeRange = 7f;
        public const float LevitateRange = 10f;
        public const float SlamRadius = 5f;

        public const float PullRange = 12f;

        /// <summary>
        /// Backing field for GambleTable. It stays null until the table is built while the catalog
        /// has entries.
        /// </summary>
        private static AbilityType[] _gambleTable;

        public const int DashDamage = 50;
        public const float DashWindup = 0.5f;
        public const float DashSpeed = 24f;
        public const float DashHitRadius = 1.8f;

        public const float TornadoSpeed = 2.2f;
        public const float TornadoCatchRange = 5f;
        public const float TornadoPullRange = 6f;
        public const float TornadoFlingSpeed = 18f;
        public const float TornadoTrapRange = 2.5f;
        public const int TornadoMaxItems = 10;
        public const float LaunchRange = 6f;
        public const float LaunchSpeed = 22f;
        public const int LaunchDamage = 25;
        public const float ImpulseRange = 9f;
        public const float ImpulseBlastSpeed = 15f;
        public const int ImpulseDamage = 40;
        public const int BalloonMax = 5;
        public const int BalloonDamage = 40;

        /// <summary>
        /// GasRadius is the full radius a GasCloud grows to in its first 0.8 s.
        /// </summary>
        public const int GasClouds = 5;       // 5 gas clouds at a time
        public const float GasTime = 10f;
        public const float GasRadius = 1.8f;
        public const float GasSpread = 4f;
        public const float BalloonRecharge = 40f;
        public const float BalloonReplace = 3f;
        public const float BashSpeed = 13f;
        public const float BashSteer = 160f;
        public const float BashTurnDrag = 0.006f;
        public const float BashTurnMinSpeed = 0.45f;
        public const float BashBounce = 0.2f;
        public const float BashBounceGap = 0.2f;
        public const float BashWallSlow = 0.6f;
        public const float BashHitRadius = 1.6f;
        public const float BashKnockback = 10f;
        public const int BashDamage = 15;
        public const float BashJump = 6.5f;
        public const float TranqTime = 5f;

        public const float BalloonHeight = 1.6f;
        public const float BalloonArmTime = 1f;
        public const float BalloonTriggerRange = 1.8f;
        public const float BalloonRadius = 2.5f;
        public const float LassoRange = 18f;
        public const float LassoSpeed = 35f;
        public const float LassoHitRadius = 1f;
        public const float LassoPullSpeed = 2.5f;
        public const float LassoStopDistance = 2f;
        public const float LassoMonsterSpeed = 0.3f;

        /// <summary>
        /// A null entry gives Sprint. A laser flag wins over the name lookup.
        /// </summary>
        public static AbilityType For(MonsterCatalog.Entry e)
        {
            if (e == null) return AbilityType.Sprint;
            if (e.HasLaser) return AbilityType.Laser;
            // The name is lowercased to match ByMonster's lowercase keys, so lookup ignores case.
            // Unknown names fall back to Sprint.
            return ByMonster.TryGetValue(e.Name.ToLowerInvariant(), out var a) ? a : AbilityType.Sprint;
        }

        /// <summary>
        /// Cooldown in seconds for each ability. Any ability without a case, None included, gets 5.
        /// </summary>
        public static float Cooldown(AbilityType a)
        {
            switch (a)
            {
                case AbilityType.Laser: return 40f;
                case AbilityType.Shot: return 15f;
                case AbilityType.Sprint: return 40f;
                case AbilityType.FlyingCharge: return 30f;
                case AbilityType.Bomb: return 40f;
                case AbilityType.Puke: return 30f;
                case AbilityType.Levitate: return 20f;
                case AbilityType.Slam: return 10f;
                case AbilityType.Pull: return 16f;
                case AbilityType.Gamble: return 30f;
                case AbilityType.FlyingGrab: return 30f;
                case AbilityType.ZeroGGrab: return 30f;
                case AbilityType.NoxiousGas: return 40f;
                case AbilityType.Swarm: return 70f;
                case AbilityType.Charge: return 30f;
                case AbilityType.Lunge: return 30f;
                case AbilityType.ItemThrow: return 6f;
                case AbilityType.Tornado: return 40f;
                case AbilityType.Launch: return 30f;
                case AbilityType.Impulse: return 30f;
                case AbilityType.Lasso: return 25f;
                // Balloon mines reuse the short BalloonReplace time instead of a fixed value.
                case AbilityType.BalloonMines: return BalloonReplace;
                case AbilityType.Leap: return 30f;
                case AbilityType.TumbleBash: return 30f;
                case AbilityType.Reveal: return 120f;
                case AbilityType.Throw: return 5f;
                case AbilityType.Shockwave: return 15f;
                default: return 5f;
            }
        }

        /// <summary>
        /// Active time in seconds. Abilities without a case return 0, which marks them as instant.
        /// </summary>
        public static float Duration(AbilityType a)
        {
            switch (a)
            {
                // Read from configuration at each call, so a changed setting applies to the next
                // use.
                case AbilityType.Laser: return Plugin.LaserDuration.Value;
                case AbilityType.Sprint: return 5f;
                case AbilityType.FlyingCharge: return 6f;
                case AbilityType.Puke: return 2.5f;
                case AbilityType.Levitate: return 1.6f;
                case AbilityType.Slam: return 0.6f;
                case AbilityType.Pull: return 3f;
                case AbilityType.FlyingGrab: return 8f;
                case AbilityType.Tornado: return 7f;
                case AbilityType.Lasso: return 5f;
                case AbilityType.TumbleBash: return 5f;
                case AbilityType.Impulse: return 1.2f;
                case AbilityType.ZeroGGrab: return 8f;
                case AbilityType.Leap: return 1.2f;
                case AbilityType.Reveal: return 2f;
                case AbilityType.Shockwave: return 2.5f;
                default: return 0f;
            }
        }

        /// <summary>
        /// The speed-boost charges. These are kept separate from the short dash abilities tested by
        /// IsDash.
        /// </summary>
        public static bool IsCharge(AbilityType a) => a == AbilityType.Sprint || a == AbilityType.FlyingCharge;
        /// <summary>
        /// Charge dashes for 0.6 s, and every other ability, even a non-dash, gets 0.35 s.
        /// </summary>
        public static float DashTime(AbilityType a) => a == AbilityType.Charge ? 0.6f : 0.35f;
        public static bool IsDash(AbilityType a) => a == AbilityType.Charge || a == AbilityType.Lunge;
        public static bool IsGrab(AbilityType a) => a == AbilityType.FlyingGrab || a == AbilityType.ZeroGGrab;
        // radius of the grab aura
        public static float GrabRadius(AbilityType a) => a == AbilityType.ZeroGGrab ? 6f : 4f;
        // who flies freely (no ground): Oogly and Spewer
        public static bool FreeFlight(string monster) { var m = (monster ?? "").ToLowerInvariant(); return m == "oogly" || m == "spewer"; }

        /// <summary>
        /// Only FlyingCharge gets the lower damage; any other ability returns RapidChargeDamage.
        /// </summary>
        public static int ChargeDamage(AbilityType a) =>
            a == AbilityType.FlyingCharge ? FlyingChargeDamage : RapidChargeDamage;
        /// <summary>
        /// The same multiplier for every ability; the argument does not change the result.
        /// </summary>
        public static float ChargeSpeed(AbilityType a) => 1.5f;

        public static string Name(AbilityType a) => L.AbilityName(a);

        public static string Description(AbilityType a) => L.AbilityDescription(a);

        // fixed colour per ability (hex)
        public static string Color(AbilityType a)
        {
            switch (a)
            {
                case AbilityType.Laser: return "#ff5a3c";
                case AbilityType.Shot: return "#ffd34d";
                case AbilityType.Sprint: return "#5ad1ff";
                case AbilityType.Leap: return "#9dff5a";
                case AbilityType.Reveal: return "#d68cff";
                case AbilityType.Throw: return "#ffb347";
                case AbilityType.Shockwave: return "#6f8cff";
                case AbilityType.FlyingCharge: return "#ff6fd0";
                case AbilityType.Bomb: return "#7dff3a";
                case AbilityType.Puke: return "#b5c93a";
                case AbilityType.Levitate: return "#c9a0ff";
                case AbilityType.Slam: return "#d08a4a";
                case AbilityType.Pull: return "#ff5f8f";
                case AbilityType.Gamble: return "#ffe14d";
                case AbilityType.FlyingGrab: return "#7dff5a";
                case AbilityType.ZeroGGrab: return "#9a6bff";
                case AbilityType.NoxiousGas: return "#e070c0";
                case AbilityType.Swarm: return "#5f6bff";
                case AbilityType.Charge: return "#9dff5a";
                case AbilityType.Lunge: return "#ffee44";
                case AbilityType.ItemThrow: return "#e0a030";
                case AbilityType.Tornado: return "#a8d8ff";
                case AbilityType.Launch: return "#ff8a3d";
                case AbilityType.Impulse: return "#c07a40";
                case AbilityType.Lasso: return "#ff7ac8";
                case AbilityType.BalloonMines: return "#ff5577";
                case AbilityType.TumbleBash: return "#c0504d";
                default: return "#a89a9c";
            }
        }

        public static Color UnityColor(AbilityType a)
        {
            // The result of TryParse is ignored. If a string ever failed to parse, the out colour
            // would be Unity's default (all zero, fully transparent).
            ColorUtility.TryParseHtmlString(Color(a), out var c);
            return c;
        }

        /// <summary>
        /// Keys must be lowercase to match the lookup in For. Several monsters share one ability.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, AbilityType> ByMonster =
            new System.Collections.Generic.Dictionary<string, AbilityType>
            {
                { "clown", AbilityType.Laser },
                { "huntsman", AbilityType.Shot },
                { "robe", AbilityType.Charge },
                { "reaper", AbilityType.Sprint },
                { "animal", AbilityType.Sprint },
                { "headman", AbilityType.Lunge },
                { "headgrab", AbilityType.Charge },
                { "upscream", AbilityType.Launch },
                { "snatcher", AbilityType.Lasso },
                { "chef", AbilityType.Lunge },
                { "tick", AbilityType.TumbleBash },
                { "apex predator", AbilityType.FlyingCharge },
                { "peeper", AbilityType.Reveal },
                { "mentalist", AbilityType.ZeroGGrab },
                { "loom", AbilityType.Reveal },
                { "oogly", AbilityType.FlyingGrab },
                { "elsa", AbilityType.Sprint },
                { "rugrat", AbilityType.ItemThrow },
                { "cleanup crew", AbilityType.Bomb },
                { "spewer", AbilityType.Puke },
                { "birthday boy", AbilityType.BalloonMines },
                { "bowtie", AbilityType.Tornado },
                { "trudge", AbilityType.Impulse },
                { "heart hugger", AbilityType.NoxiousGas },
                { "gnome", AbilityType.Swarm },
                { "banger", AbilityType.Swarm },
                { "gambit", AbilityType.Gamble },
                { "bella", AbilityType.Sprint },
                { "pony", AbilityType.Lasso },
            };

        // Gamble: the distinct abilities of the catalog's monsters, without None/Gamble/ItemThrow.
        // Cached only once the catalog has loaded
        public static AbilityType[] GambleTable
        {
            get
            {
                // Returns the cached table only after a build done while the catalog had entries.
                if (_gambleTable != null) return _gambleTable;

                var set = new System.Collections.Generic.HashSet<AbilityType>();
                // Each entry goes through For, so unknown names add Sprint and laser monsters add
                // Laser.
                foreach (var e in MonsterCatalog.Entries) set.Add(For(e));
                // empty catalog or a single ability: use all of ByMonster's
                if (set.Count <= 1)
                    foreach (var a in ByMonster.Values) set.Add(a);
                // Removed after the fallback merge too, so excluded abilities never re-enter from
                // ByMonster.
                set.Remove(AbilityType.None);
                set.Remove(AbilityType.Gamble);
                set.Remove(AbilityType.ItemThrow);
                // HashSet order is not defined, so callers should not rely on the order of the
                // array.
                var table = set.ToArray();
                // With an empty catalog the fallback table is returned uncached and rebuilt on the
                // next read, and the pool is logged only when it is cached.
                if (MonsterCatalog.Entries.Count > 0)
                {
                    _gambleTable = table;
                    Plugin.Log.LogInfo("[Gambit] pool: " + string.Join(", ", table.Select(x => x.ToString())));
                }
                return table;
            }
        }
    }

    // applies the voted level (PendingLevel) when the RunManager sets the run's level
    [HarmonyLib.HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    internal static class VotedLevelPatch
    {
        /// <summary>
        /// A Harmony postfix: it runs after the game's SetRunLevel and overrides the level it
        /// chose.
        /// </summary>
        private static void Postfix(RunManager __instance)
        {
            string id = HideAndSeekManager.PendingLevel;
            if (string.IsNullOrEmpty(id) || __instance == null) return;
            // The pending vote is cleared before the lookup, so it is used once even if no level
            // has that name.
            HideAndSeekManager.PendingLevel = null;
            // Matches the level object's name exactly and case-sensitively. A null levels list
            // simply yields no match.
            var match = __instance.levels?.FirstOrDefault(l => l != null && l.name == id);
            if (match == null) return;
            __instance.levelCurrent = match;
            Plugin.Log.LogInfo($"[AfterRound] voted level set: {match.name}");
        }
    }
}
