// Stand-in for the game's player classes: avatar, visuals, health, tumble body, local controller, grabber and map tool.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();

    public bool isLocal, isDisabled, deadSet, isTumbling;
    public string playerName, steamID;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    // Where the peers see this player (synced, and as currently shown); here no network lag.
    public Vector3 clientPosition, clientPositionCurrent;

    void Awake() => all.Add(this);

    void OnDestroy()
    {
        all.Remove(this);
        if (tumble != null) Destroy(tumble.gameObject);
    }

    void Update()
    {
        if (tumble != null) isTumbling = tumble.isTumbling;
        clientPosition = clientPositionCurrent = transform.position;
    }

    // Downed: health gone, body hidden, hands empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        physGrabber?.ReleaseObject(-1, 0.5f);
        if (tumble != null) tumble.TumbleSet(false, false);
        playerAvatarVisuals.gameObject.SetActive(false);
    }

    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        deadSet = false;
        isDisabled = false;
        playerHealth.health = 1;
        playerAvatarVisuals.gameObject.SetActive(true);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public bool godMode;
    public float invincibleTimer;
    internal PlayerAvatar playerAvatar;

    void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f || playerAvatar.deadSet) return;
        // Saving grace leaves a healthy player at 1 instead of killing them outright.
        if (savingGrace && health > 5 && damage >= health) damage = health - 1;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}

// The ragdoll body: kinematic while standing (follows the player), physical while tumbling
// (the player follows it). It gets up on its own once forced time ran out and it came to rest.
public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public bool isTumbling;
    internal PlayerAvatar playerAvatar;
    internal float overrideTimer, gravityOffTimer, restTimer;

    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        if (isTumbling == _isTumbling) return;
        isTumbling = _isTumbling;
        rb.isKinematic = !_isTumbling;
        restTimer = 0f;
        if (_isTumbling) { rb.position = playerAvatar.transform.position + Vector3.up * 0.5f; rb.velocity = Vector3.zero; }
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (!_isTumbling && overrideTimer > 0f) return;
        TumbleSet(_isTumbling, _playerInput);
    }

    public void TumbleOverrideTime(float _time) => overrideTimer = _time;
    public void TumbleForce(Vector3 _force) { if (isTumbling) rb.AddForce(_force, ForceMode.Impulse); }
    public void DisableCustomGravity(float _time) => gravityOffTimer = _time;

    void Update()
    {
        float dt = Time.deltaTime;
        overrideTimer -= dt;
        gravityOffTimer -= dt;
        rb.useGravity = gravityOffTimer <= 0f;
        if (!isTumbling) { rb.position = playerAvatar.transform.position + Vector3.up * 0.5f; return; }
        Vector3 p = rb.position;
        if (p.y < 0.3f) { p.y = 0.3f; rb.position = p; var v = rb.velocity; if (v.y < 0f) rb.velocity = new Vector3(v.x * 0.8f, 0f, v.z * 0.8f); }
        Vector3 feet = new Vector3(p.x, p.y - 0.3f, p.z);
        playerAvatar.transform.position = feet;
        if (playerAvatar.isLocal && PlayerController.instance != null) PlayerController.instance.transform.position = feet;
        restTimer = rb.velocity.magnitude < 0.5f && p.y < 0.5f ? restTimer + dt : 0f;
        if (overrideTimer <= 0f && restTimer > 1f) TumbleSet(false, false);
    }
}

// Moves the local player from the keyboard (WASD) and carries the avatar along.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public GameObject cameraGameObject;
    public float EnergyStart = 40f, EnergyCurrent = 40f;
    public bool Crawling;
    internal PlayerAvatar playerAvatar;
    internal float speedMulti = 1f, speedTimer, lookSpeed = 1f, lookTimer, antiGravityTimer, inputDisableTimer, crouchTimer, moveForceTimer;
    internal Vector3 moveForce, lastPos;
    Quaternion lastRot;
    const float MoveSpeed = 3.5f;

    void Awake() => instance = this;

    public void OverrideSpeed(float _speedMulti, float _time = 0.1f) { speedMulti = _speedMulti; speedTimer = _time; }
    public void OverrideLookSpeed(float _lerpTarget, float _lerpIn, float _lerpOut, float _time) { lookSpeed = _lerpTarget; lookTimer = _time; }
    public void AntiGravity(float _timer) => antiGravityTimer = _timer;
    public void ForceImpulse(Vector3 _force) => rb.AddForce(_force, ForceMode.Impulse);
    public void InputDisable(float _time) => inputDisableTimer = _time;
    public void CrouchOverride(float _time) => crouchTimer = _time;
    public void SetCrawl() => Crawling = true;
    public void MoveForce(Vector3 _direction, float _speed, float _time) { moveForce = _direction.normalized * _speed; moveForceTimer = _time; }

    void Update()
    {
        float dt = Time.deltaTime;
        speedTimer -= dt; lookTimer -= dt; antiGravityTimer -= dt; inputDisableTimer -= dt; crouchTimer -= dt; moveForceTimer -= dt;
        if (crouchTimer <= 0f) Crawling = false;
        rb.useGravity = antiGravityTimer <= 0f;
        EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + 2f * dt);

        Vector3 wish = Vector3.zero;
        var kb = Keyboard.current;
        bool canMove = inputDisableTimer <= 0f && (InputManager.instance == null || InputManager.instance.disableMovementTimer <= 0f)
                       && playerAvatar != null && !playerAvatar.deadSet;
        if (canMove && kb != null)
        {
            if (kb.wKey.isPressed) wish += Vector3.forward;
            if (kb.sKey.isPressed) wish += Vector3.back;
            if (kb.dKey.isPressed) wish += Vector3.right;
            if (kb.aKey.isPressed) wish += Vector3.left;
            wish = transform.rotation * wish.normalized * MoveSpeed * (speedTimer > 0f ? speedMulti : 1f) * (Crawling ? 0.5f : 1f);
        }
        if (moveForceTimer > 0f) wish = moveForce;
        Vector3 v = rb.velocity;
        // Walking steers the horizontal speed quickly; impulses fade out the same way.
        v.x = Mathf.MoveTowards(v.x, wish.x, 30f * dt);
        v.z = Mathf.MoveTowards(v.z, wish.z, 30f * dt);
        rb.velocity = v;
    }

    // The avatar follows the controller; an avatar moved from outside since the last frame
    // (a teleport) takes the controller along instead.
    void LateUpdate()
    {
        if (playerAvatar == null || playerAvatar.isTumbling) return;
        var at = playerAvatar.transform;
        if (at.position != lastPos || at.rotation != lastRot)
        {
            transform.SetPositionAndRotation(at.position, at.rotation);
            rb.velocity = Vector3.zero;
        }
        else at.SetPositionAndRotation(transform.position, transform.rotation);
        lastPos = at.position;
        lastRot = at.rotation;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PhysGrabObject grabbedPhysGrabObject;
    public PlayerAvatar playerAvatar;
    public float grabDisableTimer;

    void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (grabbedPhysGrabObject == null) grabbedPhysGrabObject = null;
    }

    // Starts holding an object unless grabbing is disabled for now.
    internal bool Grab(PhysGrabObject obj)
    {
        if (obj == null || grabDisableTimer > 0f || playerAvatar.isDisabled) return false;
        ReleaseObject(-1, 0f);
        grabbedPhysGrabObject = obj;
        obj.playerGrabbing.Add(this);
        obj.lastPlayerGrabbing = playerAvatar;
        return true;
    }

    public void ReleaseObject(int photonViewID, float _disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
        grabDisableTimer = Mathf.Max(grabDisableTimer, _disableTimer);
    }

    public void OverrideGrabDisable(float _time) => ReleaseObject(-1, _time);
}

// The local player's map: the map key toggles it.
public class MapToolController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public bool mapToggled, Active;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (PlayerAvatar == null || !PlayerAvatar.isLocal) return;
        if (SemiFunc.InputDown(InputKey.MapTool)) mapToggled = !mapToggled;
        if (PlayerAvatar.isDisabled) mapToggled = false;
        Active = mapToggled;
    }
}
