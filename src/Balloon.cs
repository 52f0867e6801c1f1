/*
 * Spawns a balloon made of a root object with a sphere child and a LineRenderer string, keeping
 * the scene objects it creates so that later calls can move and remove them. The id alone picks
 * the colour and the bobbing phase. Animate is meant to be called repeatedly: it moves the ball
 * and string around the fixed Pos and, once Time.time reaches ArmedAt, makes the ball fully
 * opaque. Pop removes everything and can first play a shockwave effect.
 */
using UnityEngine;

namespace HideAndSeekMonster
{
    // A floating balloon that arms after a short delay and can pop with a shockwave.
    internal class Balloon
    {
        public readonly int Id;
        public readonly Vector3 Pos;
        public readonly float ArmedAt;
        public readonly Color Color;
        private readonly GameObject _root;
        private readonly GameObject _ball;
        private readonly LineRenderer _string;
        private readonly float _seed;

        /// <summary>
        /// Palette picked by id modulo its five entries: id 7 gives 7 % 5 = 2, the yellow entry, so
        /// ids five apart share a colour.
        /// </summary>
        private static readonly Color[] Colors =
        {
            new Color(1.0f, 0.30f, 0.35f), new Color(0.30f, 0.60f, 1.0f),
            new Color(1.0f, 0.85f, 0.25f), new Color(0.45f, 0.90f, 0.40f),
            new Color(0.85f, 0.45f, 1.0f)
        };

        public Balloon(int id, Vector3 pos, float armedAt)
        {
            Id = id;
            Pos = pos;
            ArmedAt = armedAt;
            Color = Colors[id % Colors.Length];
            // Shifts the time fed to the sine waves so balloons with different ids bob out of
            // step; id 2 gives a phase offset of 3.4 seconds.
            _seed = id * 1.7f;

            // If neither shader is found, shader stays null and the sphere and string keep
            // whatever material they were created with.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");

            _root = new GameObject("HNS_Balloon");
            _root.transform.position = pos;

            _ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = _ball.GetComponent<Collider>();
            // The sphere primitive comes with a collider; removing it leaves the balloon purely
            // visual.
            if (col != null) Object.Destroy(col);
            // Passing false keeps the ball's local position at zero, so it starts exactly at the
            // root's position.
            _ball.transform.SetParent(_root.transform, false);
            _ball.transform.localScale = new Vector3(0.45f, 0.55f, 0.45f);
            var r = _ball.GetComponent<Renderer>();
            if (r != null)
            {
                if (shader != null) r.material = new Material(shader);
                // Alpha 0.6 marks the balloon as not yet armed.
                r.material.color = new Color(Color.r, Color.g, Color.b, 0.6f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            _string = _root.AddComponent<LineRenderer>();
            _string.positionCount = 2;
            _string.startWidth = _string.endWidth = 0.01f;
            if (shader != null) _string.material = new Material(shader);
            _string.startColor = _string.endColor = new Color(0.9f, 0.9f, 0.9f, 0.8f);
        }

        public void Animate()
        {
            if (_ball == null) return;
            var t = Time.time + _seed;
            // Each axis uses its own frequency, giving a drift of up to 0.05 sideways and 0.08
            // vertically around Pos.
            var off = new Vector3(Mathf.Sin(t * 0.7f) * 0.05f,
                Mathf.Sin(t * 1.3f) * 0.08f,
                Mathf.Cos(t * 0.9f) * 0.05f);
            _ball.transform.position = Pos + off;
            // The ball's half-height is 0.5 × 0.55 = 0.275, so the string starts 0.27 below the
            // centre, just inside the bottom of the ball, and hangs to 1.1 below with a ±0.05
            // sideways sway at its lower end.
            _string.SetPosition(0, Pos + off - Vector3.up * 0.27f);
            _string.SetPosition(1, Pos + off - Vector3.up * 1.1f
                                               + new Vector3(Mathf.Sin(t) * 0.05f, 0f, 0f));

            var r = _ball.GetComponent<Renderer>();
            if (r != null && Time.time >= ArmedAt)
                r.material.color = Color;     // armed → opaque
        }

        public void Pop(bool exploded)
        {
            // Without the exploded flag the balloon just disappears with no effect.
            if (exploded) Effects.Shockwave(Pos, 1.2f, Color.white, 0.2f);
            // The materials made for this balloon go with it.
            var r = _ball != null ? _ball.GetComponent<Renderer>() : null;
            if (r != null) Object.Destroy(r.material);
            if (_string != null) Object.Destroy(_string.material);
            if (_root != null) Object.Destroy(_root);
            if (_ball != null) Object.Destroy(_ball);
        }
    }
}
