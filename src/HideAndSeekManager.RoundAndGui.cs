/*
 * HostStartRound runs on the host and picks the seeker, hiders and monster, resets per-round
 * counters and broadcasts one start message carrying every round setting. OnStart takes a seeker
 * view id, phase durations and seeker options and builds local round state from them. OnKill and
 * EnsureDead take the local victim down, and EndRoundLocal undoes round state and shows the
 * outcome banner. OnGUI draws the HUD and overlays each frame on top of fonts that scale with
 * screen height. Shared fields such as Phase, Seeker, _phaseEndTime and the _sb score arrays link
 * the round logic to the drawing code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HideAndSeekMonster;

public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Only the host starts a round, and only while no round is running and a level is loaded. The
    /// seeker is chosen in this order: the preselected view id if that player is alive, then the
    /// local player in test mode, then a random alive player.
    /// </summary>
    void HostStartRound()
    {
        if (!IsHost || RoundActive || !InLevel()) return;
        bool testMode = Plugin.TestMode.Value;
        var candidates = AllPlayers().Where(IsAlive).ToList();
        // Multiplayer needs at least two alive players unless test mode is on, so singleplayer and
        // test rounds can start with one.
        if (candidates.Count < 2 && SemiFunc.IsMultiplayer() && !testMode) return;
        // Test mode still needs one candidate, because the random pick below would otherwise index
        // an empty list.
        if (candidates.Count == 0) return;

        // A negative _selectedViewId means nobody was preselected. A preselected player who is
        // dead or gone does not match and falls through.
        PlayerAvatar? seeker = _selectedViewId >= 0
            ? candidates.FirstOrDefault(p => p.photonView.ViewID == _selectedViewId) : null;
        if (seeker == null && testMode) seeker = candidates.FirstOrDefault(p => p.isLocal);
        // The integer Random.Range excludes its upper bound, so any index from 0 to Count-1 can
        // come up.
        if (seeker == null) seeker = candidates[UnityEngine.Random.Range(0, candidates.Count)];

        string monster = _selectedMonster;
        var entries = MonsterCatalog.Entries;
        // The RandomMonster value and names the catalog does not know both get a random catalog
        // entry. An empty catalog gives an empty name.
        if (monster == RandomMonster || MonsterCatalog.Find(monster) == null)
            monster = entries.Count > 0 ? entries[UnityEngine.Random.Range(0, entries.Count)].Name : "";

        // Every other alive candidate becomes a hider and is sent by view id.
        var hiders = candidates.Where(p => p != seeker).Select(p => p.photonView.ViewID).ToArray();

        // These resets run before the start message is sent, so counters from the last round never
        // leak into the new one.
        _killCooldown.Clear();
        ClearDummies();
        _roundTest = testMode;
        _attackCount = _killCount = 0;
        _lastAttackInfo = "-";
        // Scoring only starts for real rounds. Test rounds leave the scoreboard alone.
        if (!testMode)
            HostBeginScoring(seeker, candidates.Where(p => p != seeker));
        // With a local seeker, the test ring centres on the local PlayerController's position,
        // otherwise on the seeker avatar's transform, with a radius of 5.
        if (testMode)
        {
            // ring of stationary test bots around the host/seeker
            var center = GameRefs.IsLocal(seeker) && PlayerController.instance != null
                ? PlayerController.instance.transform.position : seeker.transform.position;
            SpawnDummyRing(center, Plugin.TestDummyCount.Value, 5f);
            Plugin.Log.LogInfo($"[Test] round start: {_dummies.Count} dummies around {center}");
        }

        // In test mode the hide time is capped: HideTime 60 becomes 15 when the seeker chooses a
        // monster and 3 otherwise, while HideTime 2 stays 2. Weapons are banned only in Monster
        // mode, and the last flag marks Classic mode.
        Send(MsgStart, seeker.photonView.ViewID,
            testMode
                ? Mathf.Min(Plugin.HideTime.Value, Plugin.SeekerChoosesMonster.Value ? 15f : 3f)
                : Plugin.HideTime.Value,
            Plugin.RoundTime.Value,
            Plugin.SeekerSpeed.Value, Plugin.SeekerInfiniteStamina.Value, Plugin.SeekerInvincible.Value,
            Plugin.BlindSeekerWhileHiding.Value, Plugin.MonsterScale.Value,
            hiders, monster, Plugin.AttackRange.Value, Plugin.SeekerChoosesMonster.Value,
            Plugin.BanWeapons.Value && Plugin.Mode.Value == GameMode.Monster,
            Plugin.FreeItem.Value, Plugin.Mode.Value == GameMode.Classic);
        // The pick phase runs as a host coroutine, capped at 20 seconds in test rounds.
        if (RoundHasPicking)
            StartCoroutine(HostPickPhase(testMode ? Mathf.Min(Plugin.PickSeconds.Value, 20f) : Plugin.PickSeconds.Value));
        HostRechargeAll();
        _menuOpen = false;
    }

    /// <summary>
    /// Any running round is aborted first, with no banner, so a new start never stacks on old
    /// state. The vote, reveal list and after-round coroutine are cleared as well.
    /// </summary>
    void OnStart(int seekerId, float hide, float hunt, float speed, bool infStamina, bool invincible,
        bool blind, float scale, int[] hiders, string monster, float attackRange, bool seekerChooses)
    {
        if (RoundActive) EndRoundLocal(Winner.Aborted, showBanner: false);
        _voteOpen = false;
        _revealIds = Array.Empty<int>();
        if (_afterRound != null) { StopCoroutine(_afterRound); _afterRound = null; }

        var seeker = FindByViewId(seekerId);
        // An unknown seeker id leaves no round running, because the previous round was already
        // ended above.
        if (seeker == null)
        {
            Plugin.Log.LogWarning($"Seeker not found for view id {seekerId}");
            return;
        }

        Seeker = seeker;
        _roundHuntTime = hunt;
        _roundSpeed = speed;
        _roundInfStamina = infStamina;
        SeekerInvincibleThisRound = invincible;
        _roundBlind = blind;
        _roundAttackRange = attackRange;
        _roundScale = scale;
        _roundSeekerChooses = seekerChooses;
        // _hideDuration is kept at 1 second or more, while _phaseEndTime below uses the raw hide
        // value.
        _hideDuration = Mathf.Max(1f, hide);
        // The monster choice screen opens only on the seeker's own client.
        _choiceOpen = seekerChooses && GameRefs.IsLocal(seeker);
        _specialReadyAt = 0f;
        _laserEndTime = -1f;
        ClearAbilities();
        _hiderViewIds.Clear();
        foreach (var id in hiders) _hiderViewIds.Add(id);
        _thirdPerson = Plugin.ThirdPerson.Value;

        _attackReadyAt = _roarReadyAt = 0f;
        Phase = Phase.Hiding;
        _hostEndSent = false;
        _freeItemTaken = false;
        _startWeaponTaken = false;
        _freePickOpen = false;
        _hostFreeItemGiven.Clear();
        _hostStartWeaponGiven.Clear();
        _lockedItems.Clear();
        ResetPistolShots();
        // The free-item hint waits 1 second and is shown only if CanPickFreeItem is true at that
        // moment.
        Later(1f, () => { if (CanPickFreeItem) Banner(L.FreeItemPress, new Color(0.4f, 0.7f, 1f), 4f); });
        // The phase deadline uses Time.time, and OnGUI counts down against it.
        _phaseEndTime = Time.time + hide;
        _pickEndAt = 0f;
        // The full heal is delayed half a second after the start message.
        Later(0.5f, HealLocalFull);
        RemoveAfterMonster();
        _nextRoundAt = 0f;
        _inspectEndAt = 0f;

        // If MonsterVisual.Create returns null, the HUD still shows the name that was asked for.
        _monster = MonsterVisual.Create(seeker, monster, scale);
        _monsterName = _monster != null ? _monster.MonsterName : monster;

        Plugin.Log.LogInfo($"Round started. Seeker: {NameOf(seeker)} as '{_monsterName}', hiders: {hiders.Length}");
    }

    /// <summary>
    /// Every client shows the caught banner and the attack animation, but only the victim's own
    /// client, and only while that victim is alive, applies the damage.
    /// </summary>
    void OnKill(int victimId)
    {
        var victim = FindByViewId(victimId);
        if (victim == null) return;
        Banner(L.Caught(NameOf(victim)), new Color(1f, 0.35f, 0.2f), 3f);
        if (_monster != null) _monster.PlayAttack();
        if (!victim.isLocal || !IsAlive(victim)) return;

        var health = victim.playerHealth;
        try
        {
            // God mode and the invincibility timer are cleared by name before Hurt is called. The
            // damage is the larger of health and maxHealth (default 100) plus 999, so health 40
            // with maxHealth 100 gives Hurt(1099).
            if (health != null)
            {
                Compat.Set(health, "godMode", false);
                Compat.Set(health, "invincibleTimer", 0f);
                int hp = Mathf.Max(Compat.Get(health, "health", 100), Compat.Get(health, "maxHealth", 100));
                Compat.Call(health, "Hurt", hp + 999, false);
            }
        }
        catch (Exception ex) { Plugin.Log.LogDebug($"Hurt failed: {ex.Message}"); }
        // The follow-up check runs even when Hurt threw, since that exception is only logged.
        StartCoroutine(EnsureDead(victim));
    }

    /// <summary>
    /// After 0.4 seconds, a victim who is still alive is killed through PlayerDeath. A false return
    /// from Compat.Call is logged as the method being unavailable.
    /// </summary>
    IEnumerator EnsureDead(PlayerAvatar victim)
    {
        yield return new WaitForSeconds(0.4f);
        if (victim != null && IsAlive(victim))
        {
            if (!Compat.Call(victim, "PlayerDeath", -1))
                Plugin.Log.LogError("PlayerDeath could not be called in this game version");
        }
    }

    /// <summary>
    /// Returns at once when no round is active, so calling it twice does nothing. The seeker's name
    /// is read before Seeker is cleared below, because the banner still needs it.
    /// </summary>
    void EndRoundLocal(Winner winner, bool showBanner)
    {
        if (!RoundActive) return;
        var seekerName = NameOf(Seeker);
        // The after-round phase needs all of these: host, a shown banner, a winner that is not
        // Aborted, a real round, the config option on, and a loaded level.
        if (IsHost && showBanner && winner != Winner.Aborted && !_roundTest
            && Plugin.AfterRound.Value && InLevel())
            HostBeginAfterRound(_hiderViewIds.ToList());
        // The monster model stays in the level only after a finished real round. Aborted and test
        // rounds remove it along with any after-round monster and the next-round timer.
        bool keepMonster = winner != Winner.Aborted && !_roundTest && InLevel();
        _laserEndTime = -1f;
        ClearAbilities();
        if (keepMonster) KeepMonsterAfterRound();
        else
        {
            if (_monster != null) _monster.Remove();
            RemoveAfterMonster();
            _nextRoundAt = 0f;
        }
        _monster = null;
        ThirdPersonCamera.Active = false;
        ThirdPersonCamera.RestoreAll();
        Phase = Phase.Lobby;
        Seeker = null;
        _hiderViewIds.Clear();
        _killCooldown.Clear();
        SeekerInvincibleThisRound = false;
        ClearDummies();
        _roundTest = false;
        // OnStart passes showBanner false, so a silent abort skips the outcome banner.
        if (!showBanner) return;

        switch (winner)
        {
            case Winner.Seeker:
                Banner(L.SeekerWins(seekerName), new Color(1f, 0.2f, 0.2f), 8f); break;
            case Winner.Hiders:
                Banner(L.HidersWin, new Color(0.3f, 1f, 0.4f), 8f); break;
            case Winner.MonsterDied:
                Banner(L.MonsterDied(seekerName), new Color(0.3f, 1f, 0.4f), 8f); break;
            default:
                Banner(L.Aborted, Color.white, 4f); break;
        }
    }

    /// <summary>
    /// Fonts scale with screen height against a 1080 baseline. At 1440 pixels s is about 1.333,
    /// which gives sizes 59, 32 and 27. The styles are built only once, from GUI.skin, and only
    /// their sizes are refreshed on every call.
    /// </summary>
    void EnsureStyles()
    {
        float s = Screen.height / 1080f;
        if (_bigStyle == null)
        {
            _bigStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            _hudStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
            _smallStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, fontStyle = FontStyle.Bold };
        }
        _bigStyle.fontSize = Mathf.RoundToInt(44 * s);
        _hudStyle!.fontSize = Mathf.RoundToInt(24 * s);
        _smallStyle!.fontSize = Mathf.RoundToInt(20 * s);
    }

    /// <summary>
    /// The cursor is wanted whenever any menu, the free-item picker or a visible vote is open. The
    /// monster choice also counts, but only for the local seeker while hiding.
    /// </summary>
    bool CursorWanted =>
        _menuOpen || _debugOpen || _animTunerOpen || _freePickOpen || VoteVisible
        || (_choiceOpen && RoundActive && Phase == Phase.Hiding && Seeker != null && GameRefs.IsLocal(Seeker));

    static void ShowCursor()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// The cursor is unlocked again every frame and on each Repaint, so it stays free as long as
    /// CursorWanted holds.
    /// </summary>
    void LateUpdate()
    {
        if (CursorWanted) ShowCursor();
    }

    void OnGUI()
    {
        if (CursorWanted && Event.current != null && Event.current.type == EventType.Repaint) ShowCursor();

        EnsureStyles();
        // u is the same 1080-based scale and sizes every rectangle below.
        float w = Screen.width, h = Screen.height, u = h / 1080f;

        // Seconds are rounded up and clamped at zero, so 2.1 seconds left shows as 3.
        int remaining = Mathf.Max(0, Mathf.CeilToInt(_phaseEndTime - Time.time));
        bool localSeeker = RoundActive && Seeker != null && GameRefs.IsLocal(Seeker);

        if (RoundActive)
        {
            // The local seeker gets a full-screen hiding screen. When blinding is on, an opaque
            // black quad hides the world behind the text.
            if (localSeeker && Phase == Phase.Hiding)
            {
                // hide the world while seeker waits
                if (_roundBlind)
                {
                    GUI.color = Color.black;
                    GUI.DrawTexture(new Rect(0f, 0f, w, h), _white!);
                }
                GUI.color = new Color(1f, 0.15f, 0.15f);
                ShadowLabel(new Rect(0f, h * 0.36f, w, 80f * u), L.YouAreSeeker, _bigStyle!);
                GUI.color = new Color(1f, 0.6f, 0.5f);
                ShadowLabel(new Rect(0f, h * 0.44f, w, 60f * u), _monsterName, _hudStyle!);
                GUI.color = Color.white;
                ShadowLabel(new Rect(0f, h * 0.5f, w, 80f * u), L.WaitForHiders(remaining), _bigStyle!);
                // The hint to reopen the choice appears only when the seeker may choose and the
                // choice screen is closed.
                if (_roundSeekerChooses && !_choiceOpen)
                {
                    GUI.color = new Color(1f, 0.8f, 0.6f);
                    ShadowLabel(new Rect(0f, h * 0.6f, w, 40f * u), L.ReopenChoice, _hudStyle!);
                }
            }
            else if (localSeeker && Phase == Phase.Hunting)
            {
                // subtle red tint
                GUI.color = new Color(0.6f, 0f, 0f, 0.14f);
                GUI.DrawTexture(new Rect(0f, 0f, w, h), _white!);
                GUI.color = Color.white;
                // Reveal markers are drawn for the local hunting seeker. The ability bar is left
                // out in Classic mode.
                DrawRevealMarkers(u);
                if (!_roundClassic) DrawAbilityBar(w, h, u);
            }
            else if (Phase == Phase.Hiding)
            {
                // Players who are not the seeker see who is hunting them. Classic mode shows the
                // generic hunter label instead of the monster name.
                GUI.color = new Color(1f, 0.85f, 0.2f);
                ShadowLabel(new Rect(0f, h * 0.15f, w, 80f * u),
                    L.HideNow(NameOf(Seeker), _roundClassic ? L.TheHunter : _monsterName, remaining),
                    _bigStyle!);
                if (_monster != null)
                {
                    // The monster's special ability is listed under the hide prompt in the
                    // ability's own colour.
                    GUI.color = Abilities.UnityColor(_monster.Ability);
                    ShadowLabel(new Rect(0f, h * 0.15f + 70f * u, w, 40f * u),
                        $"★ {L.Special}: {Abilities.Name(_monster.Ability)} – {Abilities.Description(_monster.Ability)}", _hudStyle!);
                }
            }
            // blinder / tranq effects apply to hiders: seeker has their own hiding screen
            if (!localSeeker)
            {
                DrawStunOverlay(w, h);
                DrawTranqOverlay(w, h);
                // A white flash at 35 percent opacity is shown until _flashUntil passes.
                if (Time.time < _flashUntil)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    GUI.DrawTexture(new Rect(0f, 0f, w, h), _white!);
                }
            }
            GUI.color = Color.white;
            // The top timer shows the hide countdown, or the hunt countdown with the number of
            // hiders still alive.
            string timer = Phase == Phase.Hiding
                ? L.Hiding(remaining)
                : L.Hunt(remaining, CountAliveHidersLocal());
            ShadowLabel(new Rect(0f, 12f, w, 40f * u), timer, _hudStyle!);
        }

        if (!string.IsNullOrEmpty(_bannerText) && Time.time < _bannerUntil)
        {
            GUI.color = _bannerColor;
            ShadowLabel(new Rect(0f, h * 0.62f, w, 90f * u), _bannerText, _bigStyle!);
        }

        GUI.color = Color.white;
        // The debug overlay is drawn only during test rounds with the overlay switched on.
        if (RoundActive && _roundTest && _debugOverlay)
            try { DrawDebugOverlay(u); } catch (Exception ex) { _lastError = "overlay: " + ex.Message; }

        if (Time.time < _resultsUntil && _sbNames.Length > 0)
            DrawResults(w, h, u);

        // Each panel has its own try block so one failure cannot block the rest. The message goes
        // to _lastError, which the debug overlay shows. Catches that exclude ExitGUIException let
        // Unity's GUI exit signal pass through.
        try { DrawRevealSurvivors(u); } catch (Exception ex) { _lastError = "reveal: " + ex.Message; }
        try { DrawInspect(w, u); } catch (Exception ex) { _lastError = "inspect: " + ex.Message; }
        try { DrawPick(w, u); } catch (Exception ex) { _lastError = "pick: " + ex.Message; }
        // The vote panel is not drawn while the start menu is open.
        if (!_menuOpen)
            try { DrawVote(w, h, u); } catch (Exception ex) when (ex is not ExitGUIException) {
                _lastError = "vote: " + ex.Message; }
        if (_choiceOpen && RoundActive && Phase == Phase.Hiding && localSeeker)
        {
            GUI.color = Color.white;
            try { DrawChoiceScreen(w, h, u); }
            catch (Exception ex) { _lastError = "choice: " + ex.Message; }
        }
        if (_menuOpen)
            try { DrawStartMenu(w, h, u); }
            catch (Exception ex) { _lastError = "menu: " + ex.Message; GUI.color = Color.white; }
        if (_freePickOpen)
            try { DrawFreeItemPicker(w, h, u); }
            catch (Exception ex) when (ex is not ExitGUIException) { _lastError = "free item: " + ex.Message; GUI.color = Color.white; GUI.enabled = true; }
        if (_debugOpen)
            try { DrawDebugMenu(w, h, u); }
            catch (Exception ex) when (ex is not ExitGUIException) { _lastError = "debug menu: " + ex.Message; GUI.color = Color.white; GUI.enabled = true; }
        if (_animTunerOpen)
            try { DrawAnimTuner(w, h, u); }
            catch (Exception ex) when (ex is not ExitGUIException) { _lastError = "anim tuner: " + ex.Message; GUI.color = Color.white; GUI.enabled = true; }
    }

    /// <summary>
    /// idx ends on the last catalog entry whose name matches. If none matches it stays -1 and shows
    /// as 0/N.
    /// </summary>
    void DrawDebugOverlay(float u)
    {
        _debugStyle ??= new GUIStyle(GUI.skin.label)
        { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false };
        _debugStyle.fontSize = Mathf.RoundToInt(16f * u);
        var entries = MonsterCatalog.Entries;
        int idx = -1;
        for (int i = 0; i < entries.Count; i++) if (entries[i].Name == _monsterName) idx = i;
        string info =
            $"{L.TestModeTitle}\n" +
            $"Monster: {_monsterName}  ({idx + 1}/{entries.Count})\n" +
            (_monster != null ? _monster.DebugInfo + "\n" : "") +
            $"Camera: {(ThirdPersonCamera.Active ? (ThirdPersonCamera.Working ? "third person" : "third person NOT WORKING") : "first person")}   Phase: {Phase}\n" +
            $"Last sound: {(_monster != null ? _monster.LastSoundInfo : "-")}\n" +
            $"Dummies alive: {AliveDummies().Count}   Attacks: {_attackCount}   Kills: {_killCount}\n" +
            $"Last attack: {_lastAttackInfo}\n" +
            $"Attack range: {_roundAttackRange:0.0}m   Damage: {Plugin.AttackDamage.Value}\n" +
            $"[Diag] local seeker: {Seeker != null && GameRefs.IsLocal(Seeker)}  isLocal: {Seeker?.isLocal}  " +
            $"typing: {GameRefs.IsTyping}  camera: {ThirdPersonCamera.MainCameraName} ({ThirdPersonCamera.GameCameraCount} cams) " +
            $"(moved {ThirdPersonCamera.CamerasMoved}, last frame {Time.frameCount - ThirdPersonCamera.AppliedFrame} ago)\n" +
            $"[Diag] clicks L/R: {_rawAttackPresses}/{_rawRoarPresses}  pos: {SeekerPosition():F1}\n" +
            $"[Diag] last error: {_lastError}\n\n" +
            L.TestKeys;

        // The panel is a semi-transparent black box, and the text is inset by 8 pixels at the
        // sides and 6 at top and bottom.
        var rect = new Rect(12f, 60f * u, 640f * u, 500f * u);
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.DrawTexture(rect, _white!);
        GUI.color = Color.white;
        GUI.Label(new Rect(rect.x + 8f, rect.y + 6f, rect.width - 16f, rect.height - 12f), info, _debugStyle);
    }

    /// <summary>
    /// The box fits a title, one row per name and one spare row, plus padding: 3 names at u=1 give
    /// 5*34+20 = 190 pixels. Row i sits (i+1.3) line heights below the top padding.
    /// </summary>
    void DrawResults(float sw, float sh, float u)
    {
        _scoreStyle ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _scoreStyle.fontSize = Mathf.RoundToInt(22f * u);
        float line = 34f * u;
        float W = 560f * u;
        float rowsH = (2 + _sbNames.Length) * line + 20f * u;
        var box = new Rect((sw - W) / 2f, sh * 0.12f, W, rowsH);
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        GUI.DrawTexture(box, _white!);
        GUI.color = new Color(1f, 0.85f, 0.3f);
        GUI.Label(new Rect(box.x + 16f * u, box.y + 8f * u, W, line), L.ScoreTitle, _scoreStyle);
        for (int i = 0; i < _sbNames.Length; i++)
        {
            float y = box.y + 8f * u + (i + 1.3f) * line;
            // _sbSeeker, _sbRound and _sbTotal are indexed in parallel with _sbNames, and missing
            // entries fall back to false or 0.
            bool isS = i < _sbSeeker.Length && _sbSeeker[i];
            GUI.color = isS ? new Color(1f, 0.45f, 0.4f) : Color.white;
            GUI.Label(new Rect(box.x + 16f * u, y, W * 0.6f, line),
                $"{i + 1}. {_sbNames[i]}{(isS ? "  (" + L.SeekerWord + ")" : "")}", _scoreStyle);
            GUI.color = new Color(0.6f, 1f, 0.6f);
            // The round points column starts at 62 percent of the box width and the totals column
            // at 80 percent.
            GUI.Label(new Rect(box.x + W * 0.62f, y, W * 0.18f, line),
                "+" + (i < _sbRound.Length ? _sbRound[i] : 0), _scoreStyle);
            GUI.color = Color.white;
            GUI.Label(new Rect(box.x + W * 0.80f, y, W * 0.2f, line), (i < _sbTotal.Length ? _sbTotal[i] : 0).ToString(), _scoreStyle);
        }
        GUI.color = Color.white;
    }

    /// <summary>
    /// This is the GUILayout version of the score list for menus. The reset button appears only
    /// with host controls and at least one score.
    /// </summary>
    void DrawScoreList(bool hostControls)
    {
        GUILayout.Space(6);
        GUILayout.Label(L.ScoreTitle);
        if (_sbNames.Length == 0) GUILayout.Label("  " + L.NoScores);
        for (int i = 0; i < _sbNames.Length; i++)
            GUILayout.Label($"  {i + 1}. {_sbNames[i]}: {(i < _sbTotal.Length ? _sbTotal[i] : 0)}");
        if (hostControls && _sbNames.Length > 0 && GUILayout.Button(L.ResetScores))
            HostResetScores();
    }

    /// <summary>
    /// Solid-colour textures are cached by colour. A cached entry is reused only while the texture
    /// has not been destroyed, otherwise a new 1x1 texture replaces it. HideAndDontSave keeps it
    /// out of the hierarchy and safe from unused-asset unloading.
    /// </summary>
    Texture2D Tex(Color c)
    {
        if (_texCache.TryGetValue(c, out var t) && t != null) return t;
        t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c);
        t.Apply();
        _texCache[c] = t;
        return t;
    }

    /// <summary>
    /// The card and button styles are built once from GUI.skin, and their fonts and padding are
    /// rescaled on every call.
    /// </summary>
    void EnsureChoiceStyles(float u)
    {
        if (_cardStyle == null)
        {
            _cardStyle = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true,
            };
            _cardStyle.normal.background   = Tex(new Color(0.11f, 0.08f, 0.09f, 0.97f));
            _cardStyle.hover.background    = Tex(new Color(0.22f, 0.12f, 0.13f, 1f));
            _cardStyle.active.background   = Tex(new Color(0.40f, 0.10f, 0.10f, 1f));
            _cardStyle.normal.textColor = _cardStyle.hover.textColor = _cardStyle.active.textColor = Color.white;

            // The selected-card style copies the card style and changes only the normal and hover
            // backgrounds, so its pressed look is shared.
            _cardSelStyle = new GUIStyle(_cardStyle);
            _cardSelStyle.normal.background  = Tex(new Color(0.55f, 0.08f, 0.08f, 1f));
            _cardSelStyle.hover.background   = Tex(new Color(0.62f, 0.10f, 0.10f, 1f));

            _chTitle = new GUIStyle(GUI.skin.label)
            { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _chBody  = new GUIStyle(GUI.skin.label)
            { wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft };
            _chBtn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            _chBtn.normal.background  = Tex(new Color(0.18f, 0.16f, 0.17f, 1f));
            _chBtn.hover.background   = Tex(new Color(0.28f, 0.24f, 0.25f, 1f));
            _chBtn.normal.textColor = _chBtn.hover.textColor = Color.white;
            _chBtnMain = new GUIStyle(_chBtn);
            _chBtnMain.normal.background = Tex(new Color(0.70f, 0.10f, 0.08f, 1f));
            _chBtnMain.hover.background  = Tex(new Color(0.85f, 0.15f, 0.10f, 1f));
        }
        _cardStyle.fontSize = _cardSelStyle!.fontSize = Mathf.RoundToInt(19 * u);
        // Padding is left 12, right 10, top 9 and bottom 6, each scaled by u and truncated to
        // whole pixels.
        _cardStyle.padding = _cardSelStyle.padding = new RectOffset((int)(12*u), (int)(10*u), (int)(9*u), (int)(6*u));
        _chTitle!.fontSize = Mathf.RoundToInt(34 * u);
        _chBody!.fontSize  = Mathf.RoundToInt(18 * u);
        _chBtn!.fontSize = _chBtnMain!.fontSize = Mathf.RoundToInt(20 * u);
    }
}
