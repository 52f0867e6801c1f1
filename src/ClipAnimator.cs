/*
 * Replaces a monster's Unity Animator with a sampler that poses the skeleton straight from its
 * controller's clips each frame. TryCreate filters the clips and requires an idle or walk track.
 * The constructor then parses every role, and TakeOver disables the Animator, applies a start pose
 * and records every transform and renderer as the base pose. Each Tick chooses a track in this
 * order: a preview, then an action, then locomotion picked from speed, grounding and vertical
 * velocity. It advances the step clock, restores the base pose, samples the clip, and blends from
 * a frozen earlier pose after a track change. Later passes hide renderers, hold bone scales, pin
 * root children and damp named bone heights, and Release turns the Animator back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Plays and blends named animation clips from a monster's animator controller.
    ///
    /// <para>Each role (idle, walk, jump, attack, pickup, ...) is parsed from the profile into a track. The track that
    /// fits the current movement is sampled on the whole skeleton every frame, blended with the previous pose
    /// when the track changes. The game's animator is switched off instead of deleted,
    /// so releasing it gives the body back to the game's own animation.</para>
    /// </summary>
    internal class ClipAnimator
    {
        /// <summary>
        /// Maps a role name to its parsed track; Rebuild fills it, and roles that have no spec or
        /// fail to parse get no entry.
        /// </summary>
        readonly Dictionary<string, AnimProfiles.Track> _tracks = new Dictionary<string, AnimProfiles.Track>();
        readonly GameObject _root;
        readonly Animator _anim;
        public readonly List<AnimationClip> Clips;
        readonly AnimProfiles.Profile _profile;
        readonly string _monster;

        /// <summary>
        /// Base pose snapshot taken in TakeOver, with arrays indexed like _bones and _rends;
        /// RestoreBase writes it back before every sample so channels a clip leaves untouched do
        /// not keep another clip's values.
        /// </summary>
        Transform[] _bones;
        Vector3[] _bPos, _bScale;
        Quaternion[] _bRot;
        bool[] _bActive;
        Renderer[] _rends;
        bool[] _rOn;
        readonly HashSet<Renderer> _keepOff = new HashSet<Renderer>();
        int[] _keepScale = new int[0];
        /// <summary>
        /// Scratch buffer for the previous pose, captured each frame while a fade runs.
        /// </summary>
        Vector3[] _fPos, _fScale;
        Quaternion[] _fRot;
        /// <summary>
        /// Clip and time of the last pose sampled outside a fade; a new fade blends out of this
        /// frozen pose.
        /// </summary>
        AnimationClip _lastClip;
        float _lastTime;
        /// <summary>
        /// 1 means no blend; Start sets it to 0, and Tick raises it to 1 over 0.15 s.
        /// </summary>
        float _fade = 1f;
        /// <summary>
        /// Frame of the last PlayAction call, used to drop repeated attack requests within one
        /// frame.
        /// </summary>
        int _actionFrame = -1;

        AnimProfiles.Track _cur;
        /// <summary>
        /// Playback position: index into _cur.Steps, seconds into that step, and whether a
        /// non-looping track has reached its end.
        /// </summary>
        int _step;
        float _t;
        bool _finished;
        AnimProfiles.Track _action;   // a role played over the body (attack, ...)
        float _actionUntil;
        AnimProfiles.Track _preview; // a track being tried out; time-capped
        float _previewUntil;
        /// <summary>
        /// Indices of bones whose height is damped, and their filtered heights, which start at the
        /// base pose heights.
        /// </summary>
        int[] _smooth = new int[0];
        float[] _smoothY = new float[0];

        public bool Charging;               // play charge, falling back to run
        public bool Carrying;               // holding someone: pickup/throw transitions and the carry locomotion
        bool _wasCarrying;
        bool _walking;                      // Schmitt state of the 'walk' locomotion band
        public bool ActionPlaying { get { return _action != null; } }

        /// <summary>
        /// Clips and _profile must be assigned before Rebuild parses them; TryCreate calls TakeOver
        /// afterwards, and Tick depends on the arrays that TakeOver fills.
        /// </summary>
        ClipAnimator(Animator anim, List<AnimationClip> clips, AnimProfiles.Profile profile, string monster)
        {
            _anim = anim;
            _root = anim.gameObject;
            Clips = clips;
            _profile = profile;
            _monster = monster;
            Rebuild();
        }

        /// <summary>A clip player, or null when the game's own animation stays in place
        /// (profiles without clips, clip sets without idle or walk).</summary>
        public static ClipAnimator TryCreate(Animator anim, string monster, AnimProfiles.Profile profile)
        {
            if (anim == null || anim.runtimeAnimatorController == null || profile.NoClips) return null;
            try
            {
                // Keeps non-legacy clips longer than 0.01 s and, for clips that share a name, only
                // the first.
                var clips = anim.runtimeAnimatorController.animationClips
                    .Where(c => c != null && !c.legacy && c.length > 0.01f)
                    .GroupBy(c => c.name).Select(g => g.First()).ToList();
                if (clips.Count == 0) return null;

                string spText;
                // Idle and walk are parsed here only to test whether either one resolves; the
                // constructor parses all tracks again.
                var idle = AnimProfiles.Parse("idle", profile.Specs.TryGetValue("idle", out spText) ? spText : null, clips);
                string walkText;
                var walk = AnimProfiles.Parse("walk", profile.Specs.TryGetValue("walk", out walkText) ? walkText : null, clips);
                if (idle == null && walk == null)
                {
                    Plugin.Log.LogInfo($"[Anim] '{monster}': no idle/walk clip – keeping the game's animator");
                    return null;
                }
                var cp = new ClipAnimator(anim, clips, profile, monster);
                cp.TakeOver();
                return cp;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Anim] '{monster}': clip player failed ({e.Message}) – keeping the game's animator");
                // TakeOver may already have disabled the Animator before the exception, so it is
                // switched back on.
                if (anim != null) anim.enabled = true;
                return null;
            }
        }

        void TakeOver()
        {
            _anim.enabled = false;

            AnimationClip basePose = null;

            // With several start candidates, the tallest resulting pose decides the base pose restored every frame.
            string initText;
            // '|' separates start candidates and '>' separates clips that are applied in order,
            // each at its last frame.
            var starts = (_profile.Specs.TryGetValue("init", out initText) ? initText : "spawn !despawn").Split('|');
            var prefer = starts[0];
            if (starts.Length > 1)
            {
                // Every measured height beats -1, so at least one candidate is always chosen; on
                // equal heights the earlier candidate wins.
                float best = -1;
                var ts = _root.GetComponentsInChildren<Transform>(true);
                var sPos = ts.Select(t => t.localPosition).ToArray();
                var sRot = ts.Select(t => t.localRotation).ToArray();
                var sScale = ts.Select(t => t.localScale).ToArray();
                var sActive = ts.Select(t => t.gameObject.activeSelf).ToArray();
                var rs0 = _root.GetComponentsInChildren<Renderer>(true);
                var rOn0 = rs0.Select(r => r.enabled).ToArray();
                // Puts back the hierarchy captured above so that each candidate is measured from
                // the same pose instead of on top of the previous one.
                void Reset()
                {
                    for (int k = 0; k < ts.Length; k++)
                    {
                        ts[k].localPosition = sPos[k]; ts[k].localRotation = sRot[k]; ts[k].localScale = sScale[k];
                        if (ts[k].gameObject.activeSelf != sActive[k]) ts[k].gameObject.SetActive(sActive[k]);
                    }
                    for (int k = 0; k < rs0.Length; k++) rs0[k].enabled = rOn0[k];
                }
                foreach (var cand in starts)
                {
                    Reset();
                    foreach (var part in cand.Split('>'))
                    {
                        var fc = AnimProfiles.FindClip(part, Clips);
                        if (fc != null) fc.SampleAnimation(_root, fc.length);
                    }
                    var h = Height();
                    Plugin.Log.LogInfo($"[Anim] '{_monster}' start '{cand.Trim()}': {h:0.0} m");
                    if (h > best) { best = h; prefer = cand; }
                }
                // Clears the last candidate tried before the chosen one is applied below.
                Reset();
            }
            // basePose ends up as the last clip found and is used only for the log line.
            foreach (var part in prefer.Split('>'))
            {
                var c = AnimProfiles.FindClip(part, Clips);
                if (c == null) continue;
                c.SampleAnimation(_root, c.length);
                basePose = c;
            }
            string idleText;
            var idle = AnimProfiles.Parse("idle", _profile.Specs.TryGetValue("idle", out idleText) ? idleText : null, Clips);
            // The first idle step is sampled at its start fraction over the start pose, so the
            // snapshot below also holds idle's channels.
            if (idle != null)
            {
                var s0 = idle.Steps[0];
                s0.Clip.SampleAnimation(_root, s0.A * s0.Clip.length);
            }

            // The model's renderers, without particles. With none of them visible at all, every one is switched on.
            _rends = _root.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer)).ToArray();
            if (!_rends.Any(r => r.enabled && r.gameObject.activeInHierarchy))
            {
                foreach (var r in _rends) { r.enabled = true; r.gameObject.SetActive(true); }
            }

            // Taken with inactive children included, so the root itself and any hidden parts are
            // also restored every frame.
            _bones = _root.GetComponentsInChildren<Transform>(true);
            int n = _bones.Length;
            _bPos = new Vector3[n]; _bScale = new Vector3[n]; _bRot = new Quaternion[n]; _bActive = new bool[n];
            _fPos = new Vector3[n]; _fScale = new Vector3[n]; _fRot = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                var t = _bones[i];
                _bPos[i] = t.localPosition; _bRot[i] = t.localRotation; _bScale[i] = t.localScale; _bActive[i] = t.gameObject.activeSelf;
            }
            _rOn = _rends.Select(r => r.enabled).ToArray();

            var ks = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var nm = _bones[i].name.Trim().ToLowerInvariant();
                // A keyword with a leading or trailing '*' matches any bone name that contains it,
                // otherwise the whole name must match; both sides are trimmed and compared in
                // lower case, so "*wing" matches "LeftWing_01".
                foreach (var kw0 in _profile.KeepScale)
                {
                    var kw = kw0.Trim('*').Trim().ToLowerInvariant();
                    if (kw0.StartsWith("*") || kw0.EndsWith("*") ? nm.Contains(kw) : nm == kw) { ks.Add(i); break; }
                }
            }
            _keepScale = ks.ToArray();

            var sm = new List<int>();
            for (int i = 0; i < n; i++)
                if (_profile.Smooth.Any(k => _bones[i].name.Trim().Equals(k.Trim(), StringComparison.OrdinalIgnoreCase))) sm.Add(i);
            _smooth = sm.ToArray();
            _smoothY = _smooth.Select(i => _bPos[i].y).ToArray();

            if (_keepScale.Length > 0) Plugin.Log.LogInfo($"[Anim] '{_monster}': {_keepScale.Length} part(s) keep their size");
            Plugin.Log.LogInfo($"[Anim] '{_monster}': base pose from '{(basePose != null ? basePose.name : "current")}', {n} bones, {_rOn.Count(x => x)}/{_rends.Length} renderers on");
        }

        /// <summary>
        /// Nulls are skipped. Clearing the base flag stops RestoreBase from enabling these
        /// renderers again; Tick also forces every one of them off after sampling, including ones
        /// not in _rends.
        /// </summary>
        public void KeepOff(IEnumerable<Renderer> rs)
        {
            foreach (var r in rs) if (r != null) _keepOff.Add(r);
            for (int i = 0; i < _rends.Length; i++) if (_keepOff.Contains(_rends[i])) _rOn[i] = false;
        }

        /// <summary>
        /// Transforms and renderers destroyed since the snapshot are skipped, and SetActive is
        /// called only when the state differs.
        /// </summary>
        void RestoreBase()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                var t = _bones[i]; if (t == null) continue;
                t.localPosition = _bPos[i]; t.localRotation = _bRot[i]; t.localScale = _bScale[i];
                if (t.gameObject.activeSelf != _bActive[i]) t.gameObject.SetActive(_bActive[i]);
            }
            for (int i = 0; i < _rends.Length; i++)
                if (_rends[i] != null) _rends[i].enabled = _rOn[i];
        }

        /// <summary>
        /// Returns the world-space height of the bounding box around enabled, non-particle
        /// renderers on active objects, ignoring any whose bounds diagonal reaches 15; returns 0 if
        /// none qualify.
        /// </summary>
        float Height()
        {
            var rs = _root.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer) && r.bounds.size.magnitude < 15f).ToArray();
            if (rs.Length == 0) return 0;
            var b = rs[0].bounds; foreach (var r in rs) b.Encapsulate(r.bounds); return b.size.y;
        }

        /// <summary>
        /// Only re-enables the Animator; the bones keep the last sampled pose until the Animator
        /// next updates them.
        /// </summary>
        public void Release()
        {
            if (_anim != null) _anim.enabled = true;
        }

        public void Rebuild()
        {
            _tracks.Clear();
            var sum = new List<string>();
            foreach (var r in AnimProfiles.Roles)
            {
                if (_profile.Specs.TryGetValue(r, out var spec))
                {
                    var t = AnimProfiles.Parse(r, spec, Clips);
                    if (t != null)
                    {
                        _tracks[r] = t;
                        sum.Add(r + "=" + string.Join(" > ", t.Steps.Select(s => s.Clip.name + (s.A > 0 || s.B < 1 ? $"@{s.A:0.##}-{s.B:0.##}" : ""))) + (t.Loop ? "~" : ""));
                    }
                }
            }
            // Clearing _cur makes the next Tick start its chosen track without a fade, since Start
            // fades only out of an existing track.
            _cur = null;
            Plugin.Log.LogInfo($"[Anim] '{_monster}' clip player: {string.Join("; ", sum)}");
        }

        public bool Has(string role) => _tracks.ContainsKey(role);
        /// <summary>
        /// Reports the preview first, then the action, then the current track, and "-" when nothing
        /// is playing.
        /// </summary>
        public string Current => _preview != null ? "preview" : (_action != null ? _action.Role : (_cur != null ? _cur.Role : "-"));

        public AnimProfiles.Track TrackOf(string role) { AnimProfiles.Track t; return _tracks.TryGetValue(role, out t) ? t : null; }

        /// <summary>Plays a role over the body pose (pickup, attack, ...).
        /// Further attack requests in the same frame leave the running one as it is.</summary>
        public bool PlayAction(string role, float duration = 0)
        {
            if (!_tracks.TryGetValue(role, out var t)) return false;
            // Returning true keeps the running attack and its timing unchanged.
            if (role == "attack" && _actionFrame == Time.frameCount && _action != null) return true;
            _action = t; _actionFrame = Time.frameCount;
            // A looping action with no duration runs for the sum of its step lengths, with each
            // infinite step counted as 1 s; steps of 0.4 s and infinity give 1.4 s.
            if (t.Loop && duration <= 0) duration = t.Steps.Sum(x => float.IsInfinity(x.Seconds) ? 1 : x.Seconds);
            _actionUntil = t.Loop ? Time.time + duration : float.PositiveInfinity; // non-looping actions end at the end of the track
            Start(t);
            return true;
        }

        /// <summary>
        /// The preview is capped at 6 s; passing null only clears it, so locomotion takes over on
        /// the next Tick.
        /// </summary>
        public void Preview(AnimProfiles.Track t)
        {
            _preview = t;
            _previewUntil = Time.time + 6f;
            if (t != null) Start(t);
        }

        void Start(AnimProfiles.Track t)
        {
            // Switching tracks fades from the previous pose; restarting the same track only resets
            // its clock.
            if (_cur != null && !ReferenceEquals(_cur, t)) _fade = 0f;
            _cur = t; _step = 0; _t = 0; _finished = false;
        }

        /// <summary>Plays the track that fits what the monster is currently doing.</summary>
        public void Tick(float dt, float speed, bool grounded, float vy)
        {
            if (_root == null) return;
            // A change in Carrying fires a single pickup or throw action; if that role has no
            // track, nothing is played.
            if (Carrying != _wasCarrying)
            {
                _wasCarrying = Carrying;
                PlayAction(Carrying ? "pickup" : "throw");
            }
            // A preview ends once another track has replaced it, once it finishes, or after its
            // time cap.
            if (_preview != null && (!ReferenceEquals(_cur, _preview) || _finished || Time.time > _previewUntil)) _preview = null;

            if (_action != null && (!ReferenceEquals(_cur, _action) || (_finished && !_action.Loop) || Time.time >= _actionUntil))
                _action = null; // non-looping actions end when they run out, looping ones when their time is up

            float rate = 1f;
            // Locomotion priority: charge, then jump when airborne and rising above 0.8, then fall
            // when dropping below -1.5, then run, walk and idle; the 'c-' carry variants fall back
            // to the plain roles.
            if (_preview == null && _action == null)
            {
                string p = Carrying ? "c-" : "";
                AnimProfiles.Track want = null;
                if (Charging) want = TrackOf("charge") ?? TrackOf("run");
                if (want == null && !grounded && vy > 0.8f) want = TrackOf(p + "jump") ?? TrackOf("jump");
                if (want == null && !grounded && vy < -1.5f) want = TrackOf(p + "fall") ?? TrackOf("fall");
                if (want == null && speed > 4.5f && !Carrying && Has("run"))
                {
                    want = TrackOf("run");
                    // Run speed scales playback rate: speed 9 gives 1.5, and speed 12 would give 2
                    // but is clamped to 1.6.
                    rate = Mathf.Clamp(speed / 6f, 0.8f, 1.6f);
                }
                _walking = _walking ? speed > 0.15f : speed > 0.6f; // hysteresis between standing and walking
                if (want == null && _walking)
                {
                    want = TrackOf(p + "walk") ?? TrackOf("walk") ?? TrackOf("run");
                    // Walk rate example: speed 1.5 gives 0.5, clamped up to 0.6.
                    rate = Mathf.Clamp(speed / 3f, 0.6f, 1.8f);
                }
                if (want == null) want = TrackOf(p + "idle") ?? TrackOf("idle") ?? TrackOf("walk");
                if (want != null && !ReferenceEquals(want, _cur)) Start(want);
                if (ReferenceEquals(want, TrackOf("charge"))) rate = 1f; // charge plays at its own speed
            }
            // With no track at all, the pose is left exactly as it is.
            if (_cur == null) return;

            var s = _cur.Steps[Mathf.Clamp(_step, 0, _cur.Steps.Count - 1)];
            if (!_finished)
            {
                _t += dt * rate;
                // Leftover time carries into the next step. The last step wraps for looping and
                // locomotion tracks, and a near-zero step length breaks out so the loop cannot run
                // forever. Other tracks stop on their last frame. An infinite step never advances.
                while (_t >= s.Seconds)
                {
                    if (_step < _cur.Steps.Count - 1) { _t -= s.Seconds; _step++; s = _cur.Steps[_step]; }
                    else
                    {
                        if (_cur.Loop || IsLoco(_cur)) { _t -= s.Seconds; if (s.Seconds <= 0.0001f) break; }
                        else { _t = s.Seconds; _finished = true; break; }
                    }
                }
            }
            // An infinite step holds at its start fraction A.
            float frac = float.IsInfinity(s.Seconds) ? 0f : Mathf.Clamp01(_t / s.Seconds);
            // Maps progress onto the step's clip range: with A 0.2, B 0.6, frac 0.5 and a 2 s
            // clip, the sample is taken at (0.2 + 0.4 × 0.5) × 2 = 0.8 s.
            float sampleTime = (s.A + (s.B - s.A) * frac) * s.Clip.length;

            // while fading, capture the previous pose, then blend it into the new one
            bool blend = _fade < 1f && _lastClip != null;
            // The old pose is rebuilt from the base pose and the frozen clip time; at dt 0.05 the
            // fade completes in 3 frames.
            if (blend)
            {
                RestoreBase();
                _lastClip.SampleAnimation(_root, _lastTime);
                for (int i = 0; i < _bones.Length; i++)
                {
                    var t = _bones[i]; if (t == null) continue;
                    _fPos[i] = t.localPosition; _fRot[i] = t.localRotation; _fScale[i] = t.localScale;
                }
                _fade = Mathf.Min(1f, _fade + dt / 0.15f);
            }

            // Restoring again keeps the old clip's channels from leaking into the new sample.
            RestoreBase();
            s.Clip.SampleAnimation(_root, sampleTime);

            // hidden parts after sampling: an animation may switch a part back on
            foreach (var r in _keepOff) if (r != null) r.enabled = false;

            // Applied before the blend as well as after it, so the captured scales and the new
            // pose agree on these bones.
            foreach (var i in _keepScale) if (_bones[i] != null) _bones[i].localScale = _bScale[i];

            if (blend)
            {
                // SmoothStep eases the weight in and out, so the blend starts and ends without a
                // sudden jump.
                float w = Mathf.SmoothStep(0, 1, _fade);
                for (int i = 0; i < _bones.Length; i++)
                {
                    var t = _bones[i]; if (t == null) continue;
                    t.localPosition = Vector3.LerpUnclamped(_fPos[i], t.localPosition, w);
                    t.localRotation = Quaternion.SlerpUnclamped(_fRot[i], t.localRotation, w);
                    t.localScale = Vector3.LerpUnclamped(_fScale[i], t.localScale, w);
                }
            }
            else { _lastClip = s.Clip; _lastTime = sampleTime; }

            // The source pose is updated only when a fade completes; if the track changes again
            // mid-fade, the blend still starts from the older frozen pose.
            if (blend && _fade >= 1f) { _lastClip = s.Clip; _lastTime = sampleTime; }

            // re-apply parts the profile keeps at their proportions, after the blend (fading poses can shrink them)
            foreach (var i in _keepScale) if (_bones[i] != null) _bones[i].localScale = _bScale[i];

            // Pins the direct children of the root so that clips cannot move the body away from
            // its position.
            if (_profile.LockRoot)
            {
                // direct children of the root stay at their base position
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null && _bones[i].parent == _root.transform) _bones[i].localPosition = _bPos[i];
            }

            // damp the named bones' heights without touching their horizontal motion
            float k = 1f - Mathf.Exp(-dt / 0.35f);
            // k comes from exponential smoothing with a time constant of 0.35 s: at dt 0.035 it is
            // about 0.095, so each frame moves roughly a tenth of the way toward the sampled
            // height.
            for (int i = 0; i < _smooth.Length; i++)
            {
                var tr = _bones[_smooth[i]]; if (tr == null) continue;
                var p = tr.localPosition;
                // A zero or negative dt snaps the filter to the sampled height.
                _smoothY[i] = dt <= 0 ? p.y : Mathf.Lerp(_smoothY[i], p.y, k);
                tr.localPosition = new Vector3(p.x, _smoothY[i], p.z);
            }
        }

        /// <summary>
        /// These roles wrap their last step in Tick even when their track is not marked as looping.
        /// </summary>
        static bool IsLoco(AnimProfiles.Track t) => t.Role == "idle" || t.Role == "walk" || t.Role == "run" || t.Role == "c-idle" || t.Role == "c-walk";

        public void Destroy()
        {
        }
    }
}
