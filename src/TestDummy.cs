/*
 * A standing, visual-only training target for test mode, built from primitive shapes. Spawn
 * creates the root object and Build puts all parts under a child "Visual" transform. Update
 * animates only that child (sway, shake, lift, fall), while Kill turns the root to face the fall
 * direction. Stun, float and death are cosmetic: they change colours and motion and then, after
 * death, remove the object.
 */
using UnityEngine;

namespace HideAndSeekMonster;

/// <summary>
/// Standing training target for the test mode. Visual only, without colliders.
/// </summary>
internal class TestDummy : MonoBehaviour
{
    /// <summary>
    /// Set by Spawn to "Dummy " plus the spawn number.
    /// </summary>
    public string DummyName;

    // Combat (test mode)
    public int Hp = 100;
    /// <summary>
    /// Set only by Kill. Once true, Stun and Kill do nothing and Update plays only the fall.
    /// </summary>
    public bool Dead { get; private set; }

    /// <summary>
    /// Parent of all parts. Update writes its local position and rotation, so the root transform
    /// keeps its place.
    /// </summary>
    private Transform _visual;
    private Renderer[] _renderers;
    private float _fall;
    /// <summary>
    /// A random 0–10 phase offset, so several dummies don't sway in step.
    /// </summary>
    private float _seed;
    /// <summary>
    /// _stunUntil and _floatUntil are Time.time deadlines. An effect is active while Time.time is
    /// below them.
    /// </summary>
    private float _stunUntil;
    private float _floatUntil;
    private float _lift;
    /// <summary>
    /// The tint applied last, so colours are rewritten only when the stun state changes.
    /// </summary>
    private bool _stunTinted;

    public static TestDummy Spawn(Vector3 position, int number)
    {
        GameObject go = new GameObject("HNS_Dummy_" + number);
        go.transform.position = position;
        TestDummy d = go.AddComponent<TestDummy>();
        d.DummyName = "Dummy " + number;
        d.Build();
        return d;
    }

    private void Build()
    {
        _seed = Random.value * 10f;
        _visual = new GameObject("Visual").transform;
        _visual.SetParent(transform, false);

        Color body = new Color(1f, 0.8f, 0.15f); // yellow test dummy

        // torso
        Part(PrimitiveType.Capsule, new Vector3(0f, 0.75f, 0f), new Vector3(0.5f, 0.75f, 0.5f), body);
        // head
        Part(PrimitiveType.Sphere, new Vector3(0f, 1.65f, 0f), Vector3.one * 0.4f, body);
        // blindfold bar
        Part(PrimitiveType.Cube, new Vector3(0f, 1.68f, 0.18f), new Vector3(0.28f, 0.08f, 0.06f), Color.black);

        // Cached after all three parts exist. Stun tint and death colour loop over this array.
        _renderers = _visual.GetComponentsInChildren<Renderer>();
    }

    private GameObject Part(PrimitiveType type, Vector3 pos, Vector3 scale, Color color)
    {
        GameObject g = GameObject.CreatePrimitive(type);
        Collider col = g.GetComponent<Collider>();
        // Removing the collider keeps the dummy from blocking movement or physics queries.
        if (col != null) Destroy(col);
        g.transform.SetParent(_visual, false);
        g.transform.localPosition = pos;
        g.transform.localScale = scale;
        // Reading .material gives each renderer its own material instance, so recolouring one
        // dummy leaves the others alone.
        g.GetComponent<Renderer>().material.color = color;
        return g;
    }

    /// <summary>Cosmetic stun + floating (test mode).</summary>
    public void Stun(float seconds, bool zeroG = false)
    {
        if (Dead) return;
        // Max keeps the longer deadline. For example, a 5 s stun at t=10 ends at 15, and a 2 s
        // stun at t=12 gives max(15, 14) = 15.
        _stunUntil = Mathf.Max(_stunUntil, Time.time + seconds);
        if (zeroG) _floatUntil = Mathf.Max(_floatUntil, Time.time + seconds);
    }

    /// <summary>Test-mode kill: fall over, stay for a few seconds, then disappear.</summary>
    public void Kill(Vector3 from)
    {
        if (Dead) return;
        Dead = true;
        // The black blindfold turns red too, because every renderer is recoloured.
        foreach (Renderer r in _renderers) r.material.color = new Color(0.7f, 0.05f, 0.05f);
        Vector3 away = transform.position - from;
        away.y = 0f;
        // fall backwards (away from whatever hit us) instead of about-turning
        if (away.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(-away.normalized);
        // Leaves three seconds for the fall animation before the object is removed.
        Destroy(gameObject, 3f);
    }

    private void Update()
    {
        if (Dead)
        {
            // At 360° per second the 90° fall finishes in 0.25 s.
            _fall = Mathf.MoveTowards(_fall, 90f, 360f * Time.deltaTime); // fall over backwards
            _visual.localEulerAngles = new Vector3(-_fall, 0f, 0f);
            return;
        }

        bool stunned = Time.time < _stunUntil;
        if (stunned != _stunTinted)
        {
            _stunTinted = stunned;
            Color body = stunned ? new Color(0.45f, 0.85f, 1f) : new Color(1f, 0.8f, 0.15f); // blue while stunned
            foreach (Renderer r in _renderers)
                if (r.material.color != Color.black) r.material.color = body;
        }

        // slow rise into the air (antigrav effect)
        float targetLift = Time.time < _floatUntil ? 1.5f : 0f;
        // Rises at 1.2 m/s, so reaching 1.5 m takes 1.25 s. It drops back at 6 m/s, which takes
        // 0.25 s.
        _lift = Mathf.MoveTowards(_lift, targetLift, (targetLift > 0f ? 1.2f : 6f) * Time.deltaTime);
        _visual.localPosition = new Vector3(0f, _lift, 0f);

        if (stunned)
        {
            // shake in place
            _visual.localEulerAngles = new Vector3(Mathf.Sin(Time.time * 30f) * 3f, 0f, 0f);
            // The return skips the look-around, so a stunned dummy only shakes.
            return;
        }
        _visual.localEulerAngles = new Vector3(
            0f,
            Mathf.Sin(Time.time * 0.7f + _seed) * 40f,   // slow look around
            Mathf.Sin(Time.time * 2f + _seed) * 4f);     // slight sway
    }
}
