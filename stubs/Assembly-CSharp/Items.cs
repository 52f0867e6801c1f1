// Stand-in for the game's item classes: StatsManager, Item, PrefabRef, ItemAttributes, ItemBattery, ItemEquippable, ItemGun, ItemMelee, PhysGrabObject, ValuableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    void Awake() => instance = this;
}

public class Item : ScriptableObject
{
    public string itemName;
    public PrefabRef prefab;
    public SemiFunc.itemType itemType;
    public bool disabled;
    public SemiFunc.emojiIcon emojiIcon;
}

// A prefab named by its resource path, loaded on demand.
[Serializable]
public class PrefabRef
{
    public string PrefabName, ResourcePath;
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
}

// Charge in percent, shown as bars.
public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    internal int batteryBars = 6;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drain(float amount) => batteryLife = Mathf.Max(0f, batteryLife - amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveFullBar(int _bars) => batteryLife = Mathf.Max(0f, batteryLife - _bars * 100f / batteryBars);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeBattery(float chargeAmount) => batteryLife = Mathf.Min(100f, batteryLife + chargeAmount);

    public void SetBatteryLife(int _batteryLife) => batteryLife = Mathf.Clamp(_batteryLife, 0, 100);
}

// Goes into a player's inventory slot: out of everyone's hands, hidden, carried along.
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    internal int equippedSpot = -1;
    internal PlayerAvatar equippedBy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int _spot, int _requestingPlayerId)
    {
        var player = SemiFunc.PlayerGetAll().FirstOrDefault(p => p.photonView.ViewID == _requestingPlayerId);
        if (player == null || player.isDisabled) return;
        var grab = GetComponent<PhysGrabObject>();
        if (grab != null) foreach (var g in grab.playerGrabbing.ToArray()) g.ReleaseObject(-1, 0.1f);
        isEquipped = true;
        equippedSpot = _spot;
        equippedBy = player;
        foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
    }

    void Update()
    {
        if (isEquipped && equippedBy != null) transform.position = equippedBy.transform.position + Vector3.up;
    }
}

// Each shot costs battery and hits the first thing along the barrel: players lose health
// (a tranq dart makes them tumble instead), enemies too.
public class ItemGun : MonoBehaviour
{
    internal int damage = 25, shots;
    internal bool tranq;
    internal float batteryDrain = 10f, range = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC(PhotonMessageInfo _info = default)
    {
        var battery = GetComponent<ItemBattery>();
        if (battery != null)
        {
            if (battery.batteryLife <= 0f) return;
            battery.Drain(batteryDrain);
        }
        shots++;
        var holder = GetComponent<PhysGrabObject>()?.lastPlayerGrabbing;
        var hits = Physics.RaycastAll(transform.position, transform.forward, range)
            .Where(h => !h.collider.transform.IsChildOf(transform) && (holder == null || !h.collider.transform.IsChildOf(holder.transform)))
            .OrderBy(h => h.distance);
        foreach (var hit in hits)
        {
            var player = hit.collider.GetComponentInParent<PlayerAvatar>();
            if (player != null)
            {
                if (!tranq) player.playerHealth.Hurt(damage, false);
                else if (player.tumble != null) { player.tumble.TumbleRequest(true, false); player.tumble.TumbleOverrideTime(3f); }
                return;
            }
            var enemy = hit.collider.GetComponentInParent<EnemyParent>();
            if (enemy != null) { enemy.GetComponentInChildren<EnemyHealth>()?.Hurt(damage, transform.forward); return; }
            if (hit.collider.GetComponentInParent<LevelGenerator>() != null) return;
        }
    }
}

// A swing hits players and enemies within reach in front of the weapon; a hit wears it down.
public class ItemMelee : MonoBehaviour
{
    internal int damage = 40, hits;
    internal float reach = 1.8f;

    internal void Swing()
    {
        var holder = GetComponent<PhysGrabObject>()?.lastPlayerGrabbing;
        Vector3 from = holder != null ? holder.transform.position + Vector3.up : transform.position;
        Vector3 fwd = holder != null ? holder.transform.forward : transform.forward;
        bool InReach(Vector3 p) { var d = p - from; d.y = 0f; return d.magnitude <= reach + 1f && Vector3.Dot(d.normalized, fwd) > 0.5f; }
        bool hit = false;
        foreach (var p in SemiFunc.PlayerGetAll())
            if (p != holder && !p.isDisabled && InReach(p.transform.position)) { p.playerHealth.Hurt(damage, false); hit = true; }
        foreach (var e in FindObjectsOfType<Enemy>())
            if (InReach(e.transform.position)) { e.GetComponent<EnemyHealth>()?.Hurt(damage, fwd); hit = true; }
        if (hit) SwingHitRPC(true);
    }

    // A hit that costs durability wears one bar off the weapon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwingHitRPC(bool _durabilityLoss)
    {
        hits++;
        if (_durabilityLoss && GetComponent<ItemBattery>() is ItemBattery b) b.batteryLife = Mathf.Max(0f, b.batteryLife - 100f / b.batteryBars);
    }
}

// Anything a player can pick up. Held objects float in front of the first holder.
public class PhysGrabObject : MonoBehaviour
{
    public bool isEnemy, isPlayer, isCart;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    internal float indestructibleTimer;

    public void OverrideIndestructible(float _time) => indestructibleTimer = Mathf.Max(indestructibleTimer, _time);

    void Update()
    {
        indestructibleTimer -= Time.deltaTime;
        playerGrabbing.RemoveAll(g => g == null || g.grabbedPhysGrabObject != this);
        if (playerGrabbing.Count == 0) return;
        var holder = playerGrabbing[0].playerAvatar.transform;
        transform.SetPositionAndRotation(holder.position + holder.forward + Vector3.up, holder.rotation);
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.velocity = Vector3.zero;
    }
}

/// <summary>
/// Empty in this stub, unlike the game's ValuableObject, which holds a valuable's money value; here
/// a valuable is marked only by having this component, and valuables differ only in size and mass.
/// </summary>
public class ValuableObject : MonoBehaviour
{
}
