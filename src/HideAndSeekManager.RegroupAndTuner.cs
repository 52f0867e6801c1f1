/*
 * Runs the regroup at the truck, the seeker and map vote panel, the survivor reveal overlay, the
 * animation tuner panel, balloon mines, classic mode and item category checks for the Hide and
 * Seek manager. The On* handlers take message data and change the shared fields that the Draw*
 * methods read each GUI frame, and the vote buttons answer through Send(MsgVote, kind, value).
 * Balloons live in a list on every client, and each client animates them. The host alone checks
 * triggers during Hunting and sends the id of a balloon that should burst. OnBalloonExplode then
 * removes that balloon, starts a recharge timer and pushes a local hider in range, and on the host
 * it also deals damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using HarmonyLib;

namespace HideAndSeekMonster
{
    /// <summary>
    /// Hide and Seek mode. Inactive until a session says otherwise.
    /// Host decides, everyone applies. Works even with one player.
    /// </summary>
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Clears the inspect timer and empties the reveal list, which makes DrawRevealSurvivors
        /// stop drawing. The regroup itself runs as a coroutine because it waits between its steps.
        /// </summary>
        void OnRegroup(Vector3 truck)
        {
            _inspectEndAt = 0f;
            _revealIds = new int[0];
            StartCoroutine(LocalRegroup(truck));
        }

        /// <summary>
        /// Runs on each client for its own player: revive if dead, move beside the truck, let the
        /// host move other tumbling players, top up health, then show a banner. With no local
        /// avatar it does nothing.
        /// </summary>
        IEnumerator LocalRegroup(Vector3 truck)
        {
            var me = GameRefs.LocalAvatar;
            if (me == null) yield break;
            if (!IsAlive(me)) Compat.Call(me, "Revive", true);

            // Abs keeps the slot in 0..7 for negative actor numbers. For example, actor 11 gives
            // 11 % 8 = 3, so the player stands 135° around the truck and 0.9 m out. Slot 0 gets no
            // sideways offset and stands on the truck position itself.
            int slot = Mathf.Abs(ActorOf(me)) % 8;
            Vector3 pos = truck + Quaternion.Euler(0, slot * 45f, 0) * Vector3.forward
                                * (slot == 0 ? 0f : 0.9f) + Vector3.up * 0.2f;
            // This short wait comes between the revive call and the first move.
            yield return new WaitForSeconds(0.3f);
            // Physics fights back: ragdolling players get teleported while falling,
            // which ends up behind doors. Cancel the ragdoll first, then move.
            yield return TeleportOutOfTumble(pos);

            // HostMoveRagdolls uses the same slot angles, so a body the host moves lands near
            // where its owner's client puts it.
            if (IsHost) HostMoveRagdolls(truck);

            var health = me.playerHealth;
            if (health != null)
            {
                // When the fields cannot be read, both values fall back to 100, so no heal
                // happens. For example, 60 of 100 health calls Heal(40, true).
                int hp = Compat.Get(health, "health", 100);
                int max = Compat.Get(health, "maxHealth", 100);
                if (hp < max) Compat.Call(health, "Heal", max - hp, true);
            }
            Banner(L.Regrouped, Color.white, 3f);
        }

        /// <summary>
        /// A player counts as tumbling if either the avatar or its tumble component reports it.
        /// When tumbling, the override time is zeroed, the tumble is asked to end, and the ragdoll
        /// body is moved and stopped. The coroutine then polls at most about 15 times, 0.1 s apart
        /// (1.5 s), until both flags clear, and afterwards teleports twice.
        /// </summary>
        IEnumerator TeleportOutOfTumble(Vector3 pos)
        {
            var me = GameRefs.LocalAvatar;
            var tumble = me != null ? Compat.Get<Component>(me, "tumble") : null;
            bool tumbling = me != null && (Compat.Get(me, "isTumbling", false)
                                           || (tumble != null && Compat.Get(tumble, "isTumbling", false)));
            if (tumbling && tumble != null)
            {
                Compat.Call(tumble, "TumbleOverrideTime", 0f);
                Compat.Call(tumble, "TumbleRequest", false, false);
                var trb = Compat.Get<Rigidbody>(tumble, "rb");
                // Only a non-kinematic ragdoll body is moved and has its velocity zeroed.
                if (trb != null && !trb.isKinematic) { trb.position = pos; trb.velocity = Vector3.zero; }
                // wait until the ragdoll has actually let go, so the game does not drag us along
                for (float w = 0f; w < 1.5f && (Compat.Get(me, "isTumbling", false)
                                                      || Compat.Get(tumble, "isTumbling", false)); w += 0.1f)
                    yield return new WaitForSeconds(0.1f);
            }
            TeleportLocal(pos);
            yield return new WaitForSeconds(0.5f);
            // Applies the same position again after half a second, so any move made in between is
            // overwritten. The log line records whether the tumble path was taken.
            TeleportLocal(pos);
            Plugin.Log.LogInfo($"[Teleport] to {pos} (was tumbling: {tumbling})");
        }

        // The host moves the players it owns as well (other clients often cannot).
        void HostMoveRagdolls(Vector3 pos)
        {
            // Covers every player, the local one included, and skips anyone not tumbling. This
            // uses TumbleSet where the local path uses TumbleRequest, with a 1.0 m ring and a 0.5
            // m lift.
            foreach (var pa in AllPlayers())
            {
                if (pa == null) continue;
                var tumble = Compat.Get<Component>(pa, "tumble");
                if (tumble == null) continue;
                bool tumbling = Compat.Get(pa, "isTumbling", false) || Compat.Get(tumble, "isTumbling", false);
                if (!tumbling) continue;
                Compat.Call(tumble, "TumbleSet", false, false);
                var prb = Compat.Get<Rigidbody>(tumble, "rb");
                int slot = Mathf.Abs(ActorOf(pa)) % 8;
                Vector3 at = pos + Quaternion.Euler(0, slot * 45f, 0) * Vector3.forward
                                 * (slot == 0 ? 0f : 1.0f) + Vector3.up * 0.5f;
                if (prb != null && !prb.isKinematic) { prb.position = at; prb.velocity = Vector3.zero; }
            }
        }

        /// <summary>
        /// Moves the controller transform, its rigidbody (with velocity zeroed) and the avatar
        /// transform, so none of the three stays at the old spot. Without a PlayerController
        /// nothing moves.
        /// </summary>
        static void TeleportLocal(Vector3 pos)
        {
            var pc = PlayerController.instance;
            if (pc == null) return;

            var rb = Compat.Get<Rigidbody>(pc, "rb");
            pc.transform.position = pos;
            if (rb != null) { rb.position = pos; rb.velocity = Vector3.zero; }

            var av = GameRefs.LocalAvatar;
            if (av != null) av.transform.position = pos;
        }

        // ----- maps -----

        void OnVoteStart(string[] maps, float seconds)
        {
            // Resets all local vote state for a new vote. A null map list becomes empty, and the
            // count array matches the number of maps.
            _voteOpen = true;
            _voteEndAt = Time.time + seconds;
            _voteMaps = maps ?? new string[0];
            _voteMapCounts = new int[_voteMaps.Length];
            _voteVolunteers = new string[0];
            _myVolunteer = false;
            _myMapVote = 0;
            // Reports map index 0 as this client's vote, matching _myMapVote = 0. In DrawVote,
            // kind 1 is the map vote and kind 0 is the volunteer flag.
            Send(MsgVote, 1, 0);
        }

        /// <summary>
        /// Each update replaces the volunteer names and counts outright. The time left is turned
        /// into a local end time, so clients need no shared clock.
        /// </summary>
        void OnVoteState(string[] volunteers, int[] counts, float left)
        {
            _voteVolunteers = volunteers ?? new string[0];
            _voteMapCounts = counts ?? new int[0];
            _voteEndAt = Time.time + left;
        }

        void OnVoteResult(string seeker, int map)
        {
            _voteOpen = false;
            // Index 0, like any out-of-range index, passes a null map name to L.VoteResult. The
            // result text stays for 8 s, longer than the 6 s banner.
            string name = map > 0 && map < _voteMaps.Length ? _voteMaps[map] : null;
            _voteResultText = L.VoteResult(seeker, name);
            _voteResultUntil = Time.time + 8f;
            Banner(_voteResultText, new Color(1f, 0.85f, 0.4f), 6f);
        }

        // ----- reveal / regroup -----

        void DrawRevealSurvivors(float u)
        {
            // Draws nothing once the reveal window has passed or no ids are listed.
            if (Time.time >= _revealEndAt || _revealIds.Length == 0) return;
            var cam = GameRefs.MainCamera;
            if (cam == null) return;
            var labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold,
                fontSize = Mathf.RoundToInt(18f * u)
            };
            // the third-person camera sits beside the head; the highlight has to sit on the body
            var saved = cam.transform.position;
            // Shifts the camera for projection only. The position is put back after the loop, and
            // the distance shown uses the unshifted position.
            if (ThirdPersonCamera.Working) cam.transform.position += ThirdPersonCamera.LastOffset;
            // The alpha pulses between 0.4 and 1.0.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 6f);
            foreach (int id in _revealIds)
            {
                var pa = FindByViewId(id);
                if (pa == null) continue;
                // The marker sits 2 m above the player position. Players that cannot be found, or
                // that WorldToGui rejects, are skipped.
                Vector3 p = PlayerPos(pa) + Vector3.up * 2.0f;
                if (!UiUtil.WorldToGui(cam, p, out var g)) continue;
                float x = g.x, y = g.y;
                float size = 20f * u;
                GUI.color = new Color(0.4f, 1f, 0.5f, pulse);
                GUI.DrawTexture(new Rect(x - size / 2f, y - size / 2f, size, size), _white);
                GUI.color = Color.white;
                GUI.Label(new Rect(x - 140f * u, y + size * 0.6f, 280f * u, 40f * u),
                          $"{NameOf(pa)}  {Vector3.Distance(saved, p):0}m", labelStyle);
            }
            cam.transform.position = saved;
        }

        /// <summary>
        /// Once a round is active the panel is hidden, even while _voteOpen is still true.
        /// </summary>
        bool VoteVisible => _voteOpen && !RoundActive;

        void DrawVote(float sw, float sh, float u)
        {
            if (!VoteVisible) return;
            EnsureMenuStyles(u);
            float w = Mathf.Min(sw - 40f * u, 620f * u);
            // Height grows by 52u per map, capped at the screen height minus 40u. For example,
            // with u = 1 and 4 maps: 250 + 208 = 458.
            float h = Mathf.Min(sh - 40f * u, 250f * u + 52f * u * _voteMaps.Length);
            var r = new Rect((sw - w) / 2f, sh * 0.12f, w, h);
            GUI.DrawTexture(r, Tex(new Color(0.06f, 0.045f, 0.05f, 0.96f)));
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 4f * u), Tex(new Color(0.8f, 0.1f, 0.08f, 1f)));

            float pad = 20f * u;
            float y = r.y + 14f * u;
            // Rounds the seconds up and never shows a value below 0.
            int left = Mathf.Max(0, Mathf.CeilToInt(_voteEndAt - Time.time));
            GUI.Label(new Rect(r.x + pad, y, w - 2 * pad, 36f * u), $"{L.VoteTitle}  <color=#a89a9c>{left}s</color>", _mSection);
            y += 44f * u;

            string vline = (_myVolunteer ? $"[{L.On}]" : $"[{L.Off}]") + "  " + L.VoteWantSeeker;
            // Flips the local flag and sends it as kind 0 with 1 or 0.
            if (GUI.Button(new Rect(r.x + pad, y, w - 2 * pad, 42f * u), vline, _myVolunteer ? _cardSelStyle : _cardStyle))
            {
                _myVolunteer = !_myVolunteer;
                Send(MsgVote, 0, _myVolunteer ? 1 : 0);
            }
            y += 48f * u;
            string names = _voteVolunteers.Length > 0 ? string.Join(", ", _voteVolunteers) : L.VoteNoVolunteers;
            GUI.Label(new Rect(r.x + pad, y, w - 2 * pad, 26f * u), "<color=#a89a9c>" + names + "</color>", _mSmall);
            y += 36f * u;

            GUI.Label(new Rect(r.x + pad, y, w - 2 * pad, 30f * u), L.VoteMap, _mSection);
            y += 36f * u;
            for (int i = 0; i < _voteMaps.Length; i++)
            {
                // The counts come from OnVoteState and may be shorter than the map list; a missing
                // count shows as 0.
                int c = i < _voteMapCounts.Length ? _voteMapCounts[i] : 0;
                string line = $"<b>{_voteMaps[i]}</b>   <color=#a89a9c>{c}</color>";
                if (GUI.Button(new Rect(r.x + pad, y, w - 2 * pad, 44f * u), line, _myMapVote == i ? _cardSelStyle : _cardStyle))
                {
                    _myMapVote = i;
                    Send(MsgVote, 1, i);
                }
                y += 50f * u;
            }
            // Only the host sees this button, and here it only closes the local panel.
            if (IsHost && GUI.Button(new Rect(r.x + pad, r.yMax - 52f * u, w - 2 * pad, 40f * u), L.VoteFinish, _chBtnMain))
                _voteOpen = false;
        }

        // Shrinks a label until it fits the width, so longer translations do not overflow the box.
        static int FitSize(GUIStyle st, string text, float width, int max)
        {
            // Counts down one point at a time from max until the text width fits, stopping at 8,
            // and sets st.fontSize as it goes. It returns the first size that fits, or 8.
            int size = max;
            var gc = new GUIContent(text);
            while (size > 8) { st.fontSize = size; if (st.CalcSize(gc).x <= width) break; size--; }
            return size;
        }

        GUIStyle _fitLabelStyle;
        GUIStyle _fitBtnStyle;

        // Own style copies, so shrinking a label does not change the shared styles.
        bool FitButton(Rect r, string text)
        {
            // The copy is made once. The normal, hover and active states are copied from _chBtn on
            // every call, so later changes to _chBtn carry over. Its font size is the upper limit.
            if (_fitBtnStyle == null) _fitBtnStyle = new GUIStyle(_chBtn);
            _fitBtnStyle.normal = _chBtn.normal; _fitBtnStyle.hover = _chBtn.hover; _fitBtnStyle.active = _chBtn.active;
            FitSize(_fitBtnStyle, text, r.width - 10f, _chBtn.fontSize);
            return GUI.Button(r, text, _fitBtnStyle);
        }

        void FitLabel(Rect r, string text, GUIStyle st)
        {
            // The copy is taken from the first style ever passed. Later calls copy only alignment
            // and richText, so other settings still come from that first style.
            if (_fitLabelStyle == null) _fitLabelStyle = new GUIStyle(st);
            _fitLabelStyle.alignment = st.alignment; _fitLabelStyle.richText = st.richText;
            _fitLabelStyle.wordWrap = false;
            FitSize(_fitLabelStyle, text, r.width - 6f, st.fontSize);
            GUI.Label(r, text, _fitLabelStyle);
        }

        // ----- animation tuner -----

        /// <summary>Copies the saved spec of the selected role into the tuner fields.</summary>
        void LoadTuneRole(MonsterVisual mv)
        {
            // Reads the first step of the role's track. With no track or step the fields become no
            // clip, 0–1, speed 1. A clip missing from the list gives IndexOf's -1. _tuneLoadedFor
            // records what was loaded, so the body reloads only when the monster or role changes.
            string role = AnimProfiles.Roles[_tuneRole];
            var tr = mv.Clips.TrackOf(role);
            var st = tr?.Steps.FirstOrDefault();
            _tuneClip = st != null ? mv.Clips.Clips.IndexOf(st.Clip) : -1;
            _tuneA = st != null ? st.A : 0f;
            _tuneB = st != null ? st.B : 1f;
            _tuneSpeed = st != null ? st.Speed : 1f;
            _tuneLoop = tr != null && tr.Loop;
            _tuneLoadedFor = mv.MonsterName + "/" + role;
        }

        string TuneSpec(MonsterVisual mv)
        {
            // Builds "name@A-B*speed", adding "~" for loop, for example "<clip>@0.10-0.90*1.50~".
            // It uses InvariantCulture so decimals always use a dot, and returns "-" when no valid
            // clip is picked.
            if (_tuneClip < 0 || _tuneClip >= mv.Clips.Clips.Count) return "-";
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            return mv.Clips.Clips[_tuneClip].name + "@" + _tuneA.ToString("0.00", ci) + "-" + _tuneB.ToString("0.00", ci)
                 + "*" + _tuneSpeed.ToString("0.00", ci) + (_tuneLoop ? "~" : "");
        }

        void DrawAnimTuner(float sw, float sh, float u)
        {
            EnsureMenuStyles(u);
            float w = Mathf.Min(560f * u, sw * 0.45f), h = Mathf.Min(sh - 40f * u, 700f * u);
            var r = new Rect(20f * u, (sh - h) / 2f, w, h);
            GUI.DrawTexture(r, Tex(new Color(0.06f, 0.06f, 0.08f, 0.97f)));
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 4f * u), Tex(new Color(0.9f, 0.6f, 0.2f, 1f)));

            GUI.Label(new Rect(r.x + 16f * u, r.y + 10f * u, r.width - 140f * u, 36f * u), "ANIMATION TUNER", _mSection);
            if (FitButton(new Rect(r.xMax - 116f * u, r.y + 10f * u, 100f * u, 32f * u), L.Close)) _animTunerOpen = false;

            // Inside a scroll view all drawing is relative to the view.
            var view = new Rect(r.x + 16f * u, r.y + 54f * u, r.width - 32f * u, r.height - 64f * u);
            // The content height is fixed at 640u. EndScrollView sits in finally, so the scroll
            // view is closed even if the body throws, keeping GUI begin and end calls paired.
            _tuneScroll = UiUtil.VScroll(view, _tuneScroll, new Rect(0, 0, view.width - 18f * u, 640f * u));
            try { DrawAnimTunerBody(view.width - 18f * u, u, r.height); }
            finally { GUI.EndScrollView(); }
        }

        void DrawAnimTunerBody(float cw, float u, float panelH)
        {
            // These coordinates are relative to the scroll content, not the screen.
            float x = 0f, y = 0f, bh = 34f * u, gap = 6f * u;
            var mv = _monster;
            if (mv == null || mv.Clips == null)
            {
                var note = mv == null
                    ? "No monster right now. Start a round (alone is fine) and open this again."
                    : "'" + mv.MonsterName + "' has no animation clips the tuner can use (the game animates it by code).";
                GUI.Label(new Rect(x, y, cw, 120f * u), note, _mSmall);
                y += 130f * u;
                if (FitButton(new Rect(x, y, cw, bh), "Dump all monster clips to the log")) { AnimProfiles.DumpAll(); _tuneMsg = "Written to LogOutput.log"; }
                y += bh + gap;
                GUI.Label(new Rect(x, y, cw, 40f * u), _tuneMsg, _mSmall);
                return;
            }

            var clips = mv.Clips.Clips;
            string role = AnimProfiles.Roles[_tuneRole];
            // Reloads the tuner fields when the monster or the role key no longer matches what was
            // loaded.
            if (_tuneLoadedFor != mv.MonsterName + "/" + role) LoadTuneRole(mv);

            FitLabel(new Rect(x, y, cw, 28f * u), "<b>" + mv.MonsterName + "</b>   playing: " + mv.Clips.Current, _mSmall);
            y += 32f * u;

            // Role picker.
            if (FitButton(new Rect(x, y, 44f * u, bh), "◀")) { _tuneRole = (_tuneRole - 1 + AnimProfiles.Roles.Length) % AnimProfiles.Roles.Length; LoadTuneRole(mv); }
            FitLabel(new Rect(x + 50f * u, y, cw - 100f * u, bh), "Role: <b>" + AnimProfiles.Roles[_tuneRole] + "</b>", CenterStyleSmall(u));
            // The forward arrow wraps to the first role. The back arrow adds Length before the
            // modulo so the index never goes negative. Both reload the fields.
            if (FitButton(new Rect(x + cw - 44f * u, y, 44f * u, bh), "▶")) { _tuneRole = (_tuneRole + 1) % AnimProfiles.Roles.Length; LoadTuneRole(mv); }
            y += bh + gap;

            role = AnimProfiles.Roles[_tuneRole];
            // Shows the spec saved in the profile, which can differ from the unsaved tuner fields.
            mv.Profile.Specs.TryGetValue(role, out var cur);
            GUI.color = new Color(1f, 1f, 1f, 0.6f);
            GUI.Label(new Rect(x, y, cw, 44f * u), "now: " + (string.IsNullOrEmpty(cur) ? "(none)" : cur), _mSmall);
            GUI.color = Color.white;
            y += 46f * u;

            // Clip picker.
            int n = clips.Count;
            // The cycle includes -1, "(no clip)". With n = 3, going back runs -1 → 2 → 1 → 0 → -1,
            // and going forward from 2 returns to -1.
            if (FitButton(new Rect(x, y, 44f * u, bh), "◀")) _tuneClip = _tuneClip <= -1 ? n - 1 : _tuneClip - 1;
            string cname = _tuneClip >= 0 && _tuneClip < n ? $"{clips[_tuneClip].name} ({clips[_tuneClip].length:0.00}s)" : "(no clip)";
            FitLabel(new Rect(x + 50f * u, y, cw - 100f * u, bh), cname, CenterStyleSmall(u));
            if (FitButton(new Rect(x + cw - 44f * u, y, 44f * u, bh), "▶")) _tuneClip = _tuneClip >= n - 1 ? -1 : _tuneClip + 1;
            y += bh + gap;

            // This local function captures x and y and moves y down one row. The value button
            // resets the value to 0. Because `before` is read after the slider, the return value
            // reports only that reset, and the callers ignore it.
            bool TuneSlider(string label, ref float v, float lo, float hi)
            {
                GUI.Label(new Rect(x, y, 60f * u, bh), label, _mSmall);
                v = GUI.HorizontalSlider(new Rect(x + 64f * u, y + 10f * u, cw - 130f * u, bh - 12f * u), v, lo, hi);
                float before = v;
                if (GUI.Button(new Rect(x + cw - 60f * u, y, 60f * u, bh), v.ToString("0.00"), _mSmall)) v = 0f;
                y += bh + gap;
                return !Mathf.Approximately(before, v);
            }
            TuneSlider("Start", ref _tuneA, 0f, 1f);
            TuneSlider("End", ref _tuneB, 0f, 1f);
            TuneSlider("Speed", ref _tuneSpeed, 0f, 2.5f);
            // Keeps the end after the start, for example A = 0.98 and B = 0.5 gives B = 1.0. At A
            // = 1, B stays 1.
            if (_tuneB <= _tuneA) _tuneB = Mathf.Min(1f, _tuneA + 0.05f);
            _tuneLoop = GUI.Toggle(new Rect(x, y, cw, bh), _tuneLoop, "  Loop (for charge / laser / puke)");
            y += bh + gap;

            // Buttons.
            float half = (cw - 2f * gap) / 3f;
            if (FitButton(new Rect(x, y, half, bh), "Preview"))
            {
                var tr = AnimProfiles.Parse(role, TuneSpec(mv), clips);
                // A preview is always played without looping, whatever the toggle says.
                if (tr != null) { tr.Loop = false; mv.Clips.Preview(tr); }
            }
            if (FitButton(new Rect(x + half + gap, y, half, bh), "Save"))
            {
                // "-" removes the role from the in-memory profile but is still written through
                // SaveUser. Rebuild then applies the change.
                var spec = TuneSpec(mv);
                mv.Profile.Specs[role] = spec;
                if (spec == "-") mv.Profile.Specs.Remove(role);
                AnimProfiles.SaveUser(mv.MonsterName, role, spec);
                mv.Clips.Rebuild();
                _tuneMsg = "Saved " + role + " for " + mv.MonsterName + ".";
            }
            if (FitButton(new Rect(x + 2f * (half + gap), y, half, bh), "Reset"))
            {
                // Writes an empty user entry for this role only. It then replaces the in-memory
                // spec of every role with what AnimProfiles.For returns, and reloads the tuner
                // fields.
                AnimProfiles.SaveUser(mv.MonsterName, role, "");
                var def = AnimProfiles.For(mv.MonsterName);
                mv.Profile.Specs.Clear();
                foreach (var kv in def.Specs) mv.Profile.Specs[kv.Key] = kv.Value;
                mv.Clips.Rebuild();
                LoadTuneRole(mv);
                _tuneMsg = role + " back to the built-in setting.";
            }
            y += bh + gap;

            if (FitButton(new Rect(x, y, cw, bh), "Dump all monster clips to the log")) { AnimProfiles.DumpAll(); _tuneMsg = "Written to LogOutput.log"; }
            y += bh + gap;
            GUI.Label(new Rect(x, y, cw, 30f * u), _tuneMsg, _mSmall);
            y += 30f * u;
            GUI.color = new Color(1f, 1f, 1f, 0.6f);
            GUI.Label(new Rect(x, y, cw, 90f * u), "Only this PC. Saved in BepInEx/config/HideAndSeekMonster.animations.cfg – send that file in to make it the default for everyone.", _mSmall);
            GUI.color = Color.white;
        }

        // ----- balloon mines -----

        internal int BalloonsLeft => Abilities.BalloonMax - _balloons.Count - _balloonRecharge.Count(t => Time.time < t);
        /// <summary>
        /// Returns time until the earliest pending recharge, or 0 when none is pending, because of
        /// DefaultIfEmpty(Time.time). BalloonsLeft above counts max minus placed minus recharging:
        /// for example, max 3 with 1 placed and 1 recharging leaves 1.
        /// </summary>
        internal float NextBalloonIn => _balloonRecharge.Where(t => Time.time < t).DefaultIfEmpty(Time.time).Min() - Time.time;
        bool BalloonsRecharging => _balloonRecharge.Any(t => Time.time < t);

        /// <summary>
        /// A ray cast 2 m upward from 0.5 m above the origin, ignoring triggers, finds a ceiling.
        /// On a hit the balloon hangs 0.5 m below it; otherwise it sits at BalloonHeight. When
        /// moving, or when at the limit, the oldest balloon is removed silently with Pop(false).
        /// </summary>
        void PlaceBalloon(Vector3 origin, bool move)
        {
            Vector3 pos = origin;
            Vector3 at = pos + Vector3.up * Abilities.BalloonHeight;
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.up, out var hit, 2f, ~0, QueryTriggerInteraction.Ignore))
                at.y = hit.point.y - 0.5f;

            bool replaced = false;
            if (move || _balloons.Count >= Abilities.BalloonMax)
            {
                // place one, pick one up: pick up the oldest
                if (_balloons.Count > 0)
                {
                    var old = _balloons[0];
                    _balloons.RemoveAt(0);
                    old.Pop(false);
                    replaced = true;
                }
            }
            // A new balloon cannot trigger until its arm time has passed. Ids only increase until
            // ClearBalloons resets them.
            _balloons.Add(new Balloon(_balloonNextId++, at, Time.time + Abilities.BalloonArmTime));
            if (_monster != null) _monster.PlayAttack();
            if (Seeker != null && GameRefs.IsLocal(Seeker))
                Banner(replaced ? L.BalloonMoved : L.BalloonsPlaced(BalloonsLeft, Abilities.BalloonMax),
                       Abilities.UnityColor(AbilityType.BalloonMines), 1.2f);
        }

        /// <summary>
        /// While every charge is used and the only thing left is recharging, the hotbar ready time
        /// is pushed out to the next recharge.
        /// </summary>
        void BalloonTick()
        {
            // last one placed, the next one is already charging: let the hotbar show when it is back
            if (Seeker != null && GameRefs.IsLocal(Seeker) && CurrentAbility == AbilityType.BalloonMines
                && BalloonsLeft <= 0 && _balloons.Count == 0 && BalloonsRecharging)
                _specialReadyAt = Mathf.Max(_specialReadyAt, Time.time + NextBalloonIn);

            if (_balloons.Count == 0) return;
            foreach (var b in _balloons) b.Animate();
            // All clients animate the balloons, but only the host checks triggers, only during
            // Hunting, and at most every 0.1 s.
            if (!IsHost || Phase != Phase.Hunting || Time.time < _balloonCheckAt) return;
            _balloonCheckAt = Time.time + 0.1f;

            foreach (var b in _balloons)
            {
                // Distances are measured from 0.9 m above each hider or dummy, within the trigger
                // range, which is separate from the damage radius.
                if (Time.time < b.ArmedAt) continue;
                bool trigger = false;
                foreach (var p in AliveHiders())
                    if (Vector3.Distance(PlayerPos(p) + Vector3.up * 0.9f, b.Pos) <= Abilities.BalloonTriggerRange) { trigger = true; break; }
                if (!trigger)
                    foreach (var d in AliveDummies())
                        if (Vector3.Distance(d.transform.position + Vector3.up * 0.9f, b.Pos) <= Abilities.BalloonTriggerRange) { trigger = true; break; }
                // Sends only the first triggered balloon and stops this check. Others are checked
                // on the next pass.
                if (trigger) { Send(MsgBalloon, b.Id); return; }
            }
        }

        /// <summary>
        /// An unknown id, for example a balloon already removed, is ignored. Finished recharge
        /// entries are dropped before the new one is added, so the list holds only pending timers.
        /// </summary>
        void OnBalloonExplode(int id)
        {
            var b = _balloons.Find(x => x.Id == id);
            if (b == null) return;
            _balloons.Remove(b);
            b.Pop(true);
            _balloonRecharge.RemoveAll(t => Time.time >= t);
            _balloonRecharge.Add(Time.time + Cd(Abilities.BalloonRecharge));

            Effects.Shockwave(b.Pos, 5f, b.Color, 0.4f);
            if (_monster != null) _monster.PlayRoar();

            // Any client whose local hider is within the radius pushes itself away and flashes.
            // Only the host applies damage, and only during Hunting.
            if (LocalHider(out var me) && Vector3.Distance(PlayerPos(me) + Vector3.up * 0.9f, b.Pos) <= Abilities.BalloonRadius)
            {
                LocalPush(Away(b.Pos, PlayerPos(me)) * 6f + Vector3.up * 3f);
                _flashUntil = Time.time + 0.25f;
            }
            if (!IsHost || Phase != Phase.Hunting) return;
            foreach (var p in AliveHiders())
                if (Vector3.Distance(PlayerPos(p) + Vector3.up * 0.9f, b.Pos) <= Abilities.BalloonRadius)
                    HostDamage(p, Abilities.BalloonDamage, "balloon");
            foreach (var d in AliveDummies())
                if (Vector3.Distance(d.transform.position + Vector3.up * 0.9f, b.Pos) <= Abilities.BalloonRadius)
                    HostDamageDummy(d, Abilities.BalloonDamage, b.Pos, "balloon");
        }

        /// <summary>
        /// Pops every balloon without an explosion, then resets the id counter and all recharge
        /// timers.
        /// </summary>
        void ClearBalloons()
        {
            foreach (var b in _balloons) b.Pop(false);
            _balloons.Clear();
            _balloonNextId = 0;
            _balloonRecharge.Clear();
        }

        /// <summary>Classic mode is the round without the monster / seeker layer.</summary>
        internal bool ClassicActive => RoundActive && _roundClassic;

        /// <summary>
        /// Stores the flag. When the flag is false nothing else changes, and nothing from an
        /// earlier classic round is undone.
        /// </summary>
        void ApplyClassic(bool classic)
        {
            _roundClassic = classic;
            if (!classic) return;

            // no monster, no picking one
            if (_monster != null) { _monster.Remove(); _monster = null; }
            _monsterName = "";
            _choiceOpen = false;
            SeekerInvincibleThisRound = false;
            _roundSpeed = 1f;
            _roundInfStamina = false;
            // The banner shows one second later, and only if a start weapon can still be picked
            // then.
            Later(1f, delegate { if (CanPickStartWeapon) Banner(L.StartWeaponPress, new Color(1f, 0.5f, 0.4f), 5f); });
            Plugin.Log.LogInfo("[Classic] round in classic mode");
        }

        void OnItemLock(int[] ids)
        {
            // Replaces the whole locked set; a null list leaves it empty.
            _lockedItems.Clear();
            if (ids != null) foreach (int id in ids) _lockedItems.Add(id);
        }

        /// <summary>
        /// Tells a weapon apart from gear for the 'do not drop weapons after dying' toggle.
        /// Built on the banned list, the item category and what the item is called,
        /// so modded weapons the list does not know are caught as well.
        /// </summary>
        internal static bool IsWeaponItem(Item it)
        {
            // A banned weapon always counts. For categories 6 and 11, the item name and object
            // name are lowercased and checked for the listed words. Any other category returns
            // false.
            if (it == null) return false;
            if (IsBannedWeapon(it)) return true;
            if (it.itemType == (SemiFunc.itemType)6 || it.itemType == (SemiFunc.itemType)11)
            {
                string s = (it.itemName + " " + it.name).ToLowerInvariant();
                return s.Contains("explosive") || s.Contains("duct") || s.Contains("human");
            }
            return false;
        }

        /// <summary>
        /// Item categories that return on their own once they leave your hand,
        /// so they are not "lost" when they are gone.
        /// </summary>
        static bool ComesBackWhenGone(Item it)
        {
            if (it == null) return false;
            // Categories 6, 7, 9 and 11 return true; every other category returns false.
            switch (it.itemType)
            {
                case (SemiFunc.itemType)6:
                case (SemiFunc.itemType)7:
                case (SemiFunc.itemType)9:
                case (SemiFunc.itemType)11:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True when this component is a weapon the round can give away and take back.
        /// Built on the item's category, and only while a round is running.
        /// </summary>
        internal static bool IsRoundWeapon(Component c)
        {
            // Returns false with no manager instance, no active round or a null component.
            // Otherwise it checks the item's category against 9, 7 and 15.
            var m = Instance;
            if (m == null || !m.RoundActive || c == null) return false;
            var it = ItemOf(c);
            return it != null && (it.itemType == (SemiFunc.itemType)9 || it.itemType == (SemiFunc.itemType)7
                || it.itemType == (SemiFunc.itemType)15);
        }
    }
}
