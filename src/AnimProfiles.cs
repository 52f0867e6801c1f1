/*
 * Builds a per-monster animation Profile by layering three sources in order: the Generic role
 * specs, a BuiltIn line for the monster, then the monster's entries from a user file that is read
 * once and cached in _user. For and SaveUser share that cache, and both call LoadUser first so it
 * is filled before use. Parse turns a role's spec expression into a Track of clip Steps, using
 * FindClip and WordMatches to pick clips by name words. DumpAll logs every clip in the monster
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace HideAndSeekMonster;

// Role mapping (idle / walk / run / jump / fall / attack ...) per monster, flags, and procedural
// entries. User settings, when present, live in a single file whose lines REPLACE the matching
// role lines of the built-in defaults -- so a user can correct one role without touching the rest.
internal static class AnimProfiles
{
    /// <summary>
    /// Apply sets the flags, Bob, ActTime and Specs, where a later layer overwrites an earlier one.
    /// The four lists use AddRange, so built-in and user entries for a monster are both kept. Specs
    /// maps a role key to its spec expression.
    /// </summary>
    internal class Profile { public bool Flip, Hidden, NoClips, LockRoot; public float Bob, ActTime = 0.5f; public readonly Dictionary<string, string> Specs = new Dictionary<string, string>(); public readonly List<string> Proc = new List<string>(), HideParts = new List<string>(), KeepScale = new List<string>(), Smooth = new List<string>(); }
    /// <summary>
    /// The first six names here are the roles that Generic gives every monster.
    /// </summary>
    internal static readonly string[] Roles = { "idle", "walk", "run", "jump", "fall", "attack", "special", "charge", "c-idle", "c-walk", "c-jump", "c-fall", "pickup", "throw" };

    /// <summary>
    /// This one proc string is shared by the "snatcher" and "pony" keys. Apply keeps each
    /// comma-separated entry as written in Profile.Proc and does not parse it.
    /// </summary>
    const string Pony = "proc=swing L Front Upper Leg Main:x:38:0, swing R Front Upper Leg Main:x:38:30, swing L Hind Thigh Main:x:34:180, swing R Hind Thigh Main:x:34:210, swing L Front Forearm Main:x:30:70, swing R Front Forearm Main:x:30:100, swing L Hind Gaskin Main:x:26:250, swing R Hind Gaskin Main:x:26:280, swing @root:x:2:90, bounce @root:y:0.03, swing Neck Main:x:4:270, idle Neck Main:x:3, act @root:x:-20, act Neck Main:x:-25, chomp Head Main:x:-35";

    /// <summary>
    /// Each value is a role expression in which the '|' alternatives are tried in order and a
    /// "!word" excludes clips matching that word. For walk, a clip matching "walk" wins; otherwise
    /// "move" is tried without intro, outro, slow or pickup.
    /// </summary>
    static readonly Dictionary<string, string> Generic = new Dictionary<string, string>
    {
        ["idle"] = "idle !break !pickup !stun !float|idle !break !stun",
        ["walk"] = "walk|move !intro !outro !slow !pickup|move !intro !outro !pickup|crawl !attack",
        ["run"]  = "run !intro !outro|chase !begin !bite",
        ["jump"] = "jump !attack !pickup !impulse",
        ["fall"] = "fall !attack !pickup|falling !attack !pickup",
        ["attack"] = "attack !crawl !jump !falling !land !player !lookunder !charge !delay|melee|bite|chomp",
    };

    /// <summary>
    /// Keys are lowercase, to match the lowered name in For. Each value is an Apply line of
    /// ';'-separated tokens, each either a bare flag or key=value. Any key that is not a known
    /// setting becomes a role spec, which is why "init" and "charge" land in Specs.
    /// </summary>
    static readonly Dictionary<string, string> BuiltIn = new Dictionary<string, string>
    {
        ["animal"]       = "flip",
        ["apex predator"] = "charge=duck trans > duck attack~",
        ["elsa"] = "init=small spawn > small transform | small spawn > big transform | big transform | small transform; idle=small transform@0.97-1*0; keepscale=Head Constraint Parent, ANIM SHR_head, *HEAD SHARED*; smooth=ANIM ROOT; acttime=0.28; walk=big chase; run=big chase; jump=big jump; fall=big falling; charge=big chase*1.3~; proc=idle ANIM BIG BODY UPPER:x:3",
        ["reaper"] = "walk=runner - move !intro !outro; run=runner - move !intro !outro; charge=attack player~; attack=attack player; jump=runner - jump; fall=runner - falling",
        ["rugrat"] = "walk=valuablethrower - move !slow !pickup; c-idle=pickup idle; c-walk=pickup move !slow; c-jump=pickup jump; c-fall=pickup fall; pickup=pickup intro; throw=pickup outro",
        ["banger"] = "attack=bang fuse",
        ["upscream"] = "special=upscream - attack",
        ["bowtie"] = "special=scream intro > scream@0-0.5",
        ["gambit"] = "walk=walk cycle; attack=open mouth; special=open mouth > trap player@0-0.6; lockroot",
        ["mentalist"] = "special=floater - chargeattack > floater - attack",
        ["birthday boy"] = "special=blow balloon",
        ["chef"] = "charge=tumbler - tell~; bob=0.15",
        ["headman"] = "noclips",
        ["headgrab"] = "walk=headgrabber - move !intro !outro !fast !head; run=move fast !intro !outro; attack=attack 01@0-0.5; charge=attack 01~",
        ["robe"] = "walk=robe targetplayer|robe idle; charge=robe attack~; attack=robe attack",
        ["clown"] = "walk=beamer - move !intro !outro !fast; run=move fast; attack=beamer - melee; special=attack intro > beamer - attack !intro !outro~",
        ["huntsman"] = "walk=hunter - move !intro !outro; attack=hunter - aim > hunter - shoot@0-0.4; special=hunter - aim > hunter - shoot@0-0.4",
        ["trudge"] = "walk=slow walker - move !intro !outro; attack=slow walker - attack@0.3-0.7; special=slow walker - attack@0.3-0.7",
        ["cleanup crew"] = "walk=bomb thrower - move !intro !outro !fast !head; run=move fast !intro !outro; attack=bomb thrower - melee !torso; special=bomb thrower - attack !torso",
        ["bella"] = "hidepart=Whole mesh CODE Main*, Hand ANIM*, Feet ANIM*, Foot ANIM*; proc=spin rotation_transform:x:300, spin pedal_crank:x:250",
        ["loom"] = "noclips",
        ["oogly"] = "proc=hover @root:y:0.1, idle Hand Left Main*:x:6, idle Finger1_Index_Main:x:10:1, idle Finger1_middle_Main:x:10:2, idle Finger1_little_Main:x:10:3, idle Thumb1_Main:x:10:1.5, chomp Hand Left Main*:x:-30",
        ["snatcher"] = Pony,
        ["pony"] = Pony,
        ["spewer"] = "proc=hover @root:y:0.12, idle Head:z:5, idle Start Source:x:15:0, idle Mid Source:x:12:1, idle End Source:x:12:2, spec enemy slow mouth flying top:x:30, spec enemy slow mouth flying bot:x:-30, chomp enemy slow mouth flying top:x:25, chomp enemy slow mouth flying bot:x:-25",
        ["heart hugger"] = "proc=idle Segment 1:z:4:0, idle Segment 2:z:5:1, idle Segment 3:z:6:2, idle Segment 4:z:6:3, idle Segment 5:x:5:1, idle Arm Left Segment 1:z:10:0, idle Arm Right Segment 1:z:10:2, breathe Breathe Scale Parent 1::0.04, breathe Breathe Scale Parent 2::0.04:1, chomp Head Segment 1:y:-30, chomp Head Segment 2:y:30, spec Head Segment 1:y:-20, spec Head Segment 2:y:20",
        ["peeper"] = "noclips",
    };
    /// <summary>
    /// This stays null until LoadUser runs. It then maps a lowercased monster name to its
    /// role/value pairs and is not read from disk again.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> _user;
    internal static string UserFile => Path.Combine(BepInEx.Paths.ConfigPath, "HideAndSeekMonster.animations.cfg");

    /// <summary>
    /// Because the layers are applied in this order, user values beat built-in ones, which beat
    /// Generic. A null monster is treated as an empty name, so it gets the Generic roles plus any
    /// user entry stored under "".
    /// </summary>
    public static Profile For(string monster)
    {
        Profile p = new Profile();
        foreach (KeyValuePair<string, string> kv in Generic) p.Specs[kv.Key] = kv.Value;
        string name = (monster ?? "").ToLowerInvariant();
        if (BuiltIn.TryGetValue(name, out string built)) Apply(p, built);
        LoadUser();
        // Each stored pair is rebuilt as "key=value" and passed through Apply. A user "flip=0"
        // therefore clears a built-in flag, and "walk=-" removes the walk role.
        if (_user.TryGetValue(name, out Dictionary<string, string> roles))
            foreach (KeyValuePair<string, string> kv in roles) Apply(p, kv.Key + "=" + kv.Value);
        return p;
    }

    static void Apply(Profile p, string line)
    {
        // A ';' inside a value would split it, so role specs use '>' and '|' instead.
        foreach (string raw in line.Split(';'))
        {
            string tok = raw.Trim();
            if (tok.Length == 0) continue;
            int eq = tok.IndexOf('=');
            string key = (eq < 0 ? tok : tok.Substring(0, eq)).Trim().ToLowerInvariant();
            string val = eq < 0 ? "" : tok.Substring(eq + 1).Trim();
            // Any value except "0" or "false" turns the flag on, including the empty value of a
            // bare token such as "noclips".
            if (key == "flip") p.Flip = val != "0" && val != "false";
            else if (key == "hidden") p.Hidden = val != "0" && val != "false";
            else if (key == "noclips") p.NoClips = val != "0" && val != "false";
            else if (key == "lockroot") p.LockRoot = val != "0" && val != "false";
            else if (key == "proc") p.Proc.AddRange(val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            else if (key == "smooth") p.Smooth.AddRange(val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            else if (key == "keepscale") p.KeepScale.AddRange(val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            else if (key == "hidepart") p.HideParts.AddRange(val.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            else if (key == "bob") float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out p.Bob);
            else if (key == "acttime") float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out p.ActTime);
            else if (val == "" || val == "-") p.Specs.Remove(key);
            else p.Specs[key] = val;
        }
    }

    static void LoadUser()
    {
        // The cache is assigned before the file is read, so a missing or unreadable file leaves it
        // empty and is never retried.
        if (_user != null) return;
        _user = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            if (!File.Exists(UserFile)) return;
            foreach (string raw in File.ReadAllLines(UserFile))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped, which lets the header
                // written by SaveUser be read back.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Only the first '|' separates the name, so '|' alternatives inside the role specs
                // survive.
                int bar = line.IndexOf('|');
                if (bar < 0) continue;
                string name = line.Substring(0, bar).Trim().ToLowerInvariant();
                // Repeated lines for one monster merge into one dictionary, and a later pair
                // overwrites an earlier one with the same role.
                if (!_user.TryGetValue(name, out Dictionary<string, string> roles)) _user[name] = roles = new Dictionary<string, string>();
                foreach (string pair in line.Substring(bar + 1).Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    string k = (eq < 0 ? pair : pair.Substring(0, eq)).Trim().ToLowerInvariant();
                    // A pair with no '=' is stored as "1", so a bare "lockroot" becomes lockroot=1
                    // and Apply reads it as true. Empty keys from trailing ';' are dropped.
                    if (k.Length != 0) roles[k] = eq < 0 ? "1" : pair.Substring(eq + 1).Trim();
                }
            }
            Plugin.Log.LogInfo("[Anim] loaded tuning for " + _user.Count + " monster(s) from " + UserFile);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Anim] could not read " + UserFile + ": " + ex.Message); }
    }

    // Rewrites the file with this monster's updated roles; empty spec removes the role.
    public static void SaveUser(string monster, string role, string spec)
    {
        // Loading first keeps every other monster's entries when the whole file is rewritten
        // below.
        LoadUser();
        string name = (monster ?? "").ToLowerInvariant();
        if (!_user.TryGetValue(name, out Dictionary<string, string> roles)) _user[name] = roles = new Dictionary<string, string>();
        // An empty or null spec removes the role from the cache, so the matching Generic or
        // built-in role applies again.
        if (string.IsNullOrEmpty(spec)) roles.Remove(role); else roles[role] = spec;
        try
        {
            var lines = new List<string> { "# R.E.P.O. Hide 'n Seek – animation tuning (written by the F7 animation tuner).",
                                           "# monster name | role=spec; role=spec   (send this file to the developer to make it the default)" };
            // Monsters left with no roles are left out, and names are sorted. Each line uses the
            // "name | k=v; k=v" form that LoadUser parses.
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in _user.Where(x => x.Value.Count > 0).OrderBy(x => x.Key))
                lines.Add(kv.Key + " | " + string.Join("; ", kv.Value.Select(x => x.Key + "=" + x.Value)));
            File.WriteAllLines(UserFile, lines);
            Plugin.Log.LogInfo("[Anim] saved " + monster + " " + role + "=" + spec);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Anim] could not write " + UserFile + ": " + ex.Message); }
    }

    // Logs every animation any catalog monster carries, with its length, so role mappings are
    // picked from real data. Animator clips are listed first, then legacy Animation clips.
    public static void DumpAll()
    {
        // Output is gathered into one string so the dump appears as a single log entry.
        var sb = new StringBuilder("[AnimDump] all monster animations:\n");
        foreach (MonsterCatalog.Entry e in MonsterCatalog.Entries)
        {
            sb.Append("  ").Append(e.Name).Append(" (").Append(e.Prefab != null ? e.Prefab.name : "?").Append(")\n");
            // A catalog entry with no prefab is still listed, as "?", but has nothing to scan.
            if (e.Prefab == null) continue;
            // Passing true includes inactive children, so animators on disabled parts are listed
            // too.
            foreach (Animator a in e.Prefab.GetComponentsInChildren<Animator>(true))
            {
                RuntimeAnimatorController ctl = a.runtimeAnimatorController;
                if (ctl == null) continue;
                sb.Append("    animator ").Append(a.name).Append(" / ").Append(ctl.name).Append(": ");
                // Controllers can list the same clip once per state, so clips are grouped by name
                // and only the first one's length and looping flag are shown, e.g. "walk (1.20s
                // loop)".
                sb.Append(string.Join(", ", ctl.animationClips.Where(x => x != null).GroupBy(x => x.name)
                    .Select(g => string.Format("{0} ({1:0.00}s{2})", g.Key, g.First().length, g.First().isLooping ? " loop" : ""))));
                sb.Append('\n');
            }
            foreach (Animation a in e.Prefab.GetComponentsInChildren<Animation>(true))
            {
                var names = new List<string>();
                foreach (AnimationState st in a) if (st != null && st.clip != null) names.Add(string.Format("{0} ({1:0.00}s)", st.clip.name, st.clip.length));
                sb.Append("    legacy animation ").Append(a.name).Append(": ").Append(string.Join(", ", names)).Append('\n');
            }
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    // clip[@from-to][*speed][~]; a role's expression chains steps through '>' and offers
    // alternatives through '|' (the first alternative whose clip is found is used).
    // from/to are fractions of the clip; "~" marks the track as looping. A number has at most one
    // dot and at least one digit.
    const string StepNum = @"(?=\.?[0-9])[0-9]*\.?[0-9]*";
    static readonly System.Text.RegularExpressions.Regex StepRx =
        new System.Text.RegularExpressions.Regex(@"^(?<k>.*?)(?:@(?<a>" + StepNum + @")\s*-\s*(?<b>" + StepNum + @"))?(?:\*(?<s>" + StepNum + @"))?\s*(?<l>~)?\s*$");
    internal class Step
    {
        public AnimationClip Clip; public int ClipIndex;
        public float A = 0f, B = 1f, Speed = 1f;
        public float Seconds => Speed > 0 ? Mathf.Max(0.05f, (B - A) * Clip.length / Speed) : float.PositiveInfinity;
        public string Text;
    }
    /// <summary>
    /// Loop belongs to the whole track and is set when any chosen step carried '~'.
    /// </summary>
    internal class Track { public string Role; public List<Step> Steps = new List<Step>(); public bool Loop; }

    /// <summary>
    /// Each '&gt;' piece becomes one step, in order. A piece whose alternatives all fail is
    /// dropped, while the rest of the chain is kept. It returns null when the spec is empty or no
    /// step was found.
    /// </summary>
    public static Track Parse(string role, string spec, IList<AnimationClip> clips)
    {
        if (string.IsNullOrEmpty(spec)) return null;
        var track = new Track { Role = role };
        foreach (string cut in spec.Split('>'))
        {
            Step step = null;
            foreach (string raw in cut.Split('|'))
            {
                System.Text.RegularExpressions.Match m = StepRx.Match(raw.Trim());
                if (!m.Success) continue;
                AnimationClip clip = FindClip(m.Groups["k"].Value, clips);
                if (clip == null) continue;
                var cul = CultureInfo.InvariantCulture;
                // ClipIndex is the clip's index in the list passed in, so it only has meaning against
                // that same list.
                step = new Step { Clip = clip, ClipIndex = clips.IndexOf(clip), Text = raw.Trim() };
                if (m.Groups["a"].Success)
                {
                    step.A = Mathf.Clamp01(float.Parse(m.Groups["a"].Value, cul));
                    step.B = Mathf.Clamp01(float.Parse(m.Groups["b"].Value, cul));
                }
                // A reversed or empty range is widened. "@0.7-0.3" becomes 0.7 to 0.75, and "@1-1"
                // stays 1 to 1, which Seconds raises to 0.05 s.
                if (step.B <= step.A) step.B = Mathf.Min(1f, step.A + 0.05f);
                // Speed is not clamped here; Seconds handles zero and negative values.
                if (m.Groups["s"].Success) step.Speed = float.Parse(m.Groups["s"].Value, cul);
                // Only the alternative that was used can set Loop. A '~' on an alternative whose
                // clip was not found has no effect.
                if (m.Groups["l"].Success) track.Loop = true;
                // The first alternative that has a clip wins, and the later alternatives are not
                // tried.
                break;
            }
            if (step != null) track.Steps.Add(step);
        }
        return track.Steps.Count > 0 ? track : null;
    }

    // An exact (case-insensitive) name wins; otherwise every plain word must match the clip name
    // and no "!word" may. Ties favor the shorter (least decorated) name.
    public static AnimationClip FindClip(string query, IList<AnimationClip> clips)
    {
        string q = query.Trim().ToLowerInvariant();
        if (q.Length == 0) return null;
        AnimationClip exact = clips.FirstOrDefault(c => c.name.ToLowerInvariant() == q);
        if (exact != null) return exact;
        // Words are split on single spaces and stripped to a-z, 0-9 and '!'. For "runner - move
        // !intro", this gives runner, move and !intro, and the lone "-" becomes empty and is
        // dropped.
        string[] words = q.Split(' ').Select(w => System.Text.RegularExpressions.Regex.Replace(w, "[^a-z0-9!]", "")).Where(w => w.Length > 0 && w != "!").ToArray();
        string[] need = words.Where(w => w[0] != '!').ToArray(), not = words.Where(w => w[0] == '!' && w.Length > 1).Select(w => w.Substring(1)).ToArray();
        // A query made only of exclusions finds no clip.
        if (need.Length == 0) return null;
        // OrderBy is stable, so among names of equal length the first in list order wins.
        return clips.Where(c => need.All(w => WordMatches(c.name, w)) && !not.Any(w => WordMatches(c.name, w)))
                    .OrderBy(c => c.name.Length).FirstOrDefault();
    }

    // Word match: a whole alphanumeric component of the name, or (for words of six or more
    // characters) a substring of the punctuation-free name.
    internal static bool WordMatches(string name, string w)
    {
        string lower = name.ToLowerInvariant();
        // For "Runner_Move_Fast" the parts are runner, move and fast, so "move" matches.
        if (System.Linq.Enumerable.Contains(System.Text.RegularExpressions.Regex.Split(lower, "[^a-z0-9]+"), w)) return true;
        // "runnermove" matches the same name as a substring of "runnermovefast", but "fast" does
        // not match "Breakfast" because it is under six letters. The same rule governs exclusions,
        // so "!intro" does not exclude a clip named "MoveIntro".
        return w.Length >= 6 && System.Text.RegularExpressions.Regex.Replace(lower, "[^a-z0-9]", "").Contains(w);
    }

}
