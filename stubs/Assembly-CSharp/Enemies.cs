// Stand-in for the game's enemy classes: director, setups, enemy parent and body, vision, health, group directors, laser, sounds, hurt colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(),
        enemiesDifficulty3 = new List<EnemySetup>(), enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    void Awake() => instance = this;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

// Root of a spawned enemy. Spawned enemies leave after a while and come back elsewhere later.
public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
    public bool Spawned, firstSpawnPointUsed;
    public float DespawnedTimer, SpawnedTimer;

    GameObject Enable => Enemy.transform.parent.gameObject;

    public void Spawn()
    {
        // Without a chosen spot the enemy appears at a level point outside the start room.
        if (!firstSpawnPointUsed)
        {
            var points = FindObjectsOfType<LevelPoint>().Where(p => !p.inStartRoom).ToArray();
            if (points.Length > 0) Enemy.transform.position = points[Random.Range(0, points.Length)].transform.position;
        }
        firstSpawnPointUsed = false;
        Spawned = true;
        SpawnedTimer = Random.Range(60f, 120f);
        Enemy.GetComponent<EnemyHealth>().health = 100;
        Enemy.CurrentState = Enemy.EnemyState.Idle;
        Enable.SetActive(true);
    }

    public void SpawnedTimerSet(float _time) => SpawnedTimer = _time;

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(20f, 40f);
        Enemy.SetChaseTarget(null);
        Enemy.CurrentState = Enemy.EnemyState.Despawn;
        Enable.SetActive(false);
    }

    void Update()
    {
        if (Spawned) { if ((SpawnedTimer -= Time.deltaTime) <= 0f) Despawn(); }
        else if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }
}

// The enemy's body: walks up to the player it chases.
public class Enemy : MonoBehaviour
{
    public enum EnemyState { Idle, Chase, Despawn }
    public EnemyRigidbody Rigidbody;
    public EnemyState CurrentState;
    internal PlayerAvatar target;
    internal EnemyGroup group;
    internal float speed = 2f;

    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        target = playerAvatar;
        CurrentState = playerAvatar != null ? EnemyState.Chase : EnemyState.Idle;
    }

    public void EnemyTeleported(Vector3 _teleportPosition) => transform.position = _teleportPosition;

    void Update()
    {
        if (target == null || target.isDisabled) { if (target != null) SetChaseTarget(null); return; }
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude < 0.01f) return;
        transform.rotation = Quaternion.LookRotation(to);
        float d = to.magnitude - 1.2f;
        if (d > 0f) transform.position += to.normalized * Mathf.Min(d, speed * Time.deltaTime);
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (health <= 0) return;
        health -= _damage;
        if (health <= 0) Death(_hurtDirection);
    }

    public void Death(Vector3 _deathDirection)
    {
        health = 0;
        GetComponentInParent<EnemyParent>(true)?.Despawn();
    }
}

// Looks for players four times a second; the nearest one in range triggers a chase.
public class EnemyVision : MonoBehaviour
{
    internal float range = 8f;
    float timer;

    void Update()
    {
        if ((timer -= Time.deltaTime) > 0f) return;
        timer = 0.25f;
        PlayerAvatar best = null;
        float bestD = range;
        foreach (var p in SemiFunc.PlayerGetAll())
        {
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (!p.isDisabled && d < bestD) { best = p; bestD = d; }
        }
        if (best != null) VisionTrigger(best.photonView.ViewID, best, false, bestD < 3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        var enemy = GetComponent<Enemy>();
        enemy.SetChaseTarget(player);
        enemy.group?.Notice(player);
    }
}

// Marks the enemy that blows up (the Banger).
public class EnemyBang : MonoBehaviour
{
}

// A group director keeps its members together and points all of them at one target.
public abstract class EnemyGroup : MonoBehaviour
{
    internal List<Enemy> members = new List<Enemy>();
    internal abstract void Notice(PlayerAvatar player);
    public void SetPosition(Vector3 _pos) => transform.position = _pos;

    protected void Lead(PlayerAvatar player)
    {
        members.RemoveAll(m => m == null);
        foreach (var m in members) m.SetChaseTarget(player);
    }
}

public class EnemyGnomeDirector : EnemyGroup
{
    public static EnemyGnomeDirector instance;
    void Awake() => instance = this;
    internal override void Notice(PlayerAvatar player) => SetTarget(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(PlayerAvatar _player) => Lead(_player);
}

public class EnemyBangDirector : EnemyGroup
{
    public static EnemyBangDirector instance;
    void Awake() => instance = this;
    internal override void Notice(PlayerAvatar player) => SetTarget(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(PlayerAvatar _player) => Lead(_player);
}

// A beam weapon: while it is fired (LaserActive every frame) its hurt collider lies along the beam.
public class SemiLaser : MonoBehaviour
{
    public Transform shootTransform;
    internal HurtCollider hurtCollider;
    float activeTimer;

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting)
    {
        activeTimer = 0.1f;
        Vector3 beam = _endPosition - _startPosition;
        var t = hurtCollider.transform;
        t.position = _startPosition + beam * 0.5f;
        if (beam.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(beam);
        t.GetComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, beam.magnitude);
        hurtCollider.gameObject.SetActive(true);
    }

    void Update()
    {
        if (activeTimer > 0f && (activeTimer -= Time.deltaTime) <= 0f) hurtCollider.gameObject.SetActive(false);
    }
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds;

    // Plays one of the clips at the position on a short-lived source and returns that source.
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        var clips = Sounds?.Where(c => c != null).ToArray();
        if (clips == null || clips.Length == 0) return null;
        var go = new GameObject("Sound");
        go.transform.position = position;
        var src = go.AddComponent<AudioSource>();
        src.clip = clips[Random.Range(0, clips.Length)];
        src.volume = volumeMultiplier;
        src.spatialBlend = 1f;
        src.Play();
        Object.Destroy(go, src.clip.length + 0.1f);
        return src;
    }
}

// Hurts players and enemies whose collider touches its own, each at most every half second.
public class HurtCollider : MonoBehaviour
{
    internal int playerDamage = 10, enemyDamage = 10;
    Dictionary<GameObject, float> lastHit;

    void Awake() => lastHit = new Dictionary<GameObject, float>();

    void Update()
    {
        var col = GetComponent<Collider>();
        if (col == null || !col.enabled) return;
        Bounds b = col.bounds;
        bool Touches(Component c)
        {
            if (!(c.GetComponent<Collider>() is Collider o)) return false;
            Vector3 lo = Vector3.Max(o.bounds.min, b.min), hi = Vector3.Min(o.bounds.max, b.max);
            return lo.x <= hi.x && lo.y <= hi.y && lo.z <= hi.z;
        }
        foreach (var p in SemiFunc.PlayerGetAll())
            if (!p.isDisabled && Touches(p)) PlayerHurt(p);
        foreach (var e in FindObjectsOfType<Enemy>())
            if (e.GetComponentInParent<EnemyParent>(true) != GetComponentInParent<EnemyParent>(true) && Touches(e) && CanHit(e.gameObject)) EnemyHurt(e);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHit(GameObject hit) => Due(hit);

    bool Due(GameObject hit)
    {
        if (lastHit.TryGetValue(hit, out float at) && Time.time - at < 0.5f) return false;
        lastHit[hit] = Time.time;
        return true;
    }

    // Players keep their own half-second cooldown here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (Due(_player.gameObject)) _player.playerHealth.Hurt(playerDamage, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        var h = _enemy.GetComponent<EnemyHealth>();
        if (h == null) return false;
        h.Hurt(enemyDamage, transform.forward);
        return true;
    }
}
