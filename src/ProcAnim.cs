/*
 * Drives monster parts procedurally from text rules that Create resolves against the root's
 * transform hierarchy, logging and dropping rules whose parts are not found. Each Tick evaluates
 * every rule from travelled distance, walk phase, time, attack progress and special strength.
 * Contributions from several rules on the same part are summed or composed per part. The result is
 * written over a remembered rest pose, which is recaptured whenever the part no longer holds the
 * value Tick last wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace HideAndSeekMonster;

// Code-driven animation for monsters: named child bones get procedural motion around
// their rest pose, derived from movement and attack state.
// Per-monster rules: <spin|swing|idle|hunch|act|chomp|spec|hover|bounce|breathe> <part[*] or @root>:<axis x|y|z|X|Y|Z>[:amount[:phase]].
internal class ProcAnim
{
    /// <summary>
    /// A missing or unparsable amount stays 0, and every kind multiplies by Amount, so such a rule
    /// produces no motion.
    /// </summary>
    private class Rule
    {
        public string Kind;
        public List<Transform> Parts;
        public int Axis; // 0 x, 1 y, 2 z
        public bool ModelSpace; // axis given with capital X/Y/Z: rotate around the model's own axis
        public float Amount;
        /// <summary>
        /// Swing converts Phase from degrees, while idle, hover and breathe add it to their sine
        /// argument as radians.
        /// </summary>
        public float Phase;
    }

    private class State
    {
        /// <summary>
        /// Raw is the captured rest pose and Set is the value Tick last wrote, used to detect
        /// outside writes.
        /// </summary>
        public Quaternion RawRot, SetRot;
        public Vector3 RawPos, SetPos;
        public Vector3 RawScale, SetScale;
        public bool Init;
    }

    private readonly List<Rule> _rules = new();
    private readonly Dictionary<Transform, State> _state = new();
    /// <summary>
    /// Never reset; spin angles grow with it without bound.
    /// </summary>
    private float _dist;
    private float _walkPhase;
    private Transform _root;

    public bool Empty => _rules.Count == 0;

    public static ProcAnim Create(Transform root, IEnumerable<string> specs, string monster)
    {
        var anim = new ProcAnim { _root = root };
        var all = root.GetComponentsInChildren<Transform>(true);
        var ci = CultureInfo.InvariantCulture;
        var log = new List<string>();
        foreach (var spec in specs)
        {
            // Example: "swing Leg*:X:30:90" gives kind swing, parts whose names contain "leg",
            // model-space x axis, amount 30 and phase 90.
            var sp = spec.IndexOf(' ');
            if (sp < 0) continue;
            var args = spec[(sp + 1)..].Split(':');
            if (args.Length < 2) continue;
            var r = new Rule
            {
                Kind = spec[..sp].Trim().ToLowerInvariant(),
                Parts = Find(root, all, args[0].Trim())
            };
            var axis = args.Length > 1 ? args[1].Trim() : "x";
            r.ModelSpace = axis.Length > 0 && char.IsUpper(axis[0]);
            var a = axis.ToLowerInvariant();
            // Any axis letter other than y or z, including an empty one, means x.
            r.Axis = a == "y" ? 1 : a == "z" ? 2 : 0;
            if (args.Length > 2) float.TryParse(args[2].Trim(), NumberStyles.Float, ci, out r.Amount);
            if (args.Length > 3) float.TryParse(args[3].Trim(), NumberStyles.Float, ci, out r.Phase);
            // The kind is not validated; an unknown kind still gets added and yields an identity
            // rotation.
            if (r.Parts.Count == 0) log.Add($"{args[0].Trim()} (not found)");
            else
            {
                log.Add($"{r.Kind} {args[0].Trim()} x{r.Parts.Count}");
                anim._rules.Add(r);
            }
        }
        Plugin.Log.LogInfo($"[Anim] '{monster}' procedural: " + string.Join(", ", log));
        return anim;
    }

    private static List<Transform> Find(Transform root, Transform[] all, string name)
    {
        // Outside "@root", the root itself is never matched.
        if (name == "@root") return new List<Transform> { root }; // controller object: drives the whole rig
        // A trailing * matches names containing the text; otherwise the whole trimmed name must
        // match. Both are case-insensitive, and every matching transform is driven.
        var contains = name.EndsWith("*");
        var n = name.TrimEnd('*').Trim().ToLowerInvariant();
        return all.Where(t => t != root && (contains
            ? t.name.ToLowerInvariant().Contains(n)
            : t.name.Trim().ToLowerInvariant() == n)).ToList();
    }

    private static Vector3 Axis(int a) => a == 2 ? Vector3.forward : a == 1 ? Vector3.up : Vector3.right;

    public void Tick(float dt, float speed, float attack, float special, float specialTime)
    {
        // Example: speed 1.25 gives walk 0.5, and any speed of 2.5 or more gives 1.
        var walk = Mathf.Clamp01(speed / 2.5f);
        _dist += speed * dt;
        _walkPhase += speed * dt * 3.2f;
        float t = Time.time;
        // Sum per part
        var rots = new Dictionary<Transform, Quaternion>();
        var poss = new Dictionary<Transform, Vector3>();
        var scales = new Dictionary<Transform, float>();
        var modelRots = new Dictionary<Transform, Quaternion>();
        foreach (var r in _rules)
        {
            float v = 0f;
            bool pos = false, sc = false;
            switch (r.Kind)
            {
                // Amount is degrees per unit of distance travelled.
                case "spin": v = _dist * r.Amount; break;
                case "swing": v = Mathf.Sin(_walkPhase + r.Phase * Mathf.Deg2Rad) * r.Amount * walk; break;
                case "idle": v = Mathf.Sin(t * 2f + r.Phase) * r.Amount; break;
                case "hunch": v = r.Amount * walk; break;
                // A negative attack means no attack. At 0.5 the part reaches full Amount, and at 0
                // and 1 it is at rest.
                case "act": v = attack >= 0f ? Mathf.Sin(attack * Mathf.PI) * r.Amount : 0f; break;
                // During an attack, |sin(2πa)| closes twice per unit of attack, peaking at 0.25
                // and 0.75. Otherwise a positive special chomps with a 0.4s period, scaled by
                // special.
                case "chomp": v = attack >= 0f ? Mathf.Abs(Mathf.Sin(attack * Mathf.PI * 2f)) * r.Amount
                    : special > 0f ? Mathf.Abs(Mathf.Sin(specialTime * Mathf.PI * 2.5f)) * r.Amount * special : 0f; break;
                case "spec": v = special * r.Amount; break;
                case "hover": v = Mathf.Sin(t * 1.6f + r.Phase) * r.Amount; pos = true; break;
                case "bounce": v = Mathf.Abs(Mathf.Sin(_walkPhase)) * r.Amount * walk; pos = true; break;
                // The factor 1+v scales all three local axes, so the axis argument has no effect
                // here.
                case "breathe": v = Mathf.Sin(t * 2f + r.Phase) * r.Amount; sc = true; break;
            }
            foreach (var p in r.Parts)
            {
                if (p == null) continue;
                // Position offsets add and scale factors multiply. Model-space angles compose on
                // the left about the root's world axis, and local angles compose on the right
                // about the part's own axis.
                if (pos) poss[p] = (poss.TryGetValue(p, out var x) ? x : Vector3.zero) + Axis(r.Axis) * v;
                else if (sc) scales[p] = (scales.TryGetValue(p, out var s) ? s : 1f) * (1f + v);
                else if (r.ModelSpace) modelRots[p] = Quaternion.AngleAxis(v, _root.rotation * Axis(r.Axis)) * (modelRots.TryGetValue(p, out var m) ? m : Quaternion.identity);
                else rots[p] = (rots.TryGetValue(p, out var q) ? q : Quaternion.identity) * Quaternion.AngleAxis(v, Axis(r.Axis));
            }
        }
        // Re-derive every part from its own rest pose each frame, re-basing only when
        // something else wrote over it.
        foreach (var r in _rules)
            foreach (var p in r.Parts)
            {
                if (p == null) continue;
                // Unity's == on Quaternion and Vector3 is approximate, so only a real outside
                // change, such as an animator write, re-bases the rest pose.
                if (!_state.TryGetValue(p, out var s)) _state[p] = s = new State();
                if (!s.Init || p.localRotation != s.SetRot) s.RawRot = p.localRotation;
                if (!s.Init || p.localPosition != s.SetPos) s.RawPos = p.localPosition;
                if (!s.Init || p.localScale != s.SetScale) s.RawScale = p.localScale;
                s.Init = true;
                // Local rotations apply on the right, so they turn about the part's own axes after
                // its rest orientation.
                var rot = s.RawRot * (rots.TryGetValue(p, out var r2) ? r2 : Quaternion.identity);
                if (modelRots.TryGetValue(p, out var sp))
                {
                    // convert the world axis-angle with the parent's rotation (proper conjugation,
                    // not the parent space of the accumulated rotation)
                    var parent = p.parent != null ? p.parent.rotation : Quaternion.identity;
                    // Conjugating by the parent rotation re-expresses the world-space rotation in
                    // the parent's space, so it can be applied in front of the local rotation.
                    rot = Quaternion.Inverse(parent) * sp * parent * rot;
                }
                // Storing Set values lets the next frame detect outside writes. A part listed
                // under several rules is rewritten once per rule here with identical results,
                // since its Set values still match.
                p.localRotation = s.SetRot = rot;
                p.localPosition = s.SetPos = s.RawPos + (poss.TryGetValue(p, out var v) ? v : Vector3.zero);
                p.localScale = s.SetScale = s.RawScale * (scales.TryGetValue(p, out var k) ? k : 1f);
            }
    }
}
