/*
 * Runs the seeker's lasso and draws the host's start menu. When the seeker throws, every peer
 * animates the rope, but only the host tests the ray against living hiders and test dummies. After
 * the rope's flight time it sends one result: a player view id, a dummy marker or a miss marker.
 * OnLassoResult turns that result into the held catch, and LassoTick draws the rope and pulls the
 * catch while the hold lasts. The menu is built with Unity's immediate-mode GUI and redrawn on
 * every GUI call. Each page or column is drawn inside MenuPart, so one failing part leaves the
 * rest of the page working, and the rules column writes straight into the plugin's config entries.
 */
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace HideAndSeekMonster;

    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        #region Lasso

        // Lasso: the seeker throws a rope and the host decides what it hits. While the
        // monster holds on, the caught hider (or test dummy) is dragged toward the seeker.

        private void OnLassoThrow(Vector3 origin, Vector3 dir)
        {
            // The throw origin, direction and start time are kept on every peer, not just the
            // host, because LassoTick uses them to animate the rope flying out.
            _lassoOrigin = origin; _lassoDir = dir; _lassoFlyStart = Time.time;
            // The distance written into _lassoMaxDist limits both how far the rope is drawn and
            // the hit search below, because best starts from it.
            RayToWall(origin, dir, Abilities.LassoRange, out _lassoMaxDist);
            _lassoFlying = true;
            // A new throw drops any earlier catch before a result arrives.
            _lassoVictim = null;
            _lassoDummy = null;
            _lassoUntil = 0f;
            if (_monster != null) _monster.PlayAttack();
            // Other peers stop here: they only animate, and they learn the outcome from the result
            // message the host sends.
            if (!IsHost) return;                                           // host decides who it hits
            PlayerAvatar victim = null;
            TestDummy dummy = null;
            // Each accepted candidate lowers best, so the nearest target along the ray wins and
            // anything past the wall distance is never a candidate.
            float best = _lassoMaxDist;
            foreach (var h in AliveHiders())
            {
                // Aim at a point 0.9 above the feet, roughly the body's middle.
                Vector3 c = PlayerPos(h) + Vector3.up * 0.9f;
                // along projects the target onto dir, which assumes dir has unit length. For
                // example, with origin (0,0,0), dir (0,0,1) and c (0.5,0.9,6), along is 6 and the
                // closest ray point is (0,0,6), 1.03 m from c. That is a hit only if
                // LassoHitRadius is larger.
                float along = Vector3.Dot(c - origin, dir);
                // Targets behind the thrower, or farther than the best hit so far, are skipped.
                if (along < 0f || along > best) continue;
                // Clearing dummy keeps at most one kind of target chosen.
                if (Vector3.Distance(origin + dir * along, c) < Abilities.LassoHitRadius) { best = along; victim = h; dummy = null; }
            }
            // and any test dummies stand in there too
            foreach (var d in AliveDummies())
            {
                // Dummies share best with the hiders, so a dummy wins if it is nearer. Because
                // only along > best is skipped, a dummy at exactly the same distance also replaces
                // a hider.
                Vector3 c = d.transform.position + Vector3.up * 0.9f;
                float along = Vector3.Dot(c - origin, dir);
                if (along < 0f || along > best) continue;
                if (Vector3.Distance(origin + dir * along, c) < Abilities.LassoHitRadius) { best = along; dummy = d; victim = null; }
            }
            // The result is held back until the rope would arrive. For example, best 12 m at a
            // LassoSpeed of 24 sends it 0.5 s later; a miss waits for the rope to reach the wall
            // distance.
            float flyTime = best / Abilities.LassoSpeed;                                     // when the rope reaches it
            if (victim != null)
            {
                // The view id is read now, so the delayed send does not touch the avatar object
                // later.
                int id = victim.photonView.ViewID;
                Later(flyTime, () => Send(MsgLasso, id));
            }
            else if (dummy != null)
            {
                // A dummy has no view id here, so the host keeps the reference itself and sends
                // only the LassoDummy marker. _lassoPendingDummy is set on this host path alone.
                _lassoPendingDummy = dummy;
                Later(flyTime, () => Send(MsgLasso, LassoDummy));
            }
            else Later(flyTime, () => Send(MsgLasso, LassoMiss));
            // The log line reports the outcome and how far along the ray it happened.
            string what = victim != null ? "hits player " + victim.photonView.ViewID
                        : dummy != null ? "hits a dummy" : "misses";
            Plugin.Log.LogInfo($"[Lasso] thrown, {what} after {best:0.0} m");
        }

        /// <summary>
        /// Handles the result sent by the host. id is either a player view id or one of the
        /// LassoMiss and LassoDummy markers. Whatever the outcome, the flying animation ends.
        /// </summary>
        private void OnLassoResult(int id)
        {
            _lassoFlying = false;
            // On a miss the rope stays drawn straight to the wall for 0.25 s; LassoTick checks
            // _lassoMissHideAt for this.
            if (id == LassoMiss) { _lassoMissHideAt = Time.time + 0.25f; return; }   // straight to the wall
            if (id == LassoDummy)
            {
                // The pending reference is moved into _lassoDummy and cleared. Where it was never
                // set, the early return below ends the catch.
                _lassoDummy = _lassoPendingDummy; _lassoPendingDummy = null;
            }
            else
            {
                // The id is resolved again against the living hiders. A hider who died or left
                // during the flight gives null, and nothing is held.
                _lassoVictim = AliveHiders().FirstOrDefault(h =>
                    h.photonView != null && h.photonView.ViewID == id);
            }
            if (_lassoVictim == null && _lassoDummy == null) return;
            // _lassoUntil marks when the hold ends, one Lasso ability duration from now.
            _lassoUntil = Time.time + Abilities.Duration(AbilityType.Lasso);
            var local = GameRefs.LocalAvatar;
            // Only the player who was caught sees the banner.
            if (_lassoVictim != null && local != null && local == _lassoVictim)
                Banner(L.Lassoed, Abilities.UnityColor(AbilityType.Lasso), 2f);
            if (_monster != null) _monster.PlayRoar();                     // victim hears it
        }

        /// <summary>
        /// Called per frame. It picks the rope's hand end, ends the hold when its conditions fail,
        /// draws the rope, and then applies the pull on the side that owns the caught body.
        /// </summary>
        private void LassoTick()
        {
            // The hand falls back from the monster's muzzle, to 1.2 above the seeker, to the throw
            // origin.
            Vector3 hand = _monster != null ? _monster.MuzzlePosition
                         : (Seeker != null ? PlayerPos(Seeker) + Vector3.up * 1.2f : _lassoOrigin);

            // the pull only applies if the monster is still actually holding onto it
            bool holding = LassoHolding && Seeker != null && Phase == Phase.Hunting;
            // Once the hold lapses, the seeker is gone or the phase leaves Hunting, every catch is
            // dropped at once, so the pull below cannot run on a stale target.
            if (!holding && (_lassoVictim != null || _lassoDummy != null))
            { _lassoVictim = null; _lassoDummy = null; _lassoUntil = 0f; }
            // A victim who dies mid-pull is released, and holding is cleared so neither the rope
            // nor the pull continues this frame.
            if (_lassoVictim != null && !IsAlive(_lassoVictim))
            { _lassoVictim = null; _lassoUntil = 0f; holding = false; }

            // rope drawing: flying out, attached to the catch, or briefly at the wall on a miss
            Vector3? end = default;
            if (_lassoFlying)
            {
                // The rope tip moves out at LassoSpeed but stops at the wall distance. For
                // example, at 0.4 s and a speed of 20 it is 8 m out, unless _lassoMaxDist is
                // shorter.
                float along = Mathf.Min((Time.time - _lassoFlyStart) * Abilities.LassoSpeed, _lassoMaxDist);
                end = _lassoOrigin + _lassoDir * along;
                // The flying flag is cleared after a fixed time even if no result message has
                // arrived, so the animation cannot stay on.
                if (Time.time - _lassoFlyStart > 1.5142858f) _lassoFlying = false;
            }
            else if (holding && _lassoVictim != null)
                end = PlayerPos(_lassoVictim) + Vector3.up * 1f;
            else if (holding && _lassoDummy != null)
                end = _lassoDummy.transform.position + Vector3.up * 1f;
            else if (Time.time < _lassoMissHideAt)
                end = _lassoOrigin + _lassoDir * _lassoMaxDist;            // straight at the wall
            // DrawLasso is called every tick, including with a null end, so the line gets hidden
            // as well as drawn.
            DrawLasso(hand, end);

            // Nothing past this point runs unless the rope is holding a catch.
            if (!holding) return;
            Vector3 target = PlayerPos(Seeker);

            // hider side: their own controller is their body – pull it toward the monster
            if (_lassoVictim != null && GameRefs.IsLocal(_lassoVictim))
            {
                // The controller's Rigidbody is read through its "rb" field; if that yields null,
                // the pull is skipped.
                var rb = Compat.Get<Rigidbody>(PlayerController.instance, "rb", null);
                Vector3 victimPos = PlayerPos(_lassoVictim);
                // The pull is horizontal only, so it never lifts or sinks the victim.
                Vector3 toward = target - victimPos; toward.y = 0f;
                float dist = toward.magnitude;
                // The pull stops at LassoStopDistance so the victim is not pressed into the
                // seeker.
                if (rb != null && dist > Abilities.LassoStopDistance)
                {
                    // step toward the monster unless something blocks the way
                    Vector3 move = toward / dist * Abilities.LassoPullSpeed * Time.deltaTime;
                    // A 0.3 sphere cast from 0.6 above the body checks for a blocker; it reaches
                    // one step plus 0.3 and ignores triggers. Any hit cancels only this frame's
                    // step, and the velocity correction below still runs.
                    if (!Physics.SphereCast(rb.position + Vector3.up * 0.6f, 0.3f,
                            move.normalized, out RaycastHit lhit, move.magnitude + 0.3f,
                            ~0, QueryTriggerInteraction.Ignore))
                        rb.position += move;
                    // kill the outward part of current velocity
                    Vector3 v = rb.velocity;
                    // away is the part of the horizontal velocity pointing away from the seeker.
                    // For example, with a pull direction of (1,0,0) and v (-3,0,2), away is 3 and
                    // v becomes (0,0,2). Vertical speed and sideways motion are kept.
                    float away = -Vector3.Dot(new Vector3(v.x, 0f, v.z), toward / dist);
                    if (away > 0f) rb.velocity = v + toward / dist * away;
                }
            }

            // host side: if the victim is a test dummy (not a player), drag it in
            // authoritatively so every peer's copy of the lasso sees it.
            if (IsHost && _lassoDummy != null)
            {
                // The host moves the dummy's transform directly and only horizontally. Unlike the
                // player pull, it runs no collision check.
                Vector3 toward = target - _lassoDummy.transform.position; toward.y = 0f;
                if (toward.magnitude > Abilities.LassoStopDistance)
                    _lassoDummy.transform.position += toward.normalized * Abilities.LassoPullSpeed * Time.deltaTime;
            }
        }

        /// <summary>
        /// Draws the rope, or hides it when end is null. The LineRenderer is created once and then
        /// only enabled, disabled and repositioned.
        /// </summary>
        private void DrawLasso(Vector3 hand, Vector3? end)
        {
            if (end == null)
            {
                if (_lassoLine != null) _lassoLine.enabled = false;
                return;
            }
            if (_lassoLine == null)
            {
                var go = new GameObject("HNS_Lasso");
                _lassoLine = go.AddComponent<LineRenderer>();
                // 12 points, matching the loop below.
                _lassoLine.positionCount = 12;
                _lassoLine.startWidth = _lassoLine.endWidth = 0.04f;
                // If neither shader is found, the renderer keeps its default material.
                var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader != null) _lassoLine.material = new Material(shader);
                _lassoLine.startColor = _lassoLine.endColor = new Color(0.75f, 0.55f, 0.3f);
                _lassoLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            _lassoLine.enabled = true;
            Vector3 target = end.Value;
            // a slack rope sags; held taut it sags less
            float dist = Vector3.Distance(hand, target);
            // Sag grows with length, clamped to 0.05–0.8, and is cut to 30% while holding. For
            // example, a 10 m rope sags 0.6 when slack and 0.18 when held.
            float sag = Mathf.Clamp(dist * 0.06f, 0.05f, 0.8f) * (LassoHolding ? 0.3f : 1f);
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                // 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the ends sit exactly on hand and
                // target and the middle point drops by the full sag.
                Vector3 p = Vector3.Lerp(hand, target, t) - Vector3.up * sag * 4f * t * (1f - t);
                _lassoLine.SetPosition(i, p);
            }
        }

        /// <summary>
        /// Resets every piece of lasso state, including the pending dummy and the miss display
        /// timer. The line object is hidden but kept for reuse.
        /// </summary>
        private void ClearLasso()
        {
            _lassoFlying = false;
            _lassoVictim = null;
            _lassoDummy = _lassoPendingDummy = null;
            _lassoUntil = _lassoMissHideAt = 0f;
            if (_lassoLine != null) _lassoLine.enabled = false;
        }

        #endregion

        // ---------------------------------------------------- menu + end-round UI

        private void EnsureMenuStyles(float u)
        {
            EnsureChoiceStyles(u);
            // The styles are created once, with _mHead as the marker. _pillOn must exist before
            // _pillOff copies it.
            if (_mHead == null)
            {
                _mHead  = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, richText = true };
                _mSection = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                _mSmall = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };
                _mValue = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
                _pillOn = new GUIStyle(GUI.skin.button)
                {
                    alignment = TextAnchor.MiddleLeft,
                    fontStyle = FontStyle.Bold,
                    richText = true
                };
                _pillOn.normal.background = Tex(new Color(0.16f, 0.32f, 0.18f));
                _pillOn.hover.background  = Tex(new Color(0.20f, 0.40f, 0.22f));
                _pillOn.normal.textColor  = _pillOn.hover.textColor  = Color.white;
                // _pillOff starts as a copy of _pillOn and overrides only its colours.
                _pillOff = new GUIStyle(_pillOn);
                _pillOff.normal.background = Tex(new Color(0.16f, 0.13f, 0.14f));
                _pillOff.hover.background  = Tex(new Color(0.24f, 0.19f, 0.20f));
                _pillOff.normal.textColor  = _pillOff.hover.textColor  = new Color(0.80f, 0.75f, 0.76f);
            }
            // Sizes and padding are applied again on every call, so a change in the scale u takes
            // effect at once. For example, 16 at u = 1.5 gives 24.
            _mHead.fontSize    = Mathf.RoundToInt(32f * u);
            _mSection.fontSize = Mathf.RoundToInt(20f * u);
            _mSmall.fontSize   = Mathf.RoundToInt(16f * u);
            _mValue.fontSize   = Mathf.RoundToInt(16f * u);
            _pillOn.fontSize = _pillOff.fontSize = Mathf.RoundToInt(16f * u);
            // RectOffset takes left, right, top, bottom, so text sits 12u from the left edge.
            _pillOn.padding = _pillOff.padding = new RectOffset((int)(12f * u), (int)(8f * u), (int)(6f * u), (int)(6f * u));
        }

        private GUIStyle CreditsStyle(float u)
        {
            // The credits style uses the same pattern: built once, then resized on each call.
            if (_mCredits == null)
                _mCredits = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, richText = true };
            _mCredits.fontSize = Mathf.RoundToInt(12f * u);
            return _mCredits;
        }

        // ---------------------------------------------------- start menu

        private void DrawStartMenu(float sw, float sh, float u)
        {
            EnsureMenuStyles(u);
            // Only the host, between rounds and inside a level, gets the three setup columns;
            // everyone else gets the simple page.
            bool host = IsHost && !RoundActive && InLevel();        // host before a round: full setup
            bool wide = host || _menuPage != MenuPage.Main;         // setup columns and extra pages use the wide plate

            // A 75% black layer dims the whole screen behind the menu.
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.DrawTexture(new Rect(0, 0, sw, sh), _white);
            GUI.color = Color.white;

            float w = wide ? Mathf.Min(sw - 40f * u, 1400f * u) : Mathf.Min(sw - 40f * u, 1100f * u);
            // There is one row per scoreboard name, at least one, plus two more for the host when
            // scores exist.
            int rows = Mathf.Max(1, _sbNames.Length) + (IsHost && _sbNames.Length > 0 ? 2 : 0);
            // For example, at u = 1 with no round running and no scores (1 row), the height is
            // 74+40+40+50+26+30 = 260.
            float naturalH = 74f * u + 40f * u + (RoundActive ? (IsHost ? 130f * u : 70f * u) : 40f * u) + 50f * u
                             + rows * 26 * u + 30f * u;
            // Wide plates are capped at 860u and the narrow plate uses its natural height; both
            // keep a 40u margin to the screen.
            float h = wide ? Mathf.Min(sh - 40f * u, 860f * u) : Mathf.Min(sh - 40f * u, naturalH);
            var box = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            GUI.DrawTexture(box, Tex(new Color(0.06f, 0.045f, 0.05f)));          // maroon plate
            GUI.DrawTexture(new Rect(box.x, box.y, box.width, 4f * u), Tex(new Color(0.8f, 0.1f, 0.08f)));

            float pad = 24f * u;
            GUI.color = new Color(1f, 0.25f, 0.2f);
            GUI.Label(new Rect(box.x + pad, box.y + 12f * u, w - 200f * u, 50f * u),
                      $"HIDE 'N SEEK  <size={Mathf.RoundToInt(16f * u)}><color=#a89a9c>MONSTER · CLASSIC</color></size>", _mHead);
            GUI.color = Color.white;
            // Closing also resets the page to Main, so the next opening starts there.
            if (GUI.Button(new Rect(box.xMax - pad - 120f * u, box.y + 18f * u, 120f * u, 38f * u), L.Close + "  (F8)", _chBtn))
            {
                _menuOpen = false;
                SetMenuPage(MenuPage.Main);
            }

            DrawMenuPageButtons(box, pad, u);

            // The body starts 74u down, below the title and page buttons, and ends pad above the
            // bottom.
            var body = new Rect(box.x + pad, box.y + 74f * u, w - 2f * pad, h - 74f * u - pad);
            // standing credit in the plate's bottom corner
            GUI.color = new Color(1f, 1f, 1f, 0.45f);
            GUI.Label(new Rect(box.x + pad, box.yMax - 22f * u, w - 2f * pad, 20f * u), L.CreditsLine, CreditsStyle(u));
            GUI.color = Color.white;

            // Extra pages return early, so the setup columns are never drawn under them.
            if (_menuPage == MenuPage.Showcase)
            {
                MenuPart("showcase", () => DrawShowcase(body, u));
                return;
            }
            if (_menuPage == MenuPage.HowToPlay)
            {
                MenuPart("how to play", () => DrawHowToPlay(body, u));
                return;
            }

            // three flat black columns: [1] seeker  |  [2] monster  |  [3] rules
            if (!host)                                  // everyone else - one simple page
            {
                DrawSimpleMenu(body, u);
                return;
            }
            float colGap = 16f * u;
            // The columns take 22% and 42% of the body, and the third gets the rest after two
            // gaps. For example, a 1000-wide body gives 220, 420 and 328.
            float c1w = body.width * 0.22f;
            float c2w = body.width * 0.42f;
            float c3w = body.width - c1w - c2w - 2f * colGap;
            var col1 = new Rect(body.x, body.y, c1w, body.height);
            var col2 = new Rect(col1.xMax + colGap, body.y, c2w, body.height);
            var col3 = new Rect(col2.xMax + colGap, body.y, c3w, body.height);
            Color flat = new Color(0.10f, 0.075f, 0.08f);
            GUI.DrawTexture(col1, Tex(flat)); GUI.DrawTexture(col2, Tex(flat)); GUI.DrawTexture(col3, Tex(flat));
            // each column draws under its own isolation - one broken pick must not blank the others
            MenuPart("seeker column",  () => DrawSeekerColumn(col1, u));
            MenuPart("monster column", () => DrawMonsterColumn(col2, u));
            MenuPart("rules column",   () => DrawRulesColumn(col3, u));
        }

        // a menu part draws under its own roof – an exception inside it must not take down
        // the whole page, the close button, or the other columns (ExitGUI must still pass through)
        private void MenuPart(string part, Action draw)
        {
            // Unity's ExitGUIException is rethrown because it is how IMGUI leaves the current GUI
            // pass; other exceptions are handled here.
            try { draw(); }
            catch (Exception e)
            {
                if (e is ExitGUIException) throw;
                // Errors are logged at most once per part every 5 s, timed with realtime so a
                // changed time scale does not affect the throttle. Every exception is still
                // swallowed.
                if (!_menuErrorAt.TryGetValue(part, out float last) || Time.realtimeSinceStartup - last > 5f)
                {
                    _menuErrorAt[part] = Time.realtimeSinceStartup;
                    Plugin.Log.LogError($"[menu: {part}] {e}");
                    _lastError = $"menu {part}: {e.GetType().Name}: {e.Message}";
                }
            }
        }

        private void DrawSeekerColumn(Rect r, float u)
        {
            float pad = 14f * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8f * u, r.width, 32f * u), "1 · " + L.ChooseSeekerShort, _mSection);

            // Only living players can be picked as seeker.
            var avatars = AllPlayers().Where(IsAlive).ToList();
            // A selected view id of -1 means a random seeker.
            if (_selectedViewId >= 0 && avatars.All(p => p.photonView.ViewID != _selectedViewId))
                _selectedViewId = -1;                // picked seeker left – back to random

            var view = new Rect(r.x + pad, r.y + 48f * u, r.width - 2f * pad, r.height - 56f * u);
            float pickH = 50f * u, pickGap = 8f * u;
            // The content holds the Random row plus one row per player; 18u of width is kept for
            // the scrollbar.
            var content = new Rect(0f, 0f, view.width - 18f * u, (avatars.Count + 1) * (pickH + pickGap));
            // The finally closes the scroll view that VScroll opened, so an exception inside still
            // leaves GUI begin and end calls paired.
            _menuScrollSeeker = UiUtil.VScroll(view, _menuScrollSeeker, content);
            try
            {
                float cy = 0f;
                if (GUI.Button(new Rect(0f, cy, content.width, pickH), "<b>" + L.Random + "</b>",
                                _selectedViewId < 0 ? _cardSelStyle : _cardStyle))
                    _selectedViewId = -1;
                cy += pickH + pickGap;
                foreach (var p in avatars)
                {
                    int id = p.photonView.ViewID;
                    string tag = GameRefs.IsLocal(p) ? "  <color=#a89a9c>(" + L.You + ")</color>" : "";
                    if (GUI.Button(new Rect(0f, cy, content.width, pickH), "<b>" + NameOf(p) + "</b>" + tag,
                                    _selectedViewId == id ? _cardSelStyle : _cardStyle))
                        _selectedViewId = id;
                    cy += pickH + pickGap;
                }
            }
            finally { GUI.EndScrollView(); }
        }

        private void DrawMonsterColumn(Rect r, float u)
        {
            float pad = 14f * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8f * u, r.width, 32f * u), "2 · " + L.ChooseMonster, _mSection);

            // The button flips the config value directly, so the change is stored at once.
            bool seekerChooses = Plugin.SeekerChoosesMonster.Value;
            var toggleR = new Rect(r.x + pad, r.y + 46f * u, r.width - 2f * pad, 40f * u);
            if (GUI.Button(toggleR,
                (seekerChooses ? "<color=#7dff8a>[" + L.On + "]</color>  " : "<color=#a89a9c>[" + L.Off + "]</color>  ") + L.SeekerChooses,
                seekerChooses ? _pillOn : _pillOff))
                Plugin.SeekerChoosesMonster.Value = !seekerChooses;
            GUI.color = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(new Rect(r.x + pad, toggleR.yMax + 4f * u, r.width - 2f * pad, 44f * u),
                      seekerChooses ? L.StartMonsterHint : L.FixedMonsterHint, _mSmall);
            GUI.color = Color.white;

            // the catalogue IS the list: every monster + Random; read-only, nothing is copied or mutated
            var entries = MonsterCatalog.Entries;
            var view = new Rect(r.x + pad, toggleR.yMax + 54f * u, r.width - 2f * pad,
                                r.yMax - toggleR.yMax - 62f * u);
            int cols = 2;
            float gap = 8f * u;
            float tileH = 58f * u;                   // monster name + ability line
            float tileW = (view.width - 18f * u - gap) / cols;
            // Tile 0 is Random, and catalogue entry k is drawn at tile k+1. For example, 5 entries
            // give 6 tiles in 3 rows, and entry 4 lands in column 1 of row 2.
            int total = entries.Count + 1;
            int rows = Mathf.CeilToInt(total / (float)cols);
            var content = new Rect(0f, 0f, view.width - 18f * u, rows * (tileH + gap));
            _menuScrollMonster = UiUtil.VScroll(view, _menuScrollMonster, content);
            try
            {
                for (int i = 0; i < total; i++)
                {
                    var tile = new Rect((i % cols) * (tileW + gap), (i / cols) * (tileH + gap), tileW, tileH);
                    if (i == 0)                      // Random
                    {
                        if (GUI.Button(tile,
                            $"<b>{L.Random}</b>\n<size={Mathf.RoundToInt(14f * u)}><color=#a89a9c>{L.RandomMonsterHint}</color></size>",
                            _selectedMonster == RandomMonster ? _cardSelStyle : _cardStyle))
                            _selectedMonster = RandomMonster;
                        continue;
                    }
                    var e = entries[i - 1];
                    string abl = $"<size={Mathf.RoundToInt(14f * u)}><color={Abilities.Color(e.Ability)}>★ {Abilities.Name(e.Ability)}</color></size>";
                    string label = $"<b>{e.Name}</b>\n" + abl;
                    // The choice is stored by monster name; Random is stored as the RandomMonster
                    // value.
                    if (GUI.Button(tile, label, _selectedMonster == e.Name ? _cardSelStyle : _cardStyle))
                        _selectedMonster = e.Name;
                }
            }
            finally { GUI.EndScrollView(); }
            // With an empty catalogue only the Random tile is shown, and this label appears below
            // it.
            if (entries.Count == 0)
                GUI.Label(new Rect(view.x, view.y + 70f * u, view.width, 60f * u), L.NoMonsters, _mSmall);
        }

        private void DrawRulesColumn(Rect r, float u)
        {
            float pad = 14f * u;
            GUI.Label(new Rect(r.x + pad, r.y + 8f * u, r.width, 32f * u), "3 · " + L.Rules, _mSection);

            float startBarH = 64f * u;
            var scrollR = new Rect(r.x + pad, r.y + 46f * u, r.width - 2f * pad,
                                   r.height - 46f * u - startBarH - 2f * pad);
            // GUILayout is used inside a fixed area so the rules can flow and scroll; the
            // horizontal scroll is forced to 0 each frame.
            GUILayout.BeginArea(scrollR);
            _menuScrollRules = GUILayout.BeginScrollView(new Vector2(0, _menuScrollRules.y),
                false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            // MenuSlider reads _rulesW, so it must be set before any slider is drawn.
            _rulesW = scrollR.width - 22f * u;       // content width INSIDE the scroll view (scrollbar reserved)
            GUILayout.BeginVertical(GUILayout.Width(_rulesW));
            try
            {
                // Each slider writes its config entry on every frame the column is drawn, not only
                // when it changes.
                Plugin.HideTime.Value          = MenuSlider(L.HideTime, Plugin.HideTime.Value, 5f, 120f, "s", 0, u);
                Plugin.RoundTime.Value         = MenuSlider(L.RoundTime, Plugin.RoundTime.Value, 30f, 900f, "s", 0, u);
                DrawTimeRecommendation(u);
                Plugin.AttackRange.Value       = MenuSlider(L.AttackRange, Plugin.AttackRange.Value, 1f, 5f, "m", 1, u);
                Plugin.SeekerSpeed.Value       = MenuSlider(L.SeekerSpeed, Plugin.SeekerSpeed.Value, 0.5f, 2.5f, "x", 2, u);
                Plugin.MonsterScale.Value      = MenuSlider(L.MonsterSize, Plugin.MonsterScale.Value, 0.5f, 2.0f, "x", 2, u);
                GUILayout.Space(6f * u);
                Plugin.SeekerInvincible.Value  = MenuToggle(L.Invincible, Plugin.SeekerInvincible.Value, u);
                Plugin.DisableEnemies.Value    = MenuToggle(L.DisableEnemies, Plugin.DisableEnemies.Value, u);
                // The toggle maps on to Classic and off to Monster.
                Plugin.Mode.Value              = MenuToggle(L.ClassicToggle, Plugin.Mode.Value == GameMode.Classic, u)
                                                 ? GameMode.Classic : GameMode.Monster;
                Plugin.BanWeapons.Value        = MenuToggle(L.BanWeaponsToggle, Plugin.BanWeapons.Value, u);
                Plugin.FreeItem.Value          = MenuToggle(L.FreeItemToggle, Plugin.FreeItem.Value, u);
                Plugin.BlindSeekerWhileHiding.Value = MenuToggle(L.Blind, Plugin.BlindSeekerWhileHiding.Value, u);
                Plugin.MonsterCanGrab.Value    = MenuToggle(L.CanGrab, Plugin.MonsterCanGrab.Value, u);
                Plugin.AfterRound.Value        = MenuToggle(L.AfterRoundToggle, Plugin.AfterRound.Value, u);
                DrawMapSize(u);
                Plugin.TestMode.Value          = MenuToggle(L.TestMode, Plugin.TestMode.Value, u);
                if (Plugin.TestMode.Value)
                    GUILayout.Label("<color=#a89a9c>" + L.TestModeHint + "</color>", _mSmall);

                GUILayout.Space(10f * u);
                GUILayout.Label(L.ScoreTitle, _mSection);
                if (_sbNames.Length == 0)
                    GUILayout.Label("<color=#a89a9c>" + L.NoScores + "</color>", _mSmall);
                for (int i = 0; i < _sbNames.Length; i++)
                    GUILayout.Label($"{i + 1}. {_sbNames[i]}  <b>{(i < _sbTotal.Length ? _sbTotal[i] : 0)}</b>", _mSmall);
                if (_sbNames.Length > 0 && GUILayout.Button(L.ResetScores, _chBtn, GUILayout.Height(34f * u)))
                    HostResetScores();
            }
            finally
            {
                // Vertical, scroll view and area are closed in reverse order of opening, even
                // after an exception.
                GUILayout.EndVertical();
                GUILayout.EndScrollView();
                GUILayout.EndArea();
            }

            // online a round needs two players; single player and test mode may always start
            bool enough = AllPlayers().Where(IsAlive).ToList().Count >= 2 || !SemiFunc.IsMultiplayer() || Plugin.TestMode.Value;
            var startR = new Rect(r.x + pad, r.yMax - startBarH - pad, r.width - 2f * pad, startBarH);
            if (!enough)
            {
                GUI.color = new Color(1f, 0.6f, 0.5f);
                GUI.Label(new Rect(startR.x, startR.y - 26f * u, startR.width, 24f * u), L.NotEnoughPlayers, _mSmall);
                GUI.color = Color.white;
            }
            // With too few players the start button is greyed out and does nothing; GUI.enabled is
            // restored right after it.
            GUI.enabled = enough;
            // A fresh style is built each call from the main button style with a larger font.
            var goStyle = new GUIStyle(_chBtnMain) { fontSize = Mathf.RoundToInt(26f * u) };
            if (GUI.Button(startR, (L.Start).ToUpperInvariant(), goStyle)) HostStartRound();
            GUI.enabled = true;
        }

        /// <summary>
        /// Draws a labelled row followed by a slider that spans the content width, and returns the
        /// new value. Callers store that value straight back into config.
        /// </summary>
        private float MenuSlider(string label, float value, float min, float max, string unit, int decimals, float u)
        {
            GUILayout.BeginHorizontal();
            // The label takes the width left after the 70u value label, never less than 40.
            GUILayout.Label(label, _mSmall, GUILayout.Width(Mathf.Max(40f, _rulesW - 76f * u)));
            // The value shown is the one passed in, before this frame's slider movement.
            GUILayout.Label(value.ToString("F" + decimals) + unit, _mValue, GUILayout.Width(70f * u));
            GUILayout.EndHorizontal();
            value = GUILayout.HorizontalSlider(value, min, max, GUILayout.Height(18f * u), GUILayout.Width(_rulesW));
            GUILayout.Space(6f * u);
            // With zero decimals the result is rounded to a whole number, for example 37.6 s
            // becomes 38 s.
            if (decimals == 0) value = Mathf.Round(value);
            return value;
        }

        // never negative; 0 when the level can't be read
        private static int MoonPhase()
        {
            try { return Mathf.Max(0, SemiFunc.MoonLevel()); }
            catch { return 0; }
        }
    }
