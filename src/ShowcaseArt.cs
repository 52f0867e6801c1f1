/*
 * Plays looping animated pictures stored as embedded resources. index.txt gives, for each key, the
 * duration of each frame in milliseconds and is parsed once. The PNG frames are decoded only for
 * the key currently requested. Only one key's frames are cached: asking Frame for a different key
 * unloads the old textures before loading the new ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HideAndSeekMonster;

internal static class ShowcaseArt
{
    /// <summary>
    /// Maps a key to its per-frame durations in ms. It is built on first access and then reused.
    /// </summary>
    private static Dictionary<string, int[]> _index;
    /// <summary>
    /// _loadedKey and _frames describe the single cached frame set. Unload clears both.
    /// </summary>
    private static string _loadedKey;
    private static Texture2D[] _frames;

    private static Dictionary<string, int[]> Index
    {
        get
        {
            if (_index != null) return _index;
            _index = new Dictionary<string, int[]>();
            string text = ReadText("showcase/index.txt");
            // A missing index leaves an empty dictionary cached, so Has is false for every key and
            // reading is not retried.
            if (text == null) { Plugin.Log.LogWarning("[Showcase] index.txt missing in the DLL"); return _index; }
            foreach (string line in text.Split('\n'))
            {
                // A line is split on "|": the first field is the key, the third holds the
                // comma-separated durations, and the second is ignored. Lines with fewer than
                // three fields are skipped, a repeated key keeps its last line, and an unparsable
                // duration becomes 100.
                string[] parts = line.Trim().Split('|');
                if (parts.Length < 3) continue;
                _index[parts[0]] = parts[2].Split(',').Select(s => int.TryParse(s, out int v) ? v : 100).ToArray();
            }
            return _index;
        }
    }

    public static bool Has(string key) => key != null && Index.ContainsKey(key);

    private static Stream Open(string name) =>
        typeof(ShowcaseArt).Assembly.GetManifestResourceStream(name);

    /// <summary>
    /// Returns null when the resource does not exist.
    /// </summary>
    private static string ReadText(string name)
    {
        using (Stream s = Open(name))
        {
            if (s == null) return null;
            using (StreamReader r = new StreamReader(s)) { return r.ReadToEnd(); }
        }
    }

    /// <summary>Texture for the current time (frames looped by their duration). Null if the key has no art.</summary>
    public static Texture2D Frame(string key, float time)
    {
        if (!Has(key)) return null;
        // Switching keys reloads. Alternating between two keys every call therefore decodes PNGs
        // every time.
        if (_loadedKey != key) Load(key);
        if (_frames == null || _frames.Length == 0) return null;
        // Example with durations 100,200,300 (total 600): at time 1.45 s, 1450 % 600 = 250, and
        // 250 − 100 = 150 < 200, so frame 1 is shown.
        int[] ms = Index[key];
        if (_frames.Length == 1) return _frames[0];
        int total = ms.Sum();
        if (total <= 0) return _frames[0];
        int ms_in_loop = (int)(time * 1000f) % total;
        // The loop is bounded by both arrays because skipped PNGs make _frames shorter than the
        // duration list. Later frames then pair with the wrong durations.
        for (int i = 0; i < _frames.Length && i < ms.Length; i++)
        {
            if (ms_in_loop < ms[i]) return _frames[i];
            ms_in_loop -= ms[i];
        }
        // Reached when time falls past the durations that have matching frames, and gives the last
        // loaded frame.
        return _frames[_frames.Length - 1];
    }

    private static void Load(string key)
    {
        Unload();
        _loadedKey = key;
        // Expects the resources to be named key_0.png, key_1.png and so on. A missing stream is
        // skipped without an entry.
        int count = Index[key].Length;
        List<Texture2D> list = new List<Texture2D>();
        for (int i = 0; i < count; i++)
        {
            byte[] data;
            using (Stream s = Open($"showcase/{key}_{i}.png"))
            {
                if (s == null) continue;
                data = new byte[s.Length];
                int read = 0;
                // Read may return fewer bytes than asked for, so it loops until the buffer is full
                // or the stream ends.
                while (read < data.Length)
                {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            // The 2×2 size is only a starting value, because LoadImage resizes the texture to the
            // PNG.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGB24, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // A failed decode destroys the texture and drops that frame.
            if (!t.LoadImage(data, false)) { Object.Destroy(t); continue; }
            // Compression for more FPS; on failure the texture stays uncompressed
            try { t.Compress(false); t.Apply(updateMipmaps: false, makeNoLongerReadable: true); }
            catch { }
            list.Add(t);
        }
        _frames = list.ToArray();
        Plugin.Log.LogInfo($"[Showcase] '{key}': {_frames.Length} frame(s) loaded");
    }

    /// <summary>
    /// Destroys the cached textures. It is also called by Load before switching keys.
    /// </summary>
    public static void Unload()
    {
        if (_frames != null)
            foreach (Texture2D t in _frames)
                if (t != null) Object.Destroy(t);
        _frames = null;
        _loadedKey = null;
    }
}
