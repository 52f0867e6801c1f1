using System.Collections.Generic;
using UnityEngine;

namespace HideAndSeekMonster
{
    // a whirling column that wanders along its velocity until its time runs out; the manager
    // fills Caught, Players and Dummies and lets them go at the end
    internal class Tornado
    {
        public Vector3 Pos { get; private set; }
        public readonly Color Color;
        public readonly float Born;
        // the local hider is caught in it
        public bool LocalTrapped;
        // next time the host may ask a caught player to tumble
        public float RequestAt;
        public readonly List<Rigidbody> Caught = new List<Rigidbody>();
        public readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
        public readonly List<TestDummy> Dummies = new List<TestDummy>();

        private readonly Vector3 _vel;
        private readonly float _until;
        private readonly GameObject _go;
        private readonly Renderer _r;

        public Tornado(Vector3 pos, Vector3 vel, float until, Color color)
        {
            Pos = pos; _vel = vel; _until = until; Color = color; Born = Time.time;
            // A cylinder primitive is 2 high with its pivot in the middle: scale 2.25 gives a
            // 4.5 m column standing on Pos, as high as items are caught.
            _go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            var col = _go.GetComponent<Collider>(); if (col != null) Object.Destroy(col);
            _go.transform.localScale = new Vector3(1.6f, 2.25f, 1.6f);
            _go.transform.position = pos + Vector3.up * 2.25f;
            _r = _go.GetComponent<Renderer>();
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (_r != null) { if (sh != null) _r.material = new Material(sh); _r.material.color = new Color(color.r, color.g, color.b, 0.3f); _r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
        }

        /// <returns>true while the tornado lasts.</returns>
        public bool Step(float dt)
        {
            if (Time.time >= _until) return false;
            Pos += _vel * dt;
            if (_go == null) return true;
            _go.transform.position = Pos + Vector3.up * 2.25f;
            _go.transform.Rotate(0f, 720f * dt, 0f);
            // Hidden while the camera is inside the column, so it does not fill the view.
            if (_r != null) _r.enabled = !Effects.NearCamera(_go.transform.position, 1.5f);
            return true;
        }

        public void Destroy()
        {
            if (_r != null) Object.Destroy(_r.material);
            if (_go != null) Object.Destroy(_go);
        }
    }
}
