// Stand-in for the game's run and level classes: RunManager, Level, LevelValuables, LevelGenerator, LevelPoint, GameDirector, TruckSafetySpawnPoint.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Shop, Lobby, LobbyMenu, MainMenu, Arena }
    internal const string Shop = "Level - Shop", Lobby = "Level - Lobby", LobbyMenu = "Level - Lobby Menu",
        MainMenu = "Level - Main Menu", Arena = "Level - Arena";
    static readonly string[] MoonNames = { "New Moon", "Crescent Moon", "Half Moon", "Gibbous Moon", "Full Moon" };

    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;
    internal int moonLevel;
    internal readonly Dictionary<string, Level> otherLevels = new Dictionary<string, Level>();
    int regenFrames;

    void Awake() => instance = this;

    // Picks the next run level: any but the current one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        var pool = levels.Where(l => l != levelCurrent).ToList();
        if (pool.Count == 0) pool = levels;
        levelCurrent = pool[Random.Range(0, pool.Count)];
    }

    // A new moon phase every five levels.
    public void UpdateMoonLevel() => moonLevel = Mathf.Min(MoonNames.Length - 1, levelsCompleted / 5);

    public string MoonGetName(int _moonLevel) => _moonLevel >= 0 && _moonLevel < MoonNames.Length ? MoonNames[_moonLevel] : "";

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_completedLevel) levelsCompleted++;
        UpdateMoonLevel();
        string other = _changeLevelType switch
        {
            ChangeLevelType.Shop => Shop, ChangeLevelType.Lobby => Lobby, ChangeLevelType.LobbyMenu => LobbyMenu,
            ChangeLevelType.MainMenu => MainMenu, ChangeLevelType.Arena => Arena, _ => null
        };
        if (other == null) SetRunLevel();
        else
        {
            if (!otherLevels.TryGetValue(other, out var l)) otherLevels[other] = l = Level.Create(other, other.Substring(8));
            levelCurrent = l;
        }
        // The old level goes at once; the new one is built a few frames later.
        foreach (var o in FindObjectsOfType<PhysGrabObject>()) if (o.transform.parent == null) Destroy(o.gameObject);
        foreach (var p in PlayerAvatar.all) p.physGrabber?.ReleaseObject(-1, 0.1f);
        if (LevelGenerator.Instance != null) Destroy(LevelGenerator.Instance.gameObject);
        EnemyDirector.instance?.enemiesSpawned.Clear();
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        regenFrames = 10;
    }

    void Update()
    {
        if (regenFrames > 0 && --regenFrames == 0 && LevelGenerator.Instance != null) LevelGenerator.Instance.Generate();
    }
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();

    internal static Level Create(string name, string narrative)
    {
        var l = CreateInstance<Level>();
        l.name = name;
        l.NarrativeName = narrative;
        return l;
    }
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();

    internal IEnumerable<PrefabRef> All => tiny.Concat(small).Concat(medium).Concat(big).Concat(wide).Concat(tall).Concat(veryTall);
}

// Builds the current level under its own object: floor, truck, level points, valuables and enemies.
// A bigger run (more levels completed) makes a wider map with more of everything.
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() => Instance = this;

    internal void Generate()
    {
        int size = RunManager.instance.levelsCompleted + 1;
        var floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.transform.SetParent(transform, false);
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(500f, 1f, 500f);
        new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>().transform.SetParent(transform, false);
        for (int i = 0; i < 4; i++) Point(Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * 4f, true);

        var level = RunManager.instance.levelCurrent;
        if (SemiFunc.RunIsLevel())
        {
            float radius = 15f + 3f * size;
            var far = new List<Vector3>();
            for (int i = 0; i < 4 + 2 * size; i++)
                far.Add(Point(Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(12f, radius), false));
            var valuables = level.ValuablePresets.SelectMany(v => v.All).Where(p => p.IsValid()).ToList();
            for (int i = 0; i < 3 + size && valuables.Count > 0; i++)
            {
                var pos = far[Random.Range(0, far.Count)] + new Vector3(Random.Range(-1f, 1f), 0.2f, Random.Range(-1f, 1f));
                Instantiate(valuables[Random.Range(0, valuables.Count)].Prefab, pos, Quaternion.identity, transform);
            }
            var dir = EnemyDirector.instance;
            var pool = dir.enemiesDifficulty1.Concat(dir.enemiesDifficulty2).Concat(dir.enemiesDifficulty3).ToList();
            dir.enemyList = pool.OrderBy(_ => Random.value).Take(1 + size / 3).ToList();
            foreach (var setup in dir.enemyList) EnemySpawn(setup, far[Random.Range(0, far.Count)]);
        }
        Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        GameStandIn.PlaceAtTruck();
    }

    Vector3 Point(Vector3 pos, bool startRoom)
    {
        var p = new GameObject("Level Point").AddComponent<LevelPoint>();
        p.inStartRoom = startRoom;
        p.transform.SetParent(transform, false);
        p.transform.position = pos;
        return pos;
    }

    // Spawns every object of the setup at the position; a group director there leads the rest.
    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        EnemyGroup group = null;
        int n = 0;
        foreach (var pr in enemySetup.spawnObjects)
        {
            var go = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, position, Quaternion.identity)
                : Instantiate(pr.Prefab, position, Quaternion.identity);
            if (go == null) continue;
            go.transform.SetParent(transform, true);
            var ep = go.GetComponent<EnemyParent>();
            if (ep == null) { group = go.GetComponent<EnemyGroup>(); continue; }
            ep.firstSpawnPointUsed = true;
            // The first stands on the spot, the others in a ring of 1 m around it.
            ep.Enemy.transform.position = position + (n == 0 ? Vector3.zero : Quaternion.Euler(0f, n * 60f, 0f) * Vector3.forward);
            n++;
            ep.Spawn();
            if (group != null) { group.members.Add(ep.Enemy); ep.Enemy.group = group; }
            EnemyDirector.instance.enemiesSpawned.Add(ep);
        }
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
    public Camera MainCamera;

    void Awake() => instance = this;
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}
