// Stand-in for Unity physics: colliders, raycasts and sphere casts, Rigidbody.
// Queries test a ray or swept sphere against each enabled collider's world axis-aligned bounds.
// Integration: each frame a non-kinematic body adds gravity (if useGravity), moves by its velocity and turns by
// its angular velocity; there is no collision response except that a falling body stops at y = 0 (the flat
// ground the game stand-in lays out, so players and items can stand).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        public Collider() { s_colliders.Add(this); }
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); s_colliders.Add(this); }
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_colliders.Remove(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        /// <summary>
        /// Both are read-only here, so every sphere collider is a 1-unit box at the origin. In
        /// Unity, center and radius can be set.
        /// </summary>
        public Vector3 center { get; }
        public float radius { get; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (2 * radius));
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override Bounds LocalBounds => new Bounds(center, new Vector3(2 * radius, Mathf.Max(height, 2 * radius), 2 * radius));
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        public Rigidbody() { s_bodies.Add(this); }
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); s_bodies.Add(this); }
        internal override void MarkDestroyed() { base.MarkDestroyed(); s_bodies.Remove(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool freezeRotation { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Always the transform position in this stub. In Unity it is the body's real centre of
        /// mass, which can be offset from it.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            // Velocity changes at once, with Force and Acceleration scaled by Time.deltaTime.
            // Unity applies added forces in its next physics step, using the fixed time step.
            velocity += mode switch
            {
                ForceMode.Force => force / mass * Time.deltaTime,
                ForceMode.Acceleration => force * Time.deltaTime,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }

        internal static void Integrate(float dt)
        {
            foreach (var rb in s_bodies.ToArray())
            {
                if (rb.m_destroyed || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
                var v = rb.velocity;
                if (rb.useGravity) v += Physics.gravity * dt;
                var t = rb.transform;
                var p = t.position + v * dt;
                if (p.y < 0 && t.position.y >= 0) { p.y = 0; if (v.y < 0) v.y = 0; }
                rb.velocity = v;
                t.position = p;
                var w = rb.freezeRotation ? Vector3.zero : rb.angularVelocity * (1f / (1f + 0.05f * dt));
                rb.angularVelocity = w;
                if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
            }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        /// <summary>
        /// Read-only here; in Unity, Physics.gravity can be set.
        /// </summary>
        public static Vector3 gravity { get; } = new Vector3(0, -9.81f, 0);
        internal static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        // Kept for the record only: there is no collision response to switch off.
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { s_ignored.Add((a, b)); s_ignored.Add((b, a)); } else { s_ignored.Remove((a, b)); s_ignored.Remove((b, a)); }
        }

        // A ray (radius 0) or swept sphere against the bounds grown by the radius. A shape starting inside is not hit, as in Unity.
        static bool HitBounds(Collider c, Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var b = c.bounds;
            b.Expand(2 * radius);
            dir = dir.normalized;
            if (b.Contains(origin) || !b.IntersectRay(new Ray(origin, dir), out float d) || d > maxDistance) return false;
            var p = origin + dir * d;
            var local = p - b.center; var n = Vector3.zero; float best = -1;
            for (int i = 0; i < 3; i++)
            {
                float f = b.extents[i] > 0 ? Mathf.Abs(local[i]) / b.extents[i] : 1;
                if (f > best) { best = f; n = Vector3.zero; n[i] = Mathf.Sign(local[i]); }
            }
            hit = new RaycastHit { m_Collider = c, distance = d, normal = n, point = p - n * radius };
            return true;
        }

        static RaycastHit[] Cast(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Collider.s_colliders.ToArray())
                if (c.enabled && !c.m_destroyed && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                    && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && HitBounds(c, origin, dir, radius, max, out var h))
                    hits.Add(h);
            // Hits come back sorted nearest first. Unity's RaycastAll returns them in no set
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        static bool First(RaycastHit[] hits, out RaycastHit hit) { hit = hits.Length > 0 ? hits[0] : default; return hits.Length > 0; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0, direction, maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, 0, direction, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0, direction, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);
    }
}
