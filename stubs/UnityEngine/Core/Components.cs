// Stand-in for Unity's rendering, camera, light, animation and audio components: they keep their state; Camera projects for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Renderer : Component
    {
        internal Material m_material;
        bool m_instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        // Like Unity: the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!m_instanced && m_material != null) m_material = new Material(m_material) { name = m_material.name + " (Instance)" };
                m_instanced = true;
                return m_material;
            }
            set { m_material = value; m_instanced = true; }
        }
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); m_instanced = false; }
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => WorldBounds(transform, LocalBounds);

        internal static Bounds WorldBounds(Transform t, Bounds lb)
        {
            var b = new Bounds(t.TransformPoint(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => m_positions[index] = p;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); m_positions = (Vector3[])m_positions.Clone(); }
        internal override Bounds LocalBounds
        {
            get
            {
                if (m_positions.Length == 0) return default;
                var ps = useWorldSpace ? m_positions.Select(transform.InverseTransformPoint).ToArray() : m_positions;
                var b = new Bounds(ps[0], Vector3.zero);
                foreach (var p in ps) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class LODGroup : Component { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unlike Unity, where a camera's fieldOfView can be set, this stub has no setter, so the
        /// projection below always uses 60 degrees.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public delegate void CameraCallback(Camera cam);
        // Called around each camera's render, which the loop does between LateUpdate and OnGUI.
        public static CameraCallback onPreCull, onPostRender;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        // Perspective projection on the Screen size; z is the depth along the camera's forward.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = 1f / System.MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            float z = Mathf.Abs(v.z) < 1e-6f ? 1e-6f : v.z;
            return new Vector3((0.5f + 0.5f * v.x * f / aspect / z) * Screen.width, (0.5f + 0.5f * v.y * f / z) * Screen.height, v.z);
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop;
        /// <summary>
        /// Empty here: Unity poses the given object's transforms from the clip at that time, but
        /// this stub leaves every object unchanged.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; }
        public AnimatorControllerParameterType type { get; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        internal Dictionary<int, object> m_values = new Dictionary<int, object>();
        internal float m_time;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.m_parameters.ToArray() ?? new AnimatorControllerParameter[0];
        internal override void ResetForClone(GameObject go) { base.ResetForClone(go); m_values = new Dictionary<int, object>(); }
        /// <summary>
        /// Unlike Unity's Animator.Update, which evaluates states and writes animated values, this
        /// only advances m_time; no state machine or clip is evaluated.
        /// </summary>
        public void Update(float deltaTime) => m_time += deltaTime * speed;
        public void Rebind() { m_time = 0; m_values.Clear(); }
        public void SetBool(int id, bool v) => m_values[id] = v;
        public void SetFloat(int id, float v) => m_values[id] = v;
        public void SetTrigger(int id) => m_values[id] = true;
        /// <summary>
        /// This hash is not Unity's, so ids hard-coded from real Unity hashes will not match the
        /// ids this returns for the same names.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 17; foreach (var c in name) h = h * 31 + c; return h; } }
    }

    public class AnimationState
    {
        public AnimationClip clip { get; internal set; }
    }

    // Legacy animation component: enumerating it gives one state per clip.
    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        /// <summary>
        /// The getter has no setter here, so clip stays null and enumeration is always empty; Unity
        /// lets Animation.clip be assigned.
        /// </summary>
        public AnimationClip clip { get; }
        public System.Collections.IEnumerator GetEnumerator() =>
            (clip != null ? new[] { new AnimationState { clip = clip } } : new AnimationState[0]).GetEnumerator();
    }

    public class AudioSource : Behaviour
    {
        float m_started = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        /// <summary>
        /// Unity's AudioSource.loop can be set, but here it has no setter and is always false, so
        /// isPlaying ends once the clip length has elapsed.
        /// </summary>
        public bool loop { get; }
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => clip != null && !float.IsNegativeInfinity(m_started) && (loop || (Time.time - m_started) * Mathf.Abs(pitch) < clip.length);
        public void Play() => m_started = Time.time;
        public void Stop() => m_started = float.NegativeInfinity;
    }
}
