/*
 * Supplies the player-visible texts of the hide-and-seek mod in German or English. Most members
 * are expression-bodied static properties or methods that check De each time they are read, so
 * nothing is cached and a language change shows up on the next read. Callers pass in runtime
 * values such as seconds, counts, names, key labels and distances, and the methods format them
 * into a finished line. Switch expressions map ability types and shop item types to names,
 * descriptions and alert lines, and each has a fallback for values it does not list. A few texts
 * also read config values directly.
 */
namespace HideAndSeekMonster
{
    /// <summary>
    /// All user-facing texts in German and English, picked by the in-game language setting.
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// Reads Plugin.Language.Value on every access and compares it only against
        /// UiLanguage.Deutsch. Any other value, including a language added to the enum later, falls
        /// through to the English branch of every text in this class.
        /// </summary>
        private static bool De => Plugin.Language.Value == UiLanguage.Deutsch;

        // ---------------------------------------------------------------- menu

        public static string MenuTitle => "Hide & Seek – Monster";
        /// <summary>
        /// Uses the same De ? german : english pattern as most members below. Because the property
        /// is re-evaluated on each read, a menu that redraws every frame switches language
        /// immediately after the setting changes.
        /// </summary>
        public static string HostOnly => De ? "Nur der Host kann eine Runde starten." : "Only the host can start a round.";
        public static string OnlyInLevel => De ? "Runden können nur in einem Level gestartet werden." : "Rounds can only be started inside a level.";
        /// <summary>
        /// Heading above the seeker choice; the Random entry on the next line is the label for
        /// letting chance pick instead of naming a player.
        /// </summary>
        public static string ChooseSeeker => De ? "Wer ist der Seeker (Monster)?" : "Who is the seeker (monster)?";
        public static string Random => De ? "Zufällig" : "Random";
        public static string PickStart => De ? "Sucht euch euer Item aus! [I]" : "Pick your item! [I]";
        public static string PickOver => De ? "Item-Zeit vorbei – jetzt verstecken!" : "Item time over – go hide!";
        /// <summary>
        /// The German form puts a space between the number and "s" and the English form does not.
        /// For example, s = 12 gives "Item aussuchen: 12 s" or "Pick your item: 12s".
        /// </summary>
        public static string PickCountdown(int s) => De ? $"Item aussuchen: {s} s" : $"Pick your item: {s}s";
        /// <summary>
        /// mine selects the wording for a player who has already pressed done, offering to take it
        /// back. The n/total tally is appended in grey through a rich-text colour tag in both
        /// languages. For example, key "K", mine false, n 2, total 5 in English gives "[K] done /
        /// skip  &lt;color=#a0a0a0&gt;(2/5 done)&lt;/color&gt;".
        /// </summary>
        public static string PickSkip(string key, bool mine, int n, int total) =>
            (De ? (mine ? $"[{key}] fertig zurücknehmen" : $"[{key}] fertig / überspringen")
                : (mine ? $"[{key}] take back done" : $"[{key}] done / skip")) +
            $"  <color=#a0a0a0>({n}/{total} {(De ? "fertig" : "done")})</color>";
        /// <summary>
        /// Shown when an action is refused because the player is stunned. Only the text lives here;
        /// the check that triggers it is made by the caller.
        /// </summary>
        public static string StunnedNoAbilities => De ? "Betäubt – keine Fähigkeiten!" : "Stunned – no abilities!";
        /// <summary>
        /// Start message of the inspection phase after a round. InspectCountdown and InspectSkip
        /// below supply its timer and skip prompt.
        /// </summary>
        public static string InspectStart => De ? "Runde vorbei – schaut euch die Verstecke an!" : "Round over – go look at the hiding spots!";
        public static string InspectCountdown(int s) => De ? $"Verstecke anschauen: {s} s" : $"Look at the hiding spots: {s}s";
        /// <summary>
        /// Built the same way as PickSkip, but the grey tally adds a note that a majority is
        /// needed. That note is fixed text; the majority rule itself is not computed here. For
        /// example, key "K", mine true, n 1, total 3 in German gives "[K] Überspringen zurücknehmen
        /// &lt;color=#a0a0a0&gt;(1/3, Mehrheit nötig)&lt;/color&gt;".
        /// </summary>
        public static string InspectSkip(string key, bool mine, int n, int total) =>
            (De ? (mine ? $"[{key}] Überspringen zurücknehmen" : $"[{key}] Überspringen")
                : (mine ? $"[{key}] take back skip" : $"[{key}] skip")) +
            $"  <color=#a0a0a0>({n}/{total}, {(De ? "Mehrheit nötig" : "majority needed")})</color>";
        /// <summary>
        /// Labels from here to MonsterSize name round settings in the host menu. They carry no
        /// values; the menu supplies the numbers next to them.
        /// </summary>
        public static string HideTime => De ? "Versteckzeit" : "Hide time";
        public static string RoundTime => De ? "Suchzeit" : "Hunt time";
        public static string SeekerSpeed => De ? "Monster-Tempo" : "Monster speed";
        public static string DisableEnemies => De ? "Normale Gegner deaktivieren" : "Disable normal enemies";
        public static string Invincible => De ? "Monster unverwundbar" : "Monster invincible";
        public static string Blind => De ? "Monster beim Verstecken blind" : "Blind monster while hiding";
        public static string ChooseMonster => De ? "Welches Monster?" : "Which monster?";
        /// <summary>
        /// Only the text is stored here; what the menu actually uses when the monster list is empty
        /// is decided by the code that shows this line.
        /// </summary>
        public static string NoMonsters => De ? "(Keine Monster gefunden – eigenes Monster wird benutzt)" : "(No monsters found – custom monster is used)";
        public static string AttackRange => De ? "Angriffsreichweite" : "Attack range";
        public static string MonsterSize => De ? "Monstergröße" : "Monster size";
        /// <summary>
        /// TestMode and TestModeHint describe the solo test setup, in which the player is the
        /// monster and training dummies stand in as hiders.
        /// </summary>
        public static string TestMode => De ? "Testmodus (alleine testen)" : "Test mode (solo testing)";
        public static string TestModeHint => De ? "Du wirst das Monster, Trainingspuppen sind die Hider." : "You become the monster, training dummies are the hiders.";
        /// <summary>
        /// The version suffix is concatenated after the language choice, so it is identical in both
        /// languages and has to be edited here by hand.
        /// </summary>
        public static string TestModeTitle => (De ? "=== TESTMODUS ===" : "=== TEST MODE ===") + "   v2.1.0";
        /// <summary>
        /// A single string whose \n breaks split it into one line per key. The F8 to F11 key names
        /// are literal text, so if the bindings change, this help text must be edited to match.
        /// </summary>
        public static string TestKeys => De
            ? "Keine Cooldowns im Testmodus\nF9 = nächstes Monster (Shift+F9 = vorheriges)\nF10 = Puppe vor dir spawnen\nF11 = diese Anzeige ein/aus\nF8 = Menü (Runde abbrechen)"
            : "No cooldowns in test mode\nF9 = next monster (Shift+F9 = previous)\nF10 = spawn dummy in front of you\nF11 = toggle this overlay\nF8 = menu (abort round)";
        /// <summary>
        /// The ":0.0" format rounds the distance to one decimal place, so 3.46 prints as 3.5.
        /// Interpolation uses the current .NET culture, so a machine with German regional settings
        /// prints "3,5" even when the English text is selected.
        /// </summary>
        public static string AttackHit(string name, float dist) => De ? $"TREFFER {name} ({dist:0.0}m)" : $"HIT {name} ({dist:0.0}m)";
        /// <summary>
        /// dist and range are printed to one decimal and angle to a whole number, so 71.6 prints as
        /// 72. The "(max ~70°)" in both branches is fixed text and is not computed from any
        /// argument.
        /// </summary>
        public static string AttackMiss(string name, float dist, float angle, float range) =>
            De ? $"verfehlt – nächste Puppe {name}: {dist:0.0}m (Reichweite {range:0.0}m), Winkel {angle:0}° (max ~70°)"
               : $"missed – nearest {name}: {dist:0.0}m (range {range:0.0}m), angle {angle:0}° (max ~70°)";
        /// <summary>
        /// Counterpart of AttackMiss for the case where no dummy remains to measure against, so it
        /// takes no arguments.
        /// </summary>
        public static string AttackMissNoTarget => De ? "verfehlt – keine Puppen mehr" : "missed – no dummies left";
        public static string NoSpecial => De ? "Dieses Monster hat keine Spezialfähigkeit." : "This monster has no special ability.";
        /// <summary>
        /// Both branches produce the same text. cd is appended straight after "Laser" with no
        /// separator, so the caller has to include any spacing or brackets inside the cooldown
        /// string.
        /// </summary>
        public static string LaserControl(string key, string cd) => De ? $"   [{key}] Laser{cd}" : $"   [{key}] Laser{cd}";
        /// <summary>
        /// Built by concatenation rather than interpolation; name is inserted as given, and a null
        /// name simply leaves the text ending after "hit ".
        /// </summary>
        public static string LaserHit(string name) => De ? "LASER traf " + name : "LASER hit " + name;
        public static string SeekerChooses => De ? "Seeker wählt sein Monster selbst" : "Seeker picks their own monster";
        public static string ChooseYourMonster => De ? "Wähle dein Monster" : "Choose your monster";
        /// <summary>
        /// s is printed as a whole number of seconds with no space before the "s" in either
        /// language. For example, s = 30 gives "...hiding for 30s – pick what you want to be:".
        /// </summary>
        public static string ChoiceHint(int s) => De
            ? $"Die anderen verstecken sich noch {s}s – such dir aus, was du sein willst:"
            : $"The others are hiding for {s}s – pick what you want to be:";
        /// <summary>
        /// Prefix for the monster currently chosen; name is appended unchanged.
        /// </summary>
        public static string Current(string name) => De ? "Aktuell: " + name : "Current: " + name;
        public static string Done => De ? "Fertig" : "Done";
        public static string ScoreTitle => De ? "Punkte" : "Scores";
        public static string NoScores => De ? "(noch keine Runde gewertet)" : "(no scored round yet)";
        public static string ResetScores => De ? "Punkte zurücksetzen" : "Reset scores";
        public static string SeekerWord => De ? "Monster" : "monster";
        /// <summary>
        /// name is inserted inside the parentheses in both languages.
        /// </summary>
        public static string MonsterDied(string name) => De ? $"Das Monster ({name}) ist tot – die Hider gewinnen!" : $"The monster ({name}) is dead – the hiders win!";
        /// <summary>
        /// The bracketed C is literal and is not read from a key binding.
        /// </summary>
        public static string ReopenChoice => De ? "[C] Monster ändern" : "[C] change monster";
        public static string SpecialLaser => De ? "Spezial: Laser" : "Special: laser";
        /// <summary>
        /// The middle dot separates the two basic abilities; only "Angriff"/"Attack" is translated,
        /// and "Player Scan" stays English in both.
        /// </summary>
        public static string BasicAbilities => De ? "Angriff · Player Scan" : "Attack · player scan";

        public static string YouAre => De ? "DU BIST" : "YOU ARE";
        public static string Abilities => De ? "Fähigkeiten" : "Abilities";
        /// <summary>
        /// Reads Plugin.AttackDamage.Value each time the text is built, so the figure shown follows
        /// the current config value. This differs from ShowcaseBasicsText, where the damage number
        /// is written into the string.
        /// </summary>
        public static string AbilityAttack => De ? $"Angreifen (Sprung nach vorn, {Plugin.AttackDamage.Value} Schaden)" : $"Attack (lunge, {Plugin.AttackDamage.Value} damage)";
        /// <summary>
        /// The 15 m radius is literal text and is not tied to any setting read in this class.
        /// </summary>
        public static string AbilityRoar => De ? $"Player Scan (zeigt, wie viele Spieler in 15 m sind)" : $"Player scan (shows how many players are within 15 m)";
        public static string AbilityLaser => De ? $"Laser (tötet alles im Strahl)" : $"Laser (kills everything in the beam)";
        public static string AbilityView => De ? $"Kamera wechseln" : $"Switch camera";
        public static string NoSpecialShort => De ? "keine Spezialfähigkeit" : "no special ability";
        /// <summary>
        /// Long explanation shown with the monster choice. Its claims about switching and collision
        /// are fixed text and are not checked here.
        /// </summary>
        public static string ChoiceInfo => De
            ? "Die anderen sehen dich sofort als dieses Monster. Du kannst wechseln, bis die Jagd beginnt. Reinlaufen tötet nicht – du musst angreifen."
            : "The others see you as this monster right away. You can switch until the hunt starts. Running into hiders does nothing – you have to attack.";
        public static string RandomMonster => De ? "Zufälliges Monster" : "Random monster";

        // ---------------------------------------------------------------- ability descriptions

        /// <summary>Short ability name for the special panel.</summary>
        public static string AbilityName(AbilityType a) => a switch
        {
            AbilityType.Laser => "Laser",
            AbilityType.Shot => De ? "Schuss" : "Shot",
            AbilityType.Sprint => "Rapid Charge",
            AbilityType.FlyingCharge => "Flying Charge",
            AbilityType.Bomb => De ? "Kopfbombe" : "Head bomb",
            AbilityType.Puke => De ? "Kotzen" : "Puke",
            AbilityType.Levitate => De ? "Levitation" : "Levitate",
            AbilityType.Slam => De ? "Bodenschlag" : "Ground slam",
            AbilityType.Pull => De ? "Herzgas" : "Heart gas",
            AbilityType.Gamble => De ? "Glücksspiel" : "Gamble",
            AbilityType.FlyingGrab => "Flying Grab",
            AbilityType.ZeroGGrab => "Zero-G Grab",
            AbilityType.NoxiousGas => "Noxious Gas",
            AbilityType.Swarm => De ? "Schwarm" : "Swarm",
            AbilityType.Charge => "Charge",
            AbilityType.Lunge => "Lunge",
            AbilityType.ItemThrow => De ? "Gegenstand werfen" : "Item Throw",
            AbilityType.Tornado => "Tornado",
            AbilityType.Launch => De ? "Wegschleudern" : "Launch",
            AbilityType.Impulse => "Impulse",
            AbilityType.Lasso => "Lasso Grab",
            AbilityType.TumbleBash => "Tumble-Bash",
            AbilityType.BalloonMines => De ? "Ballon-Minen" : "Balloon Mines",
            AbilityType.Leap => De ? "Sprungangriff" : "Leap attack",
            AbilityType.Reveal => "Radar Ping",
            AbilityType.Throw => De ? "Wurf" : "Throw",
            AbilityType.Shockwave => De ? "Schockwelle" : "Shockwave",
            _ => "-"
        };

        /// <summary>Full description for the monster showcase.</summary>
        public static string AbilityDescription(AbilityType a) => a switch
        {
            AbilityType.Laser => De
                ? "Feuert 3 s einen Laser: 50 Schaden pro Treffer (alle 0,5 s) im Strahl. Wände blocken ihn."
                : "Fires a laser for 3 s: 50 damage per hit (every 0.5 s) in the beam. Walls block it.",
            AbilityType.Shot => De
                ? $"Ein Schuss auf große Entfernung: {60} Schaden beim ersten Hider in der Schusslinie."
                : $"One long-range shot: {60} damage to the first hider in the line of fire.",
            AbilityType.Sprint => De
                ? $"5 s 1,5-mal so schnell, {20} Schaden alle 0,5 s an Hidern in der Nähe. Kein normaler Angriff währenddessen."
                : $"1.5x speed for 5 s, {20} damage every 0.5 s to hiders close to you. No main attack meanwhile.",
            AbilityType.FlyingCharge => De
                ? $"6 s fliegen (Springen = hoch, Ducken = runter), {10} Schaden alle 0,5 s an Hidern in der Nähe. Kein normaler Angriff währenddessen."
                : $"Fly for 6 s (jump = up, crouch = down), {10} damage every 0.5 s to hiders close to you. No main attack meanwhile.",
            AbilityType.Leap => De
                ? $"Weiter Sprung nach vorn: {40} Schaden an jedem, den du dabei triffst."
                : $"Big jump forward: {40} damage to anyone you hit.",
            AbilityType.Reveal => De
                ? "Radar-Ping: zeigt 2 s lang Position und Entfernung aller Hider in 30 m durch Wände. 2 min Cooldown. Die Hider werden gewarnt."
                : "Radar ping: shows position and distance of all hiders within 30 m through walls for 2 s. 2 min cooldown. Hiders get warned.",
            AbilityType.Throw => De
                ? $"Wirft ein Geschoss im Bogen: {40} Schaden beim Treffer."
                : $"Throws a projectile in an arc: {40} damage on hit.",
            AbilityType.Shockwave => De
                ? "Schrei: Hider in 10 m werden weggestoßen und 2,5 s stark verlangsamt."
                : "Scream: hiders within 10 m are pushed away and heavily slowed for 2.5 s.",
            AbilityType.Bomb => De
                ? "Wirft den eigenen Kopf, der von Wänden abprallt und nach 4 s explodiert (50 Schaden, 4 m). Danach 5 s Uranwolke mit 10 Schaden alle 0,5 s."
                : "Throws its own head – it bounces off walls and explodes after 4 s (50 damage, 4 m), leaving a uranium cloud (10 damage every 0.5 s for 5 s).",
            AbilityType.Puke => De
                ? "Kotzt 2,5 s nach vorn (7 m): 10 Schaden alle 0,5 s und verlangsamt."
                : "Pukes forward for 2.5 s (7 m): 10 damage every 0.5 s and slows.",
            AbilityType.Levitate => De
                ? "Hebt alle Hider in 10 m in die Luft und schmettert sie runter: 30 Schaden."
                : "Lifts every hider within 10 m into the air and slams them down: 30 damage.",
            AbilityType.Slam => De
                ? "Holt aus und schlägt auf den Boden: 50 Schaden in 5 m und Rückstoß."
                : "Winds up and slams the ground: 50 damage within 5 m and knock-back.",
            AbilityType.Pull => De
                ? "Herzgas: Hider in 12 m werden 3 s lang zum Monster gezogen."
                : "Heart gas: hiders within 12 m are pulled towards the monster for 3 s.",
            AbilityType.Gamble => De
                ? "Dreht am Rad: eine zufällige Spezialfähigkeit der anderen Monster."
                : "Spins the wheel: a random special of the other monsters.",
            AbilityType.Charge => De
                ? "Kurz stehen bleiben, dann blitzschnell ein Stück geradeaus nach vorn (nur waagerecht). 50 Schaden bei Kontakt."
                : "Stops for a moment, then dashes forward very fast over a short distance (horizontal only). 50 damage on contact.",
            AbilityType.ItemThrow => De
                ? "Schnappt sich ein Wertobjekt in der Nähe (4 m). Nochmal drücken: mit voller Wucht werfen – Schaden je nach Tempo und Gewicht."
                : "Grabs a nearby valuable (4 m). Use again to throw it really fast – damage depends on speed and weight.",
            AbilityType.Tornado => De
                ? "Erzeugt einen kleinen Tornado, der 7 s nach vorn wandert, Gegenstände und Wertobjekte einsaugt und herumwirbelt und am Ende alles wegschleudert – fliegende Teile verletzen Hider. Hider in der Nähe werden angezogen – wer zu nah kommt, wird mitgewirbelt und kann nichts greifen."
                : "Spawns a small tornado that wanders forward for 7 s, sucks in items and valuables and whirls them around, then flings everything away – flying items hurt hiders. Hiders nearby are pulled in – get too close and you're spun around inside it and can't grab anything.",
            AbilityType.Launch => De
                ? $"Der nächste Hider in {6f:0.#} m fällt um und wird in Blickrichtung weggeschleudert ({25} Schaden)."
                : $"The closest hider within {6f:0.#} m tumbles and gets launched in your camera direction ({25} damage).",
            AbilityType.Impulse => De
                ? $"Hider in {9f:0} m fallen um und werden zum Monster gesaugt, dann von einer Druckwelle weggeschleudert ({40} Schaden)."
                : $"Hiders within {9f:0} m tumble and get sucked towards you, then blasted away by a shockwave ({40} damage).",
            AbilityType.TumbleBash => De
                ? "Rollt bis zu 5 s schnell herum (mit der Kamera lenken, Springen geht, nochmal drücken = anhalten) und prallt sanft von Wänden ab. Passt unter Tische. Wer getroffen wird, fällt um, fliegt weg und bekommt 15 Schaden."
                : "Rolls around fast for up to 5 s (steer with the camera, you can jump, press again to stop), softly bouncing off walls. Fits under tables. Anyone hit tumbles, gets knocked away and takes 15 damage.",
            AbilityType.BalloonMines => De
                ? "Setzt einen schwebenden Ballon als Mine (5 Stück). Kommt ein Hider nah ran, explodiert er: 40 Schaden. Ein geplatzter Ballon kann nach 40 s neu gesetzt werden – solange versetzt du die hängenden (ältester zuerst, 3 s)."
                : "Places a hovering balloon mine (5 of them). When a hider gets close it explodes: 40 damage. A popped balloon can be placed again after 40 s – meanwhile you move the hanging ones (oldest first, 3 s).",
            AbilityType.Lasso => De
                ? "Wirft ein Lasso in Blickrichtung (18 m). Trifft es einen Hider, wird er 5 s lang gleichmäßig zu dir gezogen – er kann nur noch seitlich ausweichen. Du bist dabei sehr langsam."
                : "Throws a lasso where you look (18 m). A hit hider is reeled in towards you at a steady speed for 5 s – they can only dodge sideways. You are very slow meanwhile.",
            AbilityType.Lunge => De
                ? "Wie Charge, aber in Blickrichtung – auch nach oben/unten und in der Luft. 50 Schaden bei Kontakt."
                : "Like Charge, but in the camera direction – also up/down and in the air. 50 damage on contact.",
            AbilityType.Swarm => De
                ? "Ruft 5 echte Gnome/Banger des Spiels, die 30 s lang selbst nach Hidern suchen – sie müssen sie erst sehen. Dich greifen sie nicht an."
                : "Summons 5 real Gnomes/Bangers of the game that hunt hiders on their own for 30 s – they have to spot them first. They ignore you.",
            AbilityType.NoxiousGas => De
                ? "Stößt 5 große Gaswolken aus, die 10 s liegen bleiben. Hider im Gas werden betäubt: sehr langsam, träge Kamera – jeweils 5 s lang, wer dann noch im Gas steht, bekommt weitere 5 s."
                : "Spews 5 large gas clouds that linger for 10 s. Hiders in the gas are tranquilized: very slow, sluggish camera – for 5 s; still in the gas after that means another 5 s.",
            AbilityType.FlyingGrab => De
                ? "Unsichtbare Blase (4 m) um dich: Hider darin fallen um und sind 8 s lang betäubt – greif sie dir (Linksklick halten)! Kein normaler Angriff währenddessen."
                : "Invisible bubble (4 m) around you: hiders inside tumble and are stunned for 8 s – grab them (hold left click)! No main attack meanwhile.",
            AbilityType.ZeroGGrab => De
                ? "Betäubungsblase (6 m) mit Schwerelosigkeit: Hider darin fallen um, schweben und sind 8 s lang betäubt – greif sie dir! Kein normaler Angriff währenddessen."
                : "Stun bubble (6 m) with zero gravity: hiders inside tumble, float and are stunned for 8 s – grab them! No main attack meanwhile.",
            _ => ""
        };

        /// <summary>Short status line when a monster uses an ability.</summary>
        public static string AbilityUsedByMonster(AbilityType a) => a switch
        {
            AbilityType.Sprint => De ? "RAPID CHARGE! Das Monster stürmt los!" : "RAPID CHARGE! The monster is charging!",
            AbilityType.FlyingCharge => De ? "FLYING CHARGE! Das Monster fliegt!" : "FLYING CHARGE! The monster is flying!",
            AbilityType.Shockwave => De ? "SCHREI!" : "SCREAM!",
            AbilityType.Bomb => De ? "BOMBE! Weg vom Kopf!" : "BOMB! Get away from the head!",
            AbilityType.Puke => De ? "Das Monster kotzt!" : "The monster is puking!",
            AbilityType.Levitate => De ? "LEVITATION! Das Monster hebt alle hoch!" : "LEVITATE! The monster lifts everyone up!",
            AbilityType.Slam => De ? "BODENSCHLAG!" : "GROUND SLAM!",
            AbilityType.Pull => De ? "HERZGAS! Du wirst angezogen!" : "HEART GAS! You're being pulled in!",
            AbilityType.Charge => De ? "CHARGE! Aus dem Weg!" : "CHARGE! Get out of the way!",
            AbilityType.Lunge => De ? "LUNGE! Aus dem Weg!" : "LUNGE! Get out of the way!",
            AbilityType.Swarm => De ? "SCHWARM! Da kommen noch mehr!" : "SWARM! Here come more of them!",
            AbilityType.NoxiousGas => De ? "NOXIOUS GAS! Raus aus den Wolken!" : "NOXIOUS GAS! Stay out of the clouds!",
            AbilityType.FlyingGrab => De ? "FLYING GRAB! Weg vom Monster!" : "FLYING GRAB! Get away from the monster!",
            AbilityType.ZeroGGrab => De ? "ZERO-G GRAB! Weg vom Monster!" : "ZERO-G GRAB! Get away from the monster!",
            AbilityType.Leap => De ? "Das Monster springt!" : "The monster leaps!",
            AbilityType.TumbleBash => De ? "TUMBLE-BASH! Aus dem Weg!" : "TUMBLE-BASH! Get out of the way!",
            AbilityType.Lasso => De ? "LASSO! Pass auf!" : "LASSO! Watch out!",
            AbilityType.Tornado => De ? "TORNADO! Pass auf fliegende Teile auf!" : "TORNADO! Watch out for flying items!",
            AbilityType.Impulse => De ? "IMPULSE! Du wirst eingesaugt!" : "IMPULSE! You're being sucked in!",
            _ => ""
        };

        // ---------------------------------------------------------------- in-game messages

        public static string Gambled(string ability) => De ? $"GLÜCKSSPIEL: {ability}!" : $"GAMBLE: {ability}!";
        /// <summary>
        /// ability is the already-translated name passed in by the caller, and n is the number of
        /// hiders caught. English writes "hider(s)" instead of choosing singular or plural from n.
        /// </summary>
        public static string GrabCaught(string ability, int n) => De
            ? $"{ability}: {n} Hider in der Blase"
            : $"{ability}: {n} hider(s) in the bubble";
        /// <summary>
        /// Message shown to a hider affected by the gas, as opposed to the monster's own status
        /// lines.
        /// </summary>
        public static string Tranquilized => De ? "Betäubt vom Gas..." : "Tranquilized by the gas...";
        /// <summary>
        /// English again uses "hider(s)" for any n; the German sentence takes n directly without
        /// plural handling.
        /// </summary>
        public static string RevealSurvivors(int n) => De
            ? $"Hier haben sich die {n} Hider versteckt!"
            : $"This is where the {n} hider(s) were hiding!";

        // In-game voting / truck
        public static string Regrouped => De ? "Alle zurück im Truck – gleich wird abgestimmt." : "Everyone back in the truck – voting starts in a moment.";
        /// <summary>
        /// Labels from here to AfterRoundToggle belong to the vote held in the truck between
        /// rounds.
        /// </summary>
        public static string VoteTitle => De ? "Nächste Runde" : "Next round";
        public static string VoteWantSeeker => De ? "Ich will das Monster sein" : "I want to be the monster";
        /// <summary>
        /// The text only announces the rule that chance decides when nobody volunteers; the choice
        /// itself is made elsewhere.
        /// </summary>
        public static string VoteNoVolunteers => De ? "Noch keine Freiwilligen – sonst entscheidet der Zufall." : "No volunteers yet – otherwise it's random.";
        public static string VoteMap => De ? "Map" : "Map";
        public static string VoteStay => De ? "Auf dieser Map bleiben" : "Stay on this map";
        public static string VoteFinish => De ? "Abstimmung beenden" : "Finish vote";
        /// <summary>
        /// Toggle label that lists the after-round steps in order: revive, truck, then vote.
        /// </summary>
        public static string AfterRoundToggle => De ? "Nach der Runde: wiederbeleben, Truck, Abstimmung" : "After round: revive, truck, vote";
        /// <summary>
        /// Joins the seeker part and the map part with a spaced middle dot and ends with a fixed
        /// hint about F8. For example, seeker "" and map "Arena" give "Monster: random  ·  New map:
        /// Arena  –  host starts with F8".
        /// </summary>
        public static string VoteResult(string seeker, string map)
        {
            // A null or empty seeker counts as no choice and produces the random-monster text; any
            // other value is named as the next monster.
            var s = string.IsNullOrEmpty(seeker) ? (De ? "Monster: Zufall" : "Monster: random") : (De ? $"Nächstes Monster: {seeker}" : $"Next monster: {seeker}");
            // A null or empty map means the current map is kept; otherwise the new map's name is
            // shown.
            var m = string.IsNullOrEmpty(map) ? (De ? "Map bleibt" : "Same map") : (De ? $"Neue Map: {map}" : $"New map: {map}");
            // The host hint is appended after both parts, separated by a spaced dash.
            return s + "  ·  " + m + (De ? "  –  Host startet mit F8" : "  –  host starts with F8");
        }
        /// <summary>
        /// moon replaces the generic "Moon phase N" label when it is non-empty, with the phase
        /// number kept in parentheses. hunt is in seconds and is split by integer casts, so 150
        /// gives 2:30 and 65.7 gives 1:05. hide uses the "0" format and rounds, so 45.6 prints as
        /// 46. The word "min" follows the m:ss value in both languages.
        /// </summary>
        public static string TimeRecommendation(int phase, string moon, float hide, float hunt) => De
            ? $"Empfehlung für {(string.IsNullOrEmpty(moon) ? $"Mondphase {phase}" : $"{moon} ({phase})")}: Verstecken {hide:0}s, Jagd {(int)(hunt / 60)}:{(int)(hunt % 60):00} min"
            : $"Recommended for {(string.IsNullOrEmpty(moon) ? $"Moon phase {phase}" : $"{moon} ({phase})")}: hide {hide:0}s, hunt {(int)(hunt / 60)}:{(int)(hunt % 60):00} min";

        // Map size (= level) for the next new map
        public static string MapSize => De ? "Map-Größe (Level)" : "Map size (level)";
        /// <summary>
        /// cur is the current level and is shown only as part of the label for keeping it.
        /// </summary>
        public static string MapSizeKeep(int cur) => De ? $"aktuell lassen (Level {cur})" : $"keep current (level {cur})";
        /// <summary>
        /// Both branches produce the same text, "Level {lv}".
        /// </summary>
        public static string MapSizeLevel(int lv) => De ? $"Level {lv}" : $"Level {lv}";
        /// <summary>
        /// cur and moon are the current level and moon phase, printed as plain integers. The hint
        /// states that the chosen size applies only to the next newly loaded map.
        /// </summary>
        public static string MapSizeHint(int cur, int moon) => De
            ? $"Gerade: Level {cur}, Mondphase {moon}. Gilt für die nächste neue Map (Knopf unten oder Map-Abstimmung). Höheres Level = größere Map."
            : $"Now: level {cur}, moon phase {moon}. Used for the next new map (button below or map vote). Higher level = bigger map.";
        /// <summary>
        /// lv is the level the next map will be loaded with, so the button shows the size it is
        /// about to use.
        /// </summary>
        public static string LoadNewMap(int lv) => De ? $"Neue Map laden (Level {lv})" : $"Load new map (level {lv})";
        public static string Apply => De ? "Übernehmen" : "Apply";
        /// <summary>
        /// Feedback lines for the item-grab special: this one when nothing is in reach, ItemPicked
        /// after a successful grab.
        /// </summary>
        public static string ItemNone => De ? "Kein Wertobjekt in der Nähe!" : "No valuable nearby!";
        public static string ItemPicked => De ? "Geschnappt! Nochmal drücken zum Werfen." : "Grabbed! Press again to throw.";
        /// <summary>
        /// left comes before max, so left 3 and max 5 read "Balloon placed – 3/5 left".
        /// </summary>
        public static string BalloonsPlaced(int left, int max) => De ? $"Ballon gesetzt – noch {left}/{max}" : $"Balloon placed – {left}/{max} left";
        /// <summary>
        /// Shown when a placement moves the oldest balloon instead of using a new one, matching the
        /// rule given in the BalloonMines description.
        /// </summary>
        public static string BalloonMoved => De ? "Ältester Ballon hierher versetzt" : "Oldest balloon moved here";
        /// <summary>
        /// s is rounded to whole seconds by the "0" format, so 12.4 prints as 12 and 12.6 as 13.
        /// </summary>
        public static string NoBalloons(float s) => De ? $"Keine Ballons mehr – nächster in {s:0} s" : $"No balloons left – next in {s:0} s";
        /// <summary>
        /// Messages from here to Stunned are shown to the hider who is affected, not to the
        /// monster.
        /// </summary>
        public static string Lassoed => De ? "GEFANGEN! Du wirst eingeholt!" : "LASSOED! You're being reeled in!";
        public static string TornadoTrapped => De ? "IM TORNADO GEFANGEN!" : "CAUGHT IN THE TORNADO!";
        /// <summary>
        /// Shown to the monster when Launch finds no hider in range, so the use of the ability
        /// produces no effect.
        /// </summary>
        public static string LaunchNone => De ? "Kein Hider nah genug!" : "No hider close enough!";
        public static string Launched => De ? "WEGGESCHLEUDERT!" : "LAUNCHED!";
        public static string Stunned => De ? "Betäubt!" : "Stunned!";
        /// <summary>
        /// Short words used in the HUD, for example as the state of a cooldown or as panel labels.
        /// </summary>
        public static string Ready => De ? "bereit" : "ready";
        public static string Special => De ? "Spezial" : "Special";
        public static string Attack => De ? "Angriff" : "Attack";
        /// <summary>
        /// Both languages use the same word, so this property does not read De at all.
        /// </summary>
        public static string Roar => "Scan";
        /// <summary>
        /// English writes "player(s)" for any n. The empty case has its own text, ScanNothing,
        /// chosen by the caller.
        /// </summary>
        public static string ScanFound(int n) => De ? $"SCAN: {n} Spieler in der Nähe" : $"SCAN: {n} player(s) nearby";
        public static string ScanNothing => De ? "SCAN: niemand in der Nähe" : "SCAN: nobody nearby";
        /// <summary>
        /// Warning shown to scanned players; the scan results above are shown to the monster.
        /// </summary>
        public static string Scanned => De ? "GESCANNT! Das Monster weiß, dass jemand in der Nähe ist." : "SCANNED! The monster knows someone is nearby.";
        /// <summary>
        /// RadarDetected and RadarSafe are the two outcomes shown to a hider after a radar ping;
        /// RadarFound is the monster's count.
        /// </summary>
        public static string RadarDetected => De ? "RADAR-PING – DU WURDEST ENTDECKT!" : "RADAR PING – YOU WERE DETECTED!";
        public static string RadarSafe => De ? "Radar-Ping – du wurdest nicht entdeckt." : "Radar ping – you were not detected.";
        public static string RadarFound(int n) => De ? $"RADAR: {n} Hider entdeckt" : $"RADAR: {n} hider(s) detected";
        /// <summary>
        /// hp is the health left after the hit. Zero or any negative value replaces the HP part
        /// with DEAD or TOT. For example, "A", 40, 60 gives "A  -40  (60 HP left)", and "A", 40, -5
        /// gives "A  -40  DEAD".
        /// </summary>
        public static string Damage(string name, int dmg, int hp) => hp <= 0
            ? (De ? $"{name}  -{dmg}  TOT" : $"{name}  -{dmg}  DEAD")
            : (De ? $"{name}  -{dmg}  ({hp} HP übrig)" : $"{name}  -{dmg}  ({hp} HP left)");
        /// <summary>
        /// Shown when the main attack is refused because a special ability is running.
        /// </summary>
        public static string NoAttackWhileCharging => De ? "Kein Angriff während des Specials!" : "No attack during the special!";
        public static string Camera => De ? "Kamera" : "Camera";
        /// <summary>
        /// monster and special are inserted as given; only the word for special and its capital
        /// letter differ between the two languages.
        /// </summary>
        public static string MonsterSpecialInfo(string monster, string special) =>
            De ? $"{monster} – Spezial: {special}" : $"{monster} – special: {special}";

        // seeker hunt HUD / results
        public static string ChooseSeekerShort => De ? "Seeker" : "Seeker";
        /// <summary>
        /// Lower-case pronoun used inside other texts, for example where a player list names the
        /// local player.
        /// </summary>
        public static string You => De ? "du" : "you";
        /// <summary>
        /// Explains that, when the seeker chooses, the menu setting only sets the starting monster.
        /// </summary>
        public static string StartMonsterHint => De
            ? "Der Seeker sucht sich sein Monster in der Versteckphase aus. Hier wählst du nur, womit er startet."
            : "The seeker picks their monster during the hiding phase. This only sets the starting monster.";
        /// <summary>
        /// Hint for a fixed monster choice; RandomMonsterHint on the next line is the matching hint
        /// for the random entry.
        /// </summary>
        public static string FixedMonsterHint => De ? "Der Seeker wird genau dieses Monster." : "The seeker becomes exactly this monster.";
        public static string RandomMonsterHint => De ? "Überraschung" : "Surprise";
        public static string Rules => De ? "Regeln" : "Rules";
        /// <summary>
        /// The parenthesis names door opening as what grabbing allows the monster to do.
        /// </summary>
        public static string CanGrab => De ? "Monster kann greifen (Türen öffnen)" : "Monster can grab (open doors)";
        /// <summary>
        /// On and Off are the upper-case state words shown next to toggle labels such as CanGrab.
        /// </summary>
        public static string On => De ? "AN" : "ON";
        public static string Off => De ? "AUS" : "OFF";
        public static string Start => De ? "Runde starten" : "Start round";
        public static string Abort => De ? "Runde abbrechen" : "Abort round";
        /// <summary>
        /// Same in both languages, so it does not read De.
        /// </summary>
        public static string MonsterShowcase => "Monster Showcase";
        /// <summary>
        /// Labels from here to Back are used for the showcase and how-to-play pages and their
        /// paging buttons.
        /// </summary>
        public static string HowToPlay => De ? "Spielanleitung" : "How To Play";
        public static string PrevPage => De ? "Vorherige" : "Previous";
        public static string NextPage => De ? "Weiter" : "Next";
        public static string Back => De ? "Zurück" : "Back";
        /// <summary>
        /// HowToPlaySoon and DrawingSoon are placeholder messages for pages that show no pictures
        /// yet.
        /// </summary>
        public static string HowToPlaySoon => De ? "Die Spielanleitung mit Bildern kommt bald!" : "How To Play with pictures is coming soon!";
        public static string DrawingSoon => De ? "Zeichnung kommt bald" : "Drawing coming soon";
        public static string ShowcaseBasics => De ? "Angriff & Grundlagen" : "Attack & basics";
        public static string AllMonsters => De ? "alle Monster" : "all monsters";
        /// <summary>
        /// Same word in both languages, so it does not read De.
        /// </summary>
        public static string CooldownLabel => "Cooldown";
        public static string MonstersLabel => De ? "Monster" : "Monsters";
        /// <summary>
        /// One string split into lines by \n. The 40 damage, 100 HP, 15 m and 20 s figures are
        /// written into the text and do not read AttackDamage or any other setting.
        /// </summary>
        public static string ShowcaseBasicsText => De
            ? "Linksklick: Angriff nach vorn – 40 Schaden (Spieler haben 100 HP). Reinlaufen tötet niemanden mehr.\nRechtsklick / R: Player Scan – zeigt, wie viele Spieler in 15 m sind (20 s Cooldown).\nMittlere Maustaste / F: die Spezialfähigkeit des Monsters.\nV: Kamera wechseln (Third / First Person)."
            : "Left click: attack forward – 40 damage (players have 100 HP). Running into hiders doesn't kill any more.\nRight click / R: Player Scan – shows how many players are within 15 m (20 s cooldown).\nMiddle mouse / F: the monster's special.\nV: switch camera (third / first person).";

        // Debug menu (host only)
        public static string DebugHostOnly => De ? "Das Debug-Menü kann nur der Host benutzen." : "Only the host can use the debug menu.";
        /// <summary>
        /// Section labels and button texts of the host-only debug menu follow, down to DebugHint.
        /// </summary>
        public static string DebugPlayers => De ? "Spieler" : "Players";
        public static string DebugReviveAll => De ? "Alle wiederbeleben" : "Revive all";
        public static string DebugHealAll => De ? "Alle heilen" : "Heal all";
        public static string DebugAllToMe => De ? "Alle zu mir" : "Everyone to me";
        public static string DebugAllToTruck => De ? "Alle zum Truck" : "Everyone to truck";
        public static string DebugRound => De ? "Runde" : "Round";
        public static string DebugSkipHide => De ? "Versteckphase überspringen" : "Skip hiding phase";
        public static string DebugResetCooldowns => De ? "Alle Cooldowns zurücksetzen" : "Reset all cooldowns";
        /// <summary>
        /// The parenthesis tells the host that the spawn list holds enemies from the game itself
        /// and not the mod's monster.
        /// </summary>
        public static string DebugEnemies => De ? "Gegner (echte aus dem Spiel)" : "Enemies (real game enemies)";
        public static string DebugSpawnEnemy => De ? "Vor mir spawnen" : "Spawn in front of me";
        public static string DebugKillEnemies => De ? "Alle Gegner töten" : "Kill all enemies";
        public static string DebugDummies => De ? "Trainingspuppen" : "Training dummies";
        public static string DebugSpawnDummy => De ? "Puppe spawnen" : "Spawn dummy";
        public static string DebugRemoveDummies => De ? "Puppen entfernen" : "Remove dummies";
        public static string DebugValuables => De ? "Wertgegenstände" : "Valuables";
        public static string DebugItems => De ? "Items (Shop)" : "Items (shop)";
        public static string DebugSpawnHere => De ? "Vor mir spawnen" : "Spawn in front of me";
        public static string DebugRandom => De ? "Zufällig" : "Random";
        /// <summary>
        /// Shown when a debug list is empty; the text names being inside a level as when the lists
        /// become available.
        /// </summary>
        public static string DebugNothingFound => De ? "Nichts gefunden (erst in einem Level verfügbar)" : "Nothing found (available in a level)";
        /// <summary>
        /// Concatenation puts n before the verb in German and after it in English, so "Gnome" gives
        /// "Gnome gespawnt" or "Spawned Gnome".
        /// </summary>
        public static string DebugSpawned(string n) => De ? n + " gespawnt" : "Spawned " + n;
        public static string DebugCantSpawn => De ? "Kann hier nichts spawnen" : "Can't spawn here";
        /// <summary>
        /// n is the number of players revived; English uses "player(s)" for any count.
        /// </summary>
        public static string DebugRevived(int n) => De ? $"{n} Spieler wiederbelebt" : $"Revived {n} player(s)";
        /// <summary>
        /// English always writes "enemies", even when n is 1.
        /// </summary>
        public static string DebugKilled(int n) => De ? $"{n} Gegner getötet" : $"Killed {n} enemies";
        /// <summary>
        /// The German text uses typographic quotes while the English text escapes straight double
        /// quotes with backslashes. Both refer to the DisableEnemies setting by its label.
        /// </summary>
        public static string DebugHint => De
            ? "Gespawnte Gegner bleiben auch bei „Normale Gegner aus“. Puppen zählen in einer Runde als Hider (nur auf dem Host sichtbar)."
            : "Spawned enemies stay even with \"disable normal enemies\". Dummies count as hiders during a round (only visible on the host).";

        /// <summary>
        /// Toggle labels for the weapon and item rules follow; the restriction messages further
        /// down are shown when those rules block an action.
        /// </summary>
        public static string BanWeaponsToggle => De ? "Waffen verboten (Schuss + Nahkampf)" : "Ban weapons (guns + melee)";
        public static string FreeItemToggle => De ? "Gratis-Item für Hider (Taste I)" : "Free item for hiders (I key)";
        /// <summary>
        /// Lower-case noun for the classic-mode seeker, used inside other texts.
        /// </summary>
        public static string TheHunter => De ? "der Jäger" : "hunter";
        public static string StartWeaponPress => De ? "Drück I und wähl deine Startwaffe!" : "Press I and pick your start weapon!";
        public static string StartWeaponTitle => De ? "Deine Startwaffe" : "Your start weapon";
        public static string StartWeaponHint => De
            ? "Nahkampf- oder Schusswaffe deiner Wahl (Nahkampf: unendlich haltbar, Schusswaffen: nicht aufladbar). Danach nochmal I für ein zweites Item."
            : "Melee weapon or gun of your choice (melee: infinite uses, guns: no recharging). Then press I again for a second item.";
        /// <summary>
        /// Messages from here to HunterItemNoInventory are shown when an item rule blocks an
        /// action, to the hider or hunter involved.
        /// </summary>
        public static string ItemLockedInTruck => De ? "Diese Waffe bleibt diese Runde im Truck!" : "This weapon stays in the truck this round!";
        /// <summary>
        /// Names the two pistols hiders are still allowed to fire; only the text is here, the
        /// firing check is made elsewhere.
        /// </summary>
        public static string HiderNoFire => De ? "Hider dürfen nur Tranq- und Pulse-Pistole abfeuern!" : "Hiders may only fire the tranq and pulse pistol!";
        public static string HunterExtraPress => De ? "Drück nochmal I für ein zweites Item!" : "Press I again for a second item!";
        public static string HunterMeleeNo => De ? "Hider dürfen keine Nahkampfwaffen greifen!" : "Hiders can't grab melee weapons!";
        public static string HunterItemNoInventory => De ? "Waffen des Jägers dürfen nicht ins Inventar!" : "The hunter's weapons can't go into your inventory!";
        /// <summary>
        /// ModeLabel, ModeMonster and ModeClassic on the next lines are the labels for the same
        /// choice shown as a mode selector.
        /// </summary>
        public static string ClassicToggle => De ? "Klassik-Modus (Jäger mit Waffe statt Monster)" : "Classic mode (hunter with a weapon, no monster)";
        public static string ModeLabel => De ? "Modus" : "Mode";
        public static string ModeMonster => De ? "Monster" : "Monster";
        public static string ModeClassic => De ? "Klassik" : "Classic";
        /// <summary>
        /// Category label that ItemCategory itself never returns; it is for callers that group
        /// items outside the listed types.
        /// </summary>
        public static string ItemCategoryOther => De ? "Sonstiges" : "Other";
        /// <summary>
        /// Maps each listed SemiFunc.itemType to a category label. Any value not listed falls back
        /// to t.ToString(), so the raw enum name appears untranslated. "Orbs" and "Tracker" are the
        /// same in both languages.
        /// </summary>
        public static string ItemCategory(SemiFunc.itemType t) => t switch
        {
            SemiFunc.itemType.melee => De ? "Nahkampf" : "Melee",
            SemiFunc.itemType.gun => De ? "Pistolen" : "Guns",
            SemiFunc.itemType.grenade => De ? "Granaten" : "Grenades",
            SemiFunc.itemType.mine => De ? "Minen" : "Mines",
            SemiFunc.itemType.drone => De ? "Drohnen" : "Drones",
            SemiFunc.itemType.orb => "Orbs",
            SemiFunc.itemType.healthPack => De ? "Heilung" : "Health",
            SemiFunc.itemType.tool => De ? "Werkzeuge" : "Tools",
            SemiFunc.itemType.tracker => "Tracker",
            SemiFunc.itemType.pocket_cart => De ? "Taschen-Cart" : "Pocket cart",
            SemiFunc.itemType.player_upgrade => De ? "Spieler-Upgrades" : "Player upgrades",
            SemiFunc.itemType.item_upgrade => De ? "Item-Upgrades" : "Item upgrades",
            _ => t.ToString(),
        };
        /// <summary>
        /// FreeItemTitle and FreeItemHint head the free-item picker, and FreeItemTake is its
        /// confirm button.
        /// </summary>
        public static string FreeItemTitle => De ? "Gratis-Item für diese Runde" : "Free item for this round";
        /// <summary>
        /// States that only items hiders may use are offered; the filtering itself is done by the
        /// code that fills the list.
        /// </summary>
        public static string FreeItemHint => De
            ? "Wähle 1 Item – es erscheint vor dir. Nur Items, die Hider benutzen dürfen."
            : "Pick 1 item – it appears in front of you. Only items hiders are allowed to use.";
        /// <summary>
        /// Button text to take the highlighted item.
        /// </summary>
        public static string FreeItemTake => De ? "Nehmen" : "Take";
        public static string FreeItemPress => De ? "Drück I für dein Gratis-Item!" : "Press I for your free item!";
        /// <summary>
        /// Shown when a weapon is blocked while the monster mode's weapon ban is active.
        /// </summary>
        public static string WeaponBanned => De ? "Waffen sind im Monster-Modus verboten!" : "Weapons are banned in Monster mode!";
        /// <summary>
        /// Fixed credit text. Only the role words and the parenthesis are translated; the names are
        /// the same in both languages.
        /// </summary>
        public static string CreditsLine => De
            ? "Art & Animation: PixelHeron  ·  Programmierung: Bytefinch (größtenteils KI)  ·  Besonderer Dank: TesterOne, TesterTwo, TesterThree, TesterFour"
            : "Art & animation: PixelHeron  ·  Programming: Bytefinch (mostly AI)  ·  Special thanks: TesterOne, TesterTwo, TesterThree, TesterFour";
        /// <summary>
        /// Credit line for the drawings shown in the showcase.
        /// </summary>
        public static string DrawnBy => De ? "Zeichnungen: PixelHeron" : "Drawings by PixelHeron";
        public static string Close => De ? "Schließen" : "Close";
        /// <summary>
        /// States a minimum of two living players; the count itself is checked by the caller before
        /// starting a round.
        /// </summary>
        public static string NotEnoughPlayers => De ? "Mindestens 2 lebende Spieler nötig." : "At least 2 living players are needed.";
        /// <summary>
        /// Refusal text when a round is started while another is already running.
        /// </summary>
        public static string RoundRunning => De ? "Eine Runde läuft gerade." : "A round is currently running.";

        /// <summary>
        /// Banner for the seeker at the start of the hiding phase; WaitForHiders below adds the
        /// countdown.
        /// </summary>
        public static string YouAreSeeker => De ? "DU BIST DAS MONSTER" : "YOU ARE THE MONSTER";
        /// <summary>
        /// s is the number of hiding seconds left, printed with no space before the "s".
        /// </summary>
        public static string WaitForHiders(int s) => De ? $"Die anderen verstecken sich... {s}s" : $"The others are hiding... {s}s";
        /// <summary>
        /// Hider-side banner: seeker is the player's name, monster is the monster's display name
        /// and s is the seconds left. For example, "Sam", "Gnome", 20 gives "HIDE! Sam is the Gnome
        /// – 20s".
        /// </summary>
        public static string HideNow(string seeker, string monster, int s) => De
            ? $"VERSTECK DICH! {seeker} ist {monster} – {s}s"
            : $"HIDE! {seeker} is the {monster} – {s}s";
        /// <summary>
        /// Key labels and cooldown strings are passed in separately; each cooldown text is appended
        /// right after its ability word with no separator, and the three groups are split by three
        /// spaces. The view key has no cooldown slot.
        /// </summary>
        public static string SeekerControls(string atk, string atkCd, string roar, string roarCd, string view) => De
            ? $"[{atk}] Angreifen{atkCd}   [{roar}] Scan{roarCd}   [{view}] Kamera"
            : $"[{atk}] Attack{atkCd}   [{roar}] Scan{roarCd}   [{view}] Camera";
        /// <summary>
        /// Announcement that the hiding phase is over and the hunt has begun.
        /// </summary>
        public static string HuntStarted => De ? "Das Monster ist los!" : "The monster is loose!";
        /// <summary>
        /// s is the hunt seconds left and left is the number of hiders still alive, joined by a
        /// vertical bar.
        /// </summary>
        public static string Hunt(int s, int left) => De ? $"Jagd: {s}s | Übrige Hider: {left}" : $"Hunt: {s}s | Hiders left: {left}";
        /// <summary>
        /// Plain hiding-phase timer without the names shown in HideNow.
        /// </summary>
        public static string Hiding(int s) => De ? $"Verstecken: {s}s" : $"Hiding: {s}s";
        /// <summary>
        /// Concatenation places name first in both languages, so "Sam" gives "Sam got eaten!".
        /// </summary>
        public static string Caught(string name) => De ? name + " wurde gefressen!" : name + " got eaten!";
        /// <summary>
        /// The monster wins message puts the player's name before the role in both languages.
        /// </summary>
        public static string SeekerWins(string name) => De ? name + " (Monster) hat gewonnen!" : name + " (monster) wins!";
        /// <summary>
        /// Round-end message for the hiders' win; the outcome itself is decided by the caller.
        /// </summary>
        public static string HidersWin => De ? "Die Hider haben überlebt und gewonnen!" : "The hiders survived and win!";
        /// <summary>
        /// Shown when a round is aborted, for example from the menu.
        /// </summary>
        public static string Aborted => De ? "Runde abgebrochen." : "Round aborted.";
        /// <summary>
        /// key is the menu key label passed in by the caller and is shown in square brackets before
        /// the menu name.
        /// </summary>
        public static string MenuHint(string key) => De ? $"[{key}] Hide & Seek Menü" : $"[{key}] Hide & Seek menu";
    }
}
