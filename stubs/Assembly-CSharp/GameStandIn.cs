// Stand-in hook for the start and the tests: builds what the game would have loaded (run, levels, players, items, valuables, enemies) and acts for players.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

// Owns an enemy's voice: the Sound fields the enemy plays (roar, attack, steps).
public class EnemyVoice : MonoBehaviour
{
    public Sound soundRoar, soundAttack, soundStep;
}

public static class GameStandIn
{
    // Index 0 is the local player.
    public static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
    static Transform prefabs;

    const string Monsters = "Clown:3,Huntsman:2.4,Robe:2.2,Reaper:2.6,Animal:1.4,Headman:2,Headgrab:1,Upscream:1.2,Snatcher:2.2,Chef:1.6,"
        + "Tick:0.5,Apex Predator:1,Peeper:0.8,Mentalist:1.6,Loom:2.4,Oogly:2,Elsa:1.2,Rugrat:0.8,Cleanup Crew:1.7,Spewer:1,"
        + "Birthday Boy:1.1,Bowtie:2.2,Trudge:3,Heart Hugger:2,Gnome:0.6,Banger:0.7,Gambit:1.5,Bella:2,Pony:1.8";

    static readonly (string key, string label, SemiFunc.itemType type, SemiFunc.emojiIcon emoji)[] ItemTable =
    {
        ("Item Melee Sword", "SWORD", SemiFunc.itemType.melee, SemiFunc.emojiIcon.item_melee_sword),
        ("Item Melee Frying Pan", "FRYING PAN", SemiFunc.itemType.melee, SemiFunc.emojiIcon.item_melee_frying_pan),
        ("Item Gun Handgun", "HANDGUN", SemiFunc.itemType.gun, SemiFunc.emojiIcon.item_gun_handgun),
        ("Item Gun Tranq", "TRANQ PISTOL", SemiFunc.itemType.gun, SemiFunc.emojiIcon.item_gun_tranq),
        ("Item Gun Pulse", "PULSE PISTOL", SemiFunc.itemType.gun, SemiFunc.emojiIcon.item_gun_pulse),
        ("Item Grenade Explosive", "GRENADE", SemiFunc.itemType.grenade, SemiFunc.emojiIcon.item_grenade_explosive),
        ("Item Grenade Stun", "STUN GRENADE", SemiFunc.itemType.grenade, SemiFunc.emojiIcon.grenade_stun),
        ("Item Mine Explosive", "EXPLOSIVE MINE", SemiFunc.itemType.mine, SemiFunc.emojiIcon.item_mine_explosive),
        ("Item Drone Heal", "HEAL DRONE", SemiFunc.itemType.drone, SemiFunc.emojiIcon.None),
        ("Item Orb Zero Gravity", "ZERO GRAVITY ORB", SemiFunc.itemType.orb, SemiFunc.emojiIcon.None),
        ("Item Health Pack Small", "SMALL HEALTH PACK", SemiFunc.itemType.healthPack, SemiFunc.emojiIcon.item_health_pack_S),
        ("Item Leaf Blower", "LEAF BLOWER", SemiFunc.itemType.tool, SemiFunc.emojiIcon.None),
        ("Item Valuable Tracker", "VALUABLE TRACKER", SemiFunc.itemType.tracker, SemiFunc.emojiIcon.item_valuable_tracker),
        ("Item Cart Pocket", "POCKET C.A.R.T.", SemiFunc.itemType.pocket_cart, SemiFunc.emojiIcon.None),
        ("Item Cart Small", "SMALL C.A.R.T.", SemiFunc.itemType.cart, SemiFunc.emojiIcon.None),
        ("Item Upgrade Player Health", "HEALTH UPGRADE", SemiFunc.itemType.player_upgrade, SemiFunc.emojiIcon.None),
        ("Item Upgrade Item Battery", "BATTERY UPGRADE", SemiFunc.itemType.item_upgrade, SemiFunc.emojiIcon.None),
        ("Item Power Crystal", "POWER CRYSTAL", SemiFunc.itemType.power_crystal, SemiFunc.emojiIcon.None),
    };

    static readonly (string name, string narrative)[] LevelTable =
        { ("Level - Manor", "Old Manor"), ("Level - Arctic", "Frozen Station"), ("Level - Wizard", "Wizard Academy"), ("Level - Museum", "Night Museum") };

    // Builds the run in its first level, generated, with `players` players (more than one: a local room).
    public static void Setup(int players)
    {
        Players.Clear();
        PlayerAvatar.all.Clear();
        var managers = new GameObject("Game Managers");
        var rm = managers.AddComponent<RunManager>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<EnemyDirector>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<ChatManager>();
        managers.AddComponent<CursorManager>();
        managers.AddComponent<CameraUtils>();
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);

        foreach (var row in ItemTable) AddItem(row.key, row.label, row.type, row.emoji);
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        preset.name = "Valuables - Generic";
        var sizes = new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall };
        string[] valuables = { "Goblet", "Vase", "Clock", "Piano", "Painting", "Lamp", "Statue" };
        for (int i = 0; i < valuables.Length; i++) sizes[i].Add(Valuable(valuables[i], 0.2f + 0.25f * i));
        foreach (var (name, narrative) in LevelTable)
        {
            var level = Level.Create(name, narrative);
            level.ValuablePresets.Add(preset);
            rm.levels.Add(level);
        }
        AddEnemies();

        if (players > 1) PhotonNetwork.CreateLocalRoom(players);
        for (int actor = 1; actor <= Mathf.Max(1, players); actor++) Players.Add(MakePlayer(actor));

        rm.levelCurrent = rm.levels[0];
        rm.UpdateMoonLevel();
        new GameObject("Level Generator").AddComponent<LevelGenerator>().Generate();
    }

    // Puts a player at a spot (and turns them to a yaw in degrees); the local one moves its controller.
    public static void Move(PlayerAvatar player, Vector3 position, float? yaw = null)
    {
        var rot = yaw.HasValue ? Quaternion.Euler(0f, yaw.Value, 0f) : player.transform.rotation;
        player.transform.SetPositionAndRotation(position, rot);
        if (player.isLocal && PlayerController.instance != null)
        {
            PlayerController.instance.transform.SetPositionAndRotation(position, rot);
            PlayerController.instance.rb.velocity = Vector3.zero;
        }
        player.clientPosition = player.clientPositionCurrent = position;
    }

    // Spawns an item of the dictionary the way the game does (a room object when in a room).
    public static GameObject SpawnItem(string key, Vector3 position)
    {
        var pr = StatsManager.instance.itemDictionary[key].prefab;
        return SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, position, Quaternion.identity)
            : Object.Instantiate(pr.Prefab, position, Quaternion.identity);
    }

    // The player picks the object up; false when grabbing is disabled for them right now.
    public static bool Grab(PlayerAvatar player, GameObject obj) =>
        player.physGrabber.Grab(obj.GetComponentInParent<PhysGrabObject>());

    // The player uses what they hold: a gun fires (the shot arriving as their RPC), a melee weapon swings.
    public static bool Use(PlayerAvatar player)
    {
        var held = player.physGrabber.grabbedPhysGrabObject;
        if (held == null) return false;
        if (held.GetComponent<ItemGun>() is ItemGun gun)
        {
            var view = held.GetComponent<PhotonView>();
            gun.ShootRPC(new PhotonMessageInfo(player.photonView.Owner ?? PhotonNetwork.LocalPlayer, view));
            return true;
        }
        if (held.GetComponent<ItemMelee>() is ItemMelee melee) { melee.Swing(); return true; }
        return false;
    }

    // The player asks to put the item into inventory slot 0.
    public static void Equip(PlayerAvatar player, GameObject obj) =>
        obj.GetComponentInParent<ItemEquippable>()?.RequestEquip(0, player.photonView.ViewID);

    // Everyone stands in a ring around the truck.
    internal static void PlaceAtTruck()
    {
        var truck = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
        var live = Players.Where(p => p != null).ToList();
        for (int i = 0; i < live.Count; i++)
        {
            float yaw = i * 360f / live.Count;
            var pos = truck + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 2f;
            Move(live[i], pos, yaw);
        }
    }

    static PlayerAvatar MakePlayer(int actor)
    {
        bool local = actor == 1;
        var owner = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : PhotonNetwork.LocalPlayer;
        var go = new GameObject("Player - " + owner.NickName);
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = actor;
        var col = go.AddComponent<CapsuleCollider>();
        col.center = Vector3.up;
        col.radius = 0.4f;
        col.height = 1.8f;
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.isLocal = local;
        avatar.playerName = owner.NickName;
        avatar.steamID = (76561190000000000L + actor).ToString();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;

        var visuals = Node("Player Visuals", go.transform, Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        visuals.meshParent = Node("Mesh", visuals.transform, Vector3.zero);
        Shape(PrimitiveType.Capsule, "Body", visuals.meshParent.transform, Vector3.up, new Vector3(0.7f, 0.9f, 0.7f));
        avatar.playerAvatarVisuals = visuals;

        var grabber = Node("Phys Grabber", go.transform, Vector3.up).AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        avatar.physGrabber = grabber;
        Node("Map Tool", go.transform, Vector3.up).AddComponent<MapToolController>().PlayerAvatar = avatar;

        var tumbleGo = new GameObject("Player Tumble - " + owner.NickName);
        var tumble = tumbleGo.AddComponent<PlayerTumble>();
        tumble.rb = tumbleGo.AddComponent<Rigidbody>();
        tumble.rb.isKinematic = true;
        tumble.playerAvatar = avatar;
        avatar.tumble = tumble;

        if (local)
        {
            PlayerAvatar.instance = avatar;
            PhysGrabber.instance = grabber;
            var pc = new GameObject("Player Controller").AddComponent<PlayerController>();
            pc.rb = pc.gameObject.AddComponent<Rigidbody>();
            pc.rb.freezeRotation = true;
            pc.playerAvatar = avatar;
            pc.cameraGameObject = Node("Camera", pc.transform, Vector3.up * 1.6f);
            pc.cameraGameObject.tag = "MainCamera";
            var cam = pc.cameraGameObject.AddComponent<Camera>();
            GameDirector.instance.MainCamera = cam;
            CameraUtils.Instance.MainCamera = cam;
        }
        return avatar;
    }

    static void AddItem(string key, string label, SemiFunc.itemType type, SemiFunc.emojiIcon emoji)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = key;
        item.itemName = label;
        item.itemType = type;
        item.emojiIcon = emoji;
        StatsManager.instance.itemDictionary[key] = item;

        var go = Body(key, PrimitiveType.Cube, 0.3f);
        item.prefab = Register("Items", go);
        go.GetComponent<PhysGrabObject>().isCart = type == SemiFunc.itemType.cart || type == SemiFunc.itemType.pocket_cart;
        var att = go.AddComponent<ItemAttributes>();
        att.item = item;
        att.icon = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        att.icon.name = label;
        if (type is SemiFunc.itemType.gun or SemiFunc.itemType.melee or SemiFunc.itemType.drone or SemiFunc.itemType.orb or SemiFunc.itemType.tool)
            go.AddComponent<ItemBattery>();
        if (type == SemiFunc.itemType.gun)
        {
            var gun = go.AddComponent<ItemGun>();
            gun.tranq = key.Contains("Tranq");
            gun.damage = gun.tranq ? 0 : key.Contains("Pulse") ? 10 : 25;
        }
        if (type == SemiFunc.itemType.melee) go.AddComponent<ItemMelee>();
        if (!(type is SemiFunc.itemType.cart or SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade or SemiFunc.itemType.power_crystal))
            go.AddComponent<ItemEquippable>();
    }

    static PrefabRef Valuable(string name, float size)
    {
        var go = Body("Valuable " + name, PrimitiveType.Sphere, size);
        go.AddComponent<ValuableObject>();
        go.GetComponent<Rigidbody>().mass = 2f * size * size * size;   // grows with its volume
        return Register("Valuables", go);
    }

    // Makes a prefab loadable by its resource path, as the game's PrefabRef expects.
    static PrefabRef Register(string folder, GameObject go)
    {
        var pr = new PrefabRef { PrefabName = go.name, ResourcePath = folder + "/" + go.name };
        Resources.Register(pr.ResourcePath, go);
        return pr;
    }

    // A physical prefab: view, rigidbody, box collider, a mesh and a grab handle.
    static GameObject Body(string name, PrimitiveType shape, float size)
    {
        var go = Node(name, prefabs, Vector3.zero);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = Vector3.one * size;
        Shape(shape, "Mesh", go.transform, Vector3.zero, Vector3.one * size);
        go.AddComponent<PhysGrabObject>();
        return go;
    }

    static void AddEnemies()
    {
        var dir = EnemyDirector.instance;
        var lists = new[] { dir.enemiesDifficulty1, dir.enemiesDifficulty2, dir.enemiesDifficulty3 };
        var rows = Monsters.Split(',');
        for (int i = 0; i < rows.Length; i++)
        {
            var parts = rows[i].Split(':');
            var name = parts[0];
            var prefab = EnemyPrefab(name, float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = prefab.name;
            var pr = Register("Enemies", prefab);
            // Gnomes and Bangers come as a group of several led by their director.
            int count = name == "Gnome" ? 4 : name == "Banger" ? 3 : 1;
            if (count > 1) setup.spawnObjects.Add(Director(name));
            for (int k = 0; k < count; k++) setup.spawnObjects.Add(pr);
            lists[i % 3].Add(setup);
        }
    }

    static PrefabRef Director(string name)
    {
        var go = Node("Enemy " + name + " Director", prefabs, Vector3.zero);
        go.AddComponent<PhotonView>();
        if (name == "Gnome") go.AddComponent<EnemyGnomeDirector>(); else go.AddComponent<EnemyBangDirector>();
        return Register("Enemies", go);
    }

    // Enemy - <Name>: parent, a hidden "Enable" holding the body (vision, health, voice, rigidbody)
    // and its animated visual; the Clown's visual carries a laser with a hurt collider.
    static GameObject EnemyPrefab(string name, float h)
    {
        var root = Node("Enemy - " + name, prefabs, Vector3.zero);
        root.AddComponent<PhotonView>();
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        var enable = Node("Enable", root.transform, Vector3.zero);
        enable.SetActive(false);
        var body = Node("Enemy", enable.transform, Vector3.zero);
        parent.Enemy = body.AddComponent<Enemy>();
        var col = body.AddComponent<CapsuleCollider>();
        col.center = Vector3.up * h / 2f;
        col.height = h;
        col.radius = Mathf.Min(0.5f, h / 3f);
        body.AddComponent<EnemyVision>();
        body.AddComponent<EnemyHealth>();
        if (name == "Banger") body.AddComponent<EnemyBang>();
        var voice = body.AddComponent<EnemyVoice>();
        voice.soundRoar = Sound(name + " Roar", 1.2f);
        voice.soundAttack = Sound(name + " Attack", 0.8f);
        voice.soundStep = Sound(name + " Step", 0.2f);
        var rbGo = Node("Rigidbody", body.transform, Vector3.up * h / 2f);
        parent.Enemy.Rigidbody = rbGo.AddComponent<EnemyRigidbody>();
        parent.Enemy.Rigidbody.rb = rbGo.AddComponent<Rigidbody>();
        parent.Enemy.Rigidbody.rb.isKinematic = true;

        var visual = Node("Visual", body.transform, Vector3.zero);
        var ctrl = new RuntimeAnimatorController { name = name + " Controller" };
        ctrl.animationClips = new[] { ("idle", 1f), ("walk", 0.8f), ("run", 0.6f), ("attack", 0.7f), ("spawn", 1.2f) }
            .Select(c => new AnimationClip { name = c.Item1, length = c.Item2, wrapMode = c.Item1 == "attack" || c.Item1 == "spawn" ? WrapMode.Once : WrapMode.Loop })
            .ToArray();
        visual.AddComponent<Animator>().runtimeAnimatorController = ctrl;
        Shape(PrimitiveType.Capsule, "Body", visual.transform, Vector3.up * h * 0.4f, new Vector3(h / 2.5f, h * 0.4f, h / 2.5f));
        Shape(PrimitiveType.Sphere, "Head", visual.transform, Vector3.up * h * 0.88f, Vector3.one * h / 4f);
        if (name == "Clown")
        {
            var laserGo = Node("Laser", visual.transform, Vector3.up * h * 0.8f);
            var laser = laserGo.AddComponent<SemiLaser>();
            laser.shootTransform = Node("Shoot Point", laserGo.transform, Vector3.forward * 0.3f).transform;
            var hurt = Node("Laser Hurt Collider", laserGo.transform, Vector3.zero);
            hurt.AddComponent<BoxCollider>().isTrigger = true;
            laser.hurtCollider = hurt.AddComponent<HurtCollider>();
            laser.hurtCollider.playerDamage = 20;
            hurt.SetActive(false);
        }
        return root;
    }

    static Sound Sound(string name, float seconds) =>
        new Sound { Sounds = new[] { AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false) } };

    static GameObject Node(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static GameObject Shape(PrimitiveType type, string name, Transform parent, Vector3 localPosition, Vector3 scale)
    {
        var go = GameObject.CreatePrimitive(type);
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localScale = scale;
        return go;
    }
}
