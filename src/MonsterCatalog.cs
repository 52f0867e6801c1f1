/*
 * Builds a cached list of monster entries, sorted by name, from the enemy director's setup lists.
 * It keeps one entry per distinct prefab that carries an EnemyParent and has a name not yet seen.
 * Each entry's roar and attack sounds come from reflecting over the Sound fields on the prefab's
 * components. Entries builds on demand, Invalidate clears the cache, and Find looks names up
 * case-insensitively through Entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace HideAndSeekMonster;

// Catalog of the game's monsters, read from the enemy director's setups. The voice cues
// (roar / attack) are picked from the Sound fields on each prefab's components by field name.
internal static class MonsterCatalog
{
    // Monsters whose names contain these are skipped.
    private static readonly string[] Excluded = { "hidden", "shadow child" };
    // Which prefab component fields play the monster's voice.
    private static readonly string[] RoarWords = { "roar", "scream", "notice", "growl", "chase", "aggro", "yell", "shout", "hiss", "laugh" };
    /// <summary>
    /// Matching is by substring of the lowercased field name, and a field that matches both lists
    /// feeds both roar and attack.
    /// </summary>
    private static readonly string[] AttackWords = { "attack", "bite", "slash", "hit", "swing", "stab", "kill", "grab", "eat" };

    internal class Entry
    {
        public string Name;
        public GameObject Prefab;
        public List<AudioClip> RoarClips = new();
        public List<AudioClip> AttackClips = new();
        public List<Sound> RoarSounds = new();
        public List<Sound> AttackSounds = new();
        public bool HasLaser;
        public EnemySetup Setup; // the enemy setup the prefab came from
        /// <summary>
        /// Computed on every read rather than stored in the entry.
        /// </summary>
        public AbilityType Ability => Abilities.For(this);
    }

    private static List<Entry> _entries;

    public static IReadOnlyList<Entry> Entries
    {
        // An empty list also counts as unbuilt, so a build that found nothing, for example with no
        // director yet, is retried on the next read.
        get { if (_entries == null || _entries.Count == 0) Build(); return _entries; }
    }

    public static Entry Find(string name) =>
        string.IsNullOrEmpty(name)
            ? null
            : Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only drops the cache; the rebuild happens on the next read of Entries.
    /// </summary>
    public static void Invalidate() => _entries = null;

    private static void Build()
    {
        _entries = new List<Entry>();
        var director = EnemyDirector.instance;
        // The list was already reset above, so a missing director leaves an empty catalog, not a
        // null one.
        if (director == null) return;
        // Collect the enemy setups from the director's difficulty lists and enemy list,
        // skipping missing lists and entries.
        var setups = new List<EnemySetup>();
        void AddAll(List<EnemySetup> list)
        {
            if (list != null) setups.AddRange(list.Where(s => s != null));
        }
        try
        {
            AddAll(director.enemiesDifficulty1);
            AddAll(director.enemiesDifficulty2);
            AddAll(director.enemiesDifficulty3);
            AddAll(director.enemyList);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"Enemy list read failed: {ex.Message}"); }

        var seenPrefabs = new HashSet<GameObject>();
        // Distinct removes setups listed in several lists by reference. With seenPrefabs, the
        // first setup in difficulty 1, 2, 3, then enemyList order becomes the entry's Setup.
        foreach (var setup in setups.Distinct())
        {
            if (setup.spawnObjects == null) continue;
            foreach (var spawn in setup.spawnObjects)
            {
                GameObject prefab = null;
                try { prefab = spawn?.Prefab; }
                catch (Exception ex) { Plugin.Log.LogDebug($"Prefab load failed: {ex.Message}"); }
                // HashSet.Add returns false for a prefab already handled, so each prefab is
                // processed once even if several setups spawn it.
                if (prefab == null || !seenPrefabs.Add(prefab)) continue;

                // EnemyParent may sit on a child; prefabs without one are skipped.
                var parentComp = prefab.GetComponentInChildren<EnemyParent>(true);
                if (parentComp == null) continue;
                // Without an enemyName, a prefab called "Enemy - Foo" gives the name "Foo".
                var name = !string.IsNullOrEmpty(parentComp.enemyName)
                    ? parentComp.enemyName
                    : prefab.name.Replace("Enemy - ", "").Trim();
                if (Excluded.Any(x => name.ToLowerInvariant().Contains(x))) continue;
                // This duplicate check is case-sensitive ordinal, unlike the case-insensitive
                // comparison Find uses.
                if (_entries.Any(e => e.Name == name)) continue; // same monster may appear in several setups
                var entry = new Entry { Name = name, Prefab = prefab, Setup = setup };
                // Any exception during the lookup leaves HasLaser false.
                try { entry.HasLaser = prefab.GetComponentInChildren<SemiLaser>(true) != null; }
                catch { }
                CollectSounds(prefab, entry);
                _entries.Add(entry);
            }
        }
        _entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        Plugin.Log.LogInfo($"Monster catalog: {_entries.Count} monsters");
        foreach (var e in _entries)
            Plugin.Log.LogInfo($"  - {e.Name} (prefab '{e.Prefab.name}', roar sounds {e.RoarClips.Count}, attack sounds {e.AttackClips.Count}{(e.HasLaser ? ", LASER" : "")})");
    }

    private static void CollectSounds(GameObject prefab, Entry entry)
    {
        var allClips = new List<AudioClip>();
        var allSounds = new List<Sound>();
        // Passing true includes components on inactive children.
        foreach (var comp in prefab.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (comp == null) continue;
            // Without DeclaredOnly this also returns inherited public fields, but private fields
            // declared in base classes are not returned.
            foreach (var f in comp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Only fields declared exactly as Sound are read; fields typed as a subclass are
                // skipped.
                if (f.FieldType != typeof(Sound)) continue;
                Sound s;
                try { s = f.GetValue(comp) as Sound; } catch { continue; }
                if (s?.Sounds == null) continue;
                var clips = s.Sounds.Where(c => c != null).ToList();
                if (clips.Count == 0) continue;
                var fname = f.Name.ToLowerInvariant();
                if (RoarWords.Any(fname.Contains))
                {
                    entry.RoarClips.AddRange(clips);
                    entry.RoarSounds.Add(s);
                }
                if (AttackWords.Any(fname.Contains))
                {
                    entry.AttackClips.AddRange(clips);
                    entry.AttackSounds.Add(s);
                }
                // Every non-empty Sound goes into the fallback pools, whether or not its field
                // name matched.
                allClips.AddRange(clips);
                // Voice-like: contains some longer (>0.6s) clip.
                if (clips.Any(c => c.length > 0.6f)) allSounds.Add(s);
            }
        }
        // No named hints: fall back to the longer clips / sounds in the data.
        if (entry.RoarClips.Count == 0)
            entry.RoarClips.AddRange(allClips.Where(c => c.length > 0.6f).Take(6));
        // Attack falls back to the roar clips, which may themselves be fallbacks. With no named
        // fields and ten clips over 0.6s, roar gets the first six and attack the same six. With no
        // long clips both stay empty.
        if (entry.AttackClips.Count == 0) entry.AttackClips.AddRange(entry.RoarClips);
        if (entry.RoarSounds.Count == 0)
            entry.RoarSounds.AddRange(allSounds.Take(4));
        // Sounds follow the same pattern as clips, capped at four voice-like Sound objects.
        if (entry.AttackSounds.Count == 0) entry.AttackSounds.AddRange(entry.RoarSounds);
    }
}
