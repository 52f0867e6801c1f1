/*
 * Draws the paged how-to-play book and runs three monster abilities: tornadoes, the tumble-bash
 * rolling charge and the launch. SpawnTornado adds to _tornados. TornadoTick then runs on every
 * client: it steps each tornado, lets the host pull in items, players and dummies, removes expired
 * tornadoes, and traps, slows or drags the local hider. OnTumbleBash arms a charge that
 * TumbleBashTick spins on every client and steers on the seeker's own client, while the host
 * applies hits once per charge through _bashHit. HostLaunch picks the nearest target and sends
 * MsgLaunch. OnLaunch arms only the victim's client, and LaunchTick then pushes the victim's
 * tumble rigidbody.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HideAndSeekMonster;

    public partial class HideAndSeekManager : MonoBehaviour
    {
        // ===== how-to-play book =====
        private Texture2D HowToPlayTexture(int page)
        {
            // Only one page is cached: the same page returns the cached texture. A page whose load
            // failed leaves _htpTex null, so a later call for that page reads the resource again.
            if (_htpLoaded == page && _htpTex != null) return _htpTex;
            // Switching pages destroys the previous texture first, so at most one page texture is
            // alive at a time.
            if (_htpTex != null) UnityEngine.Object.Destroy(_htpTex);
            _htpTex = null;
            _htpLoaded = page;
            // embedded resource
            using (var s = typeof(ShowcaseArt).Assembly
                .GetManifestResourceStream($"howtoplay/page_{page}.png"))
            {
                // With no resource for this page, _htpTex stays null and DrawHowToPlay shows just
                // the black square.
                if (s != null)
                {
                    // The buffer is sized from the stream length. Read may return fewer bytes than
                    // asked, so the loop keeps reading until the buffer is full or the stream
                    // reports no more data.
                    var bytes = new byte[s.Length];
                    int off = 0;
                    while (off < bytes.Length)
                    {
                        int read = s.Read(bytes, off, bytes.Length - off);
                        if (read <= 0) break;
                        off += read;
                    }
                    // LoadImage resizes the texture to the PNG's own dimensions, so the 2x2 size
                    // only matters until decoding succeeds.
                    var t = new Texture2D(2, 2, TextureFormat.RGB24, false)
                    {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    // A failed decode destroys the texture at once, so nothing unused is kept.
                    if (t.LoadImage(bytes, false)) _htpTex = t;
                    else UnityEngine.Object.Destroy(t);
                }
            }
            return _htpTex;
        }

        /// <summary>
        /// Runs once per IMGUI event. Every size is multiplied by u, so the whole page scales with
        /// it.
        /// </summary>
        private void DrawHowToPlay(Rect body, float u)
        {
            // background
            GUI.DrawTexture(body, Tex(new Color(0.10f, 0.075f, 0.08f, 1f)));
            int pages = HowToPlayPages;
            // With no pages, a dimmed placeholder line is shown instead of the pager.
            if (pages <= 0)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.7f);
                GUI.Label(new Rect(body.x, body.center.y - 30 * u, body.width, 60 * u),
                    L.HowToPlaySoon, CenterStyle(u));
                GUI.color = Color.white;
                return;
            }
            // Keeps the current page within 1..pages, even if it started at 0 or the page count
            // shrank.
            _htpPage = Mathf.Clamp(_htpPage, 1, pages);

            float barH = 52 * u;
            float gap = 10 * u;
            // The image is the largest square that fits beside the side gaps and above the pager
            // bar. For example, with u = 1 and an 800x600 body: min(780, 600 - 52 - 30) = 518,
            // centred at x + 141.
            float size = Mathf.Min(body.width - 2 * gap, body.height - barH - 3 * gap);
            var imgRect = new Rect(body.x + (body.width - size) / 2, body.y + gap, size, size);
            // The black fill shows around the texture where ScaleToFit letterboxes a non-square
            // page.
            GUI.DrawTexture(imgRect, Tex(Color.black));
            var tex = HowToPlayTexture(_htpPage);
            if (tex != null) GUI.DrawTexture(imgRect, tex, ScaleMode.ScaleToFit);

            // pager row
            float btnW = 140 * u;
            float y = imgRect.yMax + gap;
            // Keys and buttons both feed goBack/goNext, so the same bounds checks apply to both.
            bool goBack = false, goNext = false;
            // Arrow keys and A/D page through the book while this panel is drawn.
            var e = Event.current;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.A)) goBack = true;
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.RightArrow || e.keyCode == KeyCode.D)) goNext = true;

            // GUI.enabled greys out Prev on the first page and Next on the last. Keys bypass this,
            // which is why the final page checks repeat the bounds.
            GUI.enabled = _htpPage > 1;
            if (GUI.Button(new Rect(body.center.x - btnW * 1.5f - 10 * u, y, btnW, barH - gap), "◀  " + L.PrevPage, _chBtn)) goBack = true;
            GUI.enabled = _htpPage < pages;
            if (GUI.Button(new Rect(body.center.x + btnW * 0.5f + 10 * u, y, btnW, barH - gap), L.NextPage + "  ▶", _chBtn)) goNext = true;
            GUI.enabled = true;
            // The page counter sits between the two buttons, centred on the body.
            GUI.Label(new Rect(body.center.x - btnW / 2, y, btnW, barH - gap),
                $"{_htpPage} / {pages}", CenterStyle(u));

            GUI.color = new Color(1f, 1f, 1f, 0.5f);
            // The credit line is drawn inside the image's bottom edge at half opacity.
            GUI.Label(new Rect(imgRect.x, imgRect.yMax - 20 * u, imgRect.width - 6 * u, 18 * u), L.DrawnBy, CreditsStyle(u));
            GUI.color = Color.white;

            // The page changes only after everything is drawn, so this event still shows the old
            // number. Only key events are consumed here; a button click is handled by GUI.Button
            // itself.
            if (goBack && _htpPage > 1) { _htpPage--; if (e.type == EventType.KeyDown) e.Use(); }
            if (goNext && _htpPage < pages) { _htpPage++; if (e.type == EventType.KeyDown) e.Use(); }
        }

        /// <summary>
        /// Resetting _htpLoaded to -1 forces the next HowToPlayTexture call to reload, even for the
        /// same page.
        /// </summary>
        private void UnloadHowToPlay()
        {
            if (_htpTex != null) UnityEngine.Object.Destroy(_htpTex);
            _htpTex = null; _htpLoaded = -1;
        }

        // ===== tornado =====
        private void SpawnTornado(Vector3 origin)
        {
            // The tornado starts 2.5 m ahead of the seeker along the monster's forward, or ahead
            // of origin when there is no seeker.
            var dir = MonsterForward();
            var pos = (Seeker != null ? PlayerPos(Seeker) : origin) + dir * 2.5f;
            // A ray from 1.5 m above, cast 6 m down, snaps the spawn point to any floor up to 4.5
            // m below. With no hit, the point stays in the air.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            // The tornado moves at dir times TornadoSpeed and carries its expiry time and colour.
            _tornados.Add(new Tornado(pos, dir * Abilities.TornadoSpeed, Time.time + Abilities.Duration(AbilityType.Tornado), Abilities.UnityColor(AbilityType.Tornado)));
            if (_monster != null) _monster.PlayRoar();
            Plugin.Log.LogInfo($"[Tornado] spawned at {pos}");
        }

        /// <summary>runs on every client</summary>
        private void TornadoTick()
        {
            // Iterating backwards lets RemoveAt drop expired tornadoes without skipping the next
            // one.
            for (int i = _tornados.Count - 1; i >= 0; i--)
            {
                var t = _tornados[i];
                // A tornado also dies when the phase leaves Hunting. The host helpers still get
                // one call with alive false, so they can fling out whatever was caught before
                // removal.
                bool alive = t.Step(Time.deltaTime) && Phase == Phase.Hunting;
                if (IsHost)
                {
                    HostTornadoItems(t, alive);
                    HostTornadoPlayers(t, alive);
                }
                if (!alive)
                {
                    // Every client plays the end shockwave and removes the tornado, so they stay
                    // in step without a message.
                    Effects.Shockwave(t.Pos + Vector3.up, 6f, t.Color, 0.5f);
                    t.Destroy();
                    _tornados.RemoveAt(i);
                }
            }
            if (_tornados.Count == 0) return;

            // local hider: trapped state + light drag (physics on the host only)
            if (!LocalHider(out var me)) return;
            // Trapping is judged from this client's own view of its hider position, separately
            // from the host's HostTornadoPlayers.
            var mp = PlayerPos(me);
            foreach (var t in _tornados)
            {
                // LocalTrapped is set only once per tornado, so the trapped banner appears a
                // single time.
                if (!t.LocalTrapped && FlatDistance(mp, t.Pos) <= Abilities.TornadoTrapRange && Mathf.Abs(mp.y - t.Pos.y) < 3f)
                {
                    t.LocalTrapped = true;
                    Banner(L.TornadoTrapped, t.Color, 2f);
                }
                if (t.LocalTrapped)
                {
                    // While trapped, grabbing is disabled for 0.3 s and renewed every frame. The
                    // return skips the pull loop and any later tornado.
                    var grabber = Compat.Get<Component>(me, "physGrabber");
                    if (grabber != null) Compat.Call(grabber, "OverrideGrabDisable", 0.3f);
                    return;
                }
            }
            foreach (var t in _tornados)
            {
                // Only the first tornado within pull range affects the local hider; the break
                // stops after it.
                float d = FlatDistance(mp, t.Pos);
                if (d > Abilities.TornadoPullRange || Mathf.Abs(mp.y - t.Pos.y) > 4f) continue;
                // Slowed to 0.55 inside TornadoTrapRange and to 0.8 out to 6 m. This is renewed each
                // frame for 0.2 s.
                Compat.Call(PlayerController.instance, "OverrideSpeed", d < Abilities.TornadoTrapRange ? 0.55f : 0.8f, 0.2f);
                // One push every 0.25 s, on a timer shared by all tornadoes.
                if (Time.time >= _tornadoPushAt)
                {
                    _tornadoPushAt = Time.time + 0.25f;
                    // The push mixes the negated Away vector with a horizontal sideways term from
                    // Cross(up, away), giving a swirl. It fades linearly with distance: at half
                    // the pull range the factor is 0.5, and at the edge it is 0.
                    var away = -Away(t.Pos, mp);
                    var tan = Vector3.Cross(Vector3.up, away);
                    LocalPush((away * 1.6f + tan * 0.8f) * (1f - d / Abilities.TornadoPullRange));
                }
                break;
            }
        }

        /// <summary>items get yanked in and bob around the column</summary>
        private void HostTornadoItems(Tornado t, bool alive)
        {
            // Catches whose objects were destroyed are dropped first, so the loops below never
            // touch a dead Rigidbody.
            t.Caught.RemoveAll(rb => rb == null);
            // On death, each caught item gets gravity back and is thrown outward and slightly up
            // at TornadoFlingSpeed with a random spin. It is handed to TrackFlyingItem for 2 s.
            if (!alive)
            {
                foreach (var rb in t.Caught)
                {
                    rb.useGravity = true;
                    var a = Away(t.Pos, rb.worldCenterOfMass) + Vector3.up * 0.6f;
                    rb.velocity = a.normalized * Abilities.TornadoFlingSpeed;
                    rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                    TrackFlyingItem(rb, 2f);
                }
                t.Caught.Clear();
                return;
            }
            // The scene-wide search is throttled to every 0.3 s by one timer shared across
            // tornadoes. It stops once TornadoMaxItems are caught.
            if (t.Caught.Count < Abilities.TornadoMaxItems && Time.time >= _tornadoScanAt)
            {
                _tornadoScanAt = Time.time + 0.3f;
                foreach (var o in UnityEngine.Object.FindObjectsOfType<PhysGrabObject>())
                {
                    // Enemies, players, carts, kinematic bodies, the held item and anything
                    // already caught by any tornado are skipped.
                    if (o == null || o.isEnemy || o.isPlayer || o.isCart) continue;
                    var rb = o.GetComponent<Rigidbody>();
                    if (rb == null || rb.isKinematic || rb == _heldItem) continue;
                    if (t.Caught.Contains(rb) || InAnyTornado(rb)) continue;
                    var c = rb.worldCenterOfMass;
                    // The catch zone is a cylinder: within TornadoCatchRange horizontally, from 1
                    // m below to 4.5 m above the base.
                    if (FlatDistance(c, t.Pos) > Abilities.TornadoCatchRange || c.y < t.Pos.y - 1f || c.y > t.Pos.y + 4.5f) continue;
                    // Gravity is turned off so the velocity steering below alone holds the item in
                    // the air.
                    rb.useGravity = false;
                    t.Caught.Add(rb);
                    if (t.Caught.Count >= Abilities.TornadoMaxItems) break;
                }
            }
            for (int k = 0; k < t.Caught.Count; k++)
            {
                var rb = t.Caught[k];
                // Each item's orbit is offset by 2.399 rad (about 137.5°) per index and spins at 4
                // rad/s.
                float ang = k * 2.399f + (Time.time - t.Born) * 4f;
                // Height cycles from 0.6 to 3.6 m at 0.5 m/s. The radius grows with height, from
                // 1.07 m at the bottom to 2.42 m at the top. For example, item 0 at age 0 targets
                // Pos + (1.07, 0.6, 0).
                float h = 0.6f + Mathf.Repeat(k * 0.7f + (Time.time - t.Born) * 0.5f, 3f);
                float rad = 0.8f + h * 0.45f;
                var tp = t.Pos + new Vector3(Mathf.Cos(ang) * rad, h, Mathf.Sin(ang) * rad);
                var d = tp - rb.worldCenterOfMass;
                // An item more than 8 m from its slot is released with gravity. The k-- keeps the
                // loop on the item that shifts into this index.
                if (d.magnitude > 8f)
                {
                    rb.useGravity = true;
                    t.Caught.RemoveAt(k--);
                    continue;
                }
                // Velocity is the error times 8, capped at 20 m/s, so items chase their slot
                // without overshooting wildly.
                rb.velocity = Vector3.ClampMagnitude(d * 8f, 20f);
                rb.angularVelocity = new Vector3(3f, 6f, 2f);
                // Indestructibility is renewed for 0.2 s each tick, so it lapses soon after the
                // item is released.
                Compat.Call(rb.GetComponent<PhysGrabObject>(), "OverrideIndestructible", 0.2f);
            }
        }

        /// <summary>everyone caught whirls around the column — dummies too</summary>
        private void HostTornadoPlayers(Tornado t, bool alive)
        {
            // On death, each trapped player tumbles for 1 s and, if its rigidbody is
            // non-kinematic, is flung outward and up at 0.8 times the fling speed.
            if (!alive)
            {
                foreach (var p in t.Players)
                {
                    if (p == null) continue;
                    var tumble = Compat.Get<Component>(p, "tumble");
                    var trb = tumble != null ? Compat.Get<Rigidbody>(tumble, "rb") : null;
                    if (tumble != null) Compat.Call(tumble, "TumbleOverrideTime", 1f);
                    if (trb != null && !trb.isKinematic) trb.velocity = (Away(t.Pos, trb.position) + Vector3.up * 0.7f).normalized * Abilities.TornadoFlingSpeed * 0.8f;
                }
                // Dummies are simply moved 2.5 m out from the column at the tornado's base height.
                foreach (var d in t.Dummies)
                    if (d != null) d.transform.position = new Vector3(d.transform.position.x, t.Pos.y, d.transform.position.z) + Away(t.Pos, d.transform.position) * 2.5f;
                t.Players.Clear();
                t.Dummies.Clear();
                return;
            }
            // Hiders are trapped by the same horizontal and 3 m vertical test the local client
            // uses. Dummies are tested only horizontally.
            foreach (var h in AliveHiders())
                if (!t.Players.Contains(h) && FlatDistance(PlayerPos(h), t.Pos) <= Abilities.TornadoTrapRange && Mathf.Abs(PlayerPos(h).y - t.Pos.y) < 3f)
                {
                    t.Players.Add(h);
                    Plugin.Log.LogInfo($"[Tornado] trapped player {h.photonView.ViewID}");
                }
            foreach (var d in AliveDummies())
                if (!t.Dummies.Contains(d) && FlatDistance(d.transform.position, t.Pos) <= Abilities.TornadoTrapRange)
                    t.Dummies.Add(d);

            float age = Time.time - t.Born;
            // Trapped players stay in the list until the tornado dies. Dead or missing ones are
            // just skipped.
            for (int k = 0; k < t.Players.Count; k++)
            {
                var p = t.Players[k];
                if (p == null || !IsAlive(p)) continue;
                var tumble = Compat.Get<Component>(p, "tumble");
                if (tumble == null) continue;
                var trb = Compat.Get<Rigidbody>(tumble, "rb");
                // A player counts as tumbling if either the avatar or its tumble component says
                // so. Tumble time is renewed for 0.5 s every tick.
                bool tumbling = Compat.Get(p, "isTumbling", false) || Compat.Get(tumble, "isTumbling", false);
                Compat.Call(tumble, "TumbleOverrideTime", 0.5f);
                if (!tumbling || trb == null || trb.isKinematic)
                {
                    // Tumble requests are rate-limited to one per 0.4 s per tornado, shared by all
                    // its players.
                    if (Time.time >= t.RequestAt)
                    {
                        t.RequestAt = Time.time + 0.4f;
                        Compat.Call(tumble, "TumbleSet", true, false);
                    }
                    continue;
                }
                // Players are steered like items, but with OrbitPoint's extra 1.4 m radius, gain 6
                // and a 14 m/s cap.
                trb.velocity = Vector3.ClampMagnitude((OrbitPoint(t, k + 0.5f, age, 1.4f) - trb.position) * 6f, 14f);
            }
            for (int k = 0; k < t.Dummies.Count; k++)
            {
                var d = t.Dummies[k];
                if (d == null) continue;
                // Dummies are re-stunned for 0.3 s each tick. They are eased toward a point 0.9 m
                // below their orbit slot at 6 times deltaTime per frame.
                d.Stun(0.3f, false);
                d.transform.position = Vector3.Lerp(d.transform.position, OrbitPoint(t, k + 0.25f, age, 1.4f) - Vector3.up * 0.9f, 6f * Time.deltaTime);
            }
        }

        /// <summary>
        /// Uses the same spiral as the item orbit, plus extraRadius. The fractional k offsets (0.5
        /// for players, 0.25 for dummies) keep them off the item slots.
        /// </summary>
        private static Vector3 OrbitPoint(Tornado t, float k, float age, float extraRadius = 0f)
        {
            float ang = k * 2.399f + age * 4f;
            float h = 0.6f + Mathf.Repeat(k * 0.7f + age * 0.5f, 3f);
            float rad = 0.8f + h * 0.45f + extraRadius;
            return t.Pos + new Vector3(Mathf.Cos(ang) * rad, h, Mathf.Sin(ang) * rad);
        }

        /// <summary>
        /// Keeps one rigidbody from being caught by two tornadoes at once.
        /// </summary>
        private bool InAnyTornado(Rigidbody rb)
        {
            foreach (var t in _tornados) if (t.Caught.Contains(rb)) return true;
            return false;
        }

        /// <summary>
        /// Restores gravity on caught items before destroying each tornado. Trapped players and
        /// dummies are simply forgotten.
        /// </summary>
        private void ClearTornados()
        {
            foreach (var t in _tornados)
            {
                foreach (var rb in t.Caught) if (rb != null) rb.useGravity = true;
                t.Destroy();
            }
            _tornados.Clear();
        }

        // ===== tumble-bash — rolling charge =====
        private bool Bashing => Time.time < _bashUntil;
        /// <summary>cancel the dash/roll early (on the owner's own client; the rest stop on their own)</summary>
        private void OnBashStop()
        {
            // Ending the charge clears the roll angle at once instead of waiting for the next
            // tick.
            if (!Bashing) return;
            _bashUntil = 0f;
            if (_monster != null) _monster.RollAngle = 0f;
            Plugin.Log.LogInfo("[Tumble-Bash] stopped early");
        }

        private void OnTumbleBash(Vector3 dir)
        {
            // The charge is horizontal only. A near-zero direction falls back to the monster's
            // forward.
            dir.y = 0;
            _bashDir = dir.sqrMagnitude > 0.001f ? dir.normalized : MonsterForward();
            _bashUntil = Time.time + Abilities.Duration(AbilityType.TumbleBash);
            // Clearing _bashHit lets every hider and dummy be hit once more in this new charge.
            _bashHit.Clear();
            _bashSpeedMul = 1f;
            if (_monster != null) _monster.PlayAttack();
        }

        /// <summary>runs on every client: spin the mesh, and on the owner drive the player</summary>
        private void TumbleBashTick()
        {
            // Every client computes this, so each one spins the mesh at 900°/s while the charge
            // lasts.
            bool on = Bashing && Seeker != null && Phase == Phase.Hunting;
            if (_monster != null) _monster.RollAngle = on ? (Time.time * 900f) % 360f : 0f;
            if (!on) return;

            if (GameRefs.IsLocal(Seeker))
            {
                var pc = PlayerController.instance;
                var rb = Compat.Get<Rigidbody>(pc, "rb");
                // On the seeker's client, normal movement input is suppressed and the player is
                // forced into a crawl. These overrides are renewed every frame, so they drop soon
                // after the charge ends.
                Compat.Call(InputManager.instance, "DisableMovement", 0.2f);
                Compat.Call(pc, "CrouchOverride", 0.25f);
                if (!Compat.Get(pc, "Crawling", false)) Compat.Call(pc, "SetCrawl");
                var view = GameRefs.ViewTransform(Seeker);
                if (view != null)
                {
                    var f = view.forward; f.y = 0;
                    if (f.sqrMagnitude > 0.001f)
                    {
                        var cur = _bashDir;
                        // Steers toward the camera's flat forward at up to BashSteer degrees per
                        // second. Speed then drops by the degrees turned this frame times
                        // BashTurnDrag, never below BashTurnMinSpeed.
                        _bashDir = Vector3.RotateTowards(_bashDir, f.normalized, Abilities.BashSteer * Mathf.Deg2Rad * Time.deltaTime, 0f);
                        float diff = Vector3.Angle(cur, _bashDir);
                        // the sharper the turn, the more it bleeds off; settles as it straightens
                        _bashSpeedMul = Mathf.Max(Abilities.BashTurnMinSpeed, _bashSpeedMul - diff * Abilities.BashTurnDrag);
                    }
                }
                if (rb != null)
                {
                    var fromPoint = rb.position + Vector3.up * 0.3f;
                    // The sphere cast looks this frame's travel distance plus 0.45 m ahead.
                    float step = Abilities.BashSpeed * _bashSpeedMul * Time.deltaTime + 0.45f;
                    // Only steep, non-player surfaces bounce (normal.y under 0.5, tilted more than
                    // 60° from flat), and only once the bounce cooldown has passed.
                    if (Physics.SphereCast(fromPoint, 0.25f, _bashDir, out var wall, step, ~0, QueryTriggerInteraction.Ignore)
                        && !IsPlayerCollider(wall.collider)
                        && wall.normal.y < 0.5f && Time.time >= _bashBounceReadyAt)
                    {
                        var n = wall.normal; n.y = 0;
                        if (n.sqrMagnitude > 0.001f)
                        {
                            n.Normalize();
                            // head ranges from 0 for a glancing hit to 1 for a square hit.
                            float head = Mathf.Clamp01(-Vector3.Dot(_bashDir, n));
                            var refl = Vector3.ProjectOnPlane(_bashDir, n);
                            if (refl.sqrMagnitude < 0.09f) // ~17° — never roll along the wall
                            {
                                var side = Vector3.Cross(Vector3.up, n);
                                // The side vector is flipped to match the slide direction, or
                                // picked at random when the charge hits the wall almost straight
                                // on.
                                if (refl.sqrMagnitude > 0.0001f ? Vector3.Dot(refl, side) < 0f : UnityEngine.Random.value < 0.5f) side = -side;
                                refl = side;
                            }
                            // Adding the wall normal times BashBounce makes the new heading leave
                            // the wall.
                            _bashDir = (refl.normalized + n * Abilities.BashBounce).normalized;
                            // The speed cap runs from 0.9 for a glancing hit down to BashWallSlow
                            // for a head-on hit.
                            _bashSpeedMul = Mathf.Min(_bashSpeedMul, Mathf.Lerp(0.9f, Abilities.BashWallSlow, head));
                            _bashBounceReadyAt = Time.time + Abilities.BashBounceGap;
                        }
                        // Impact shockwaves are throttled to one per 0.15 s.
                        if (Time.time >= _bashFxAt) { _bashFxAt = Time.time + 0.15f; Effects.Shockwave(wall.point, 1.2f, Abilities.UnityColor(AbilityType.TumbleBash), 0.25f); }
                    }
                    // settles back to full speed over about a second
                    _bashSpeedMul = Mathf.MoveTowards(_bashSpeedMul, 1f, 0.7f * Time.deltaTime);
                    float speed = Abilities.BashSpeed * _bashSpeedMul;
                    // The vertical velocity is kept, so gravity still acts; only the horizontal
                    // part is replaced.
                    float vy = rb.velocity.y;
                    // space = jump — but only while actually touching the ground
                    bool jumpDown = SemiFunc.InputDown(InputKey.Jump)
                        || (UnityEngine.InputSystem.Keyboard.current?.spaceKey.wasPressedThisFrame ?? false);
                    // The jump counts only when a 0.6 m ray from just above the body finds ground.
                    if (jumpDown
                        && Physics.Raycast(rb.position + Vector3.up * 0.2f, Vector3.down, 0.6f, ~0, QueryTriggerInteraction.Ignore))
                        vy = Abilities.BashJump;
                    rb.velocity = new Vector3(_bashDir.x * speed, vy, _bashDir.z * speed);
                }
            }

            // Hits are resolved on the host alone.
            if (!IsHost) return;
            var sp = PlayerPos(Seeker);
            // The hit radius grows with _roundScale but never shrinks below the base value.
            float radius = Abilities.BashHitRadius * Mathf.Max(1f, _roundScale);
            foreach (var h in AliveHiders())
            {
                if (Vector3.Distance(PlayerPos(h) + Vector3.up * 0.8f, sp + Vector3.up * 0.5f) > radius) continue;
                // A HashSet Add returns false for a repeat, so each hider takes damage once per
                // charge.
                if (!_bashHit.Add(h.photonView.ViewID)) continue;
                HostDamage(h, Abilities.BashDamage, "tumble-bash");
                // Knockback mixes "away from the seeker" with the charge direction and is queued
                // as a host launch at BashKnockback speed.
                var d = Away(sp, PlayerPos(h)) + _bashDir * 0.6f;
                _hostLaunches.Add(new HostLaunchJob { Victim = h, Dir = d.normalized, Start = Time.time, Speed = Abilities.BashKnockback });
                Plugin.Log.LogInfo($"[Tumble-Bash] hit {h.photonView.ViewID}");
            }
            foreach (var d in AliveDummies())
            {
                // Dummies use negative keys derived from their instance IDs, so they can share
                // _bashHit with the hiders' view IDs.
                if (Vector3.Distance(d.transform.position, sp) > radius + 0.4f || !_bashHit.Add(-1000 - d.GetInstanceID())) continue;
                d.Stun(1.5f);
                d.transform.position += Away(sp, d.transform.position) * 1.5f;
                HostDamageDummy(d, Abilities.BashDamage, sp, "tumble-bash");
            }
        }
        /// <summary>
        /// Returns the local avatar's tumble component, or null. rb is set only when the component
        /// exists.
        /// </summary>
        private Component LocalTumble(out Rigidbody rb)
        {
            rb = null;
            var av = GameRefs.LocalAvatar;
            var t = av != null ? Compat.Get<Component>(av, "tumble") : null;
            if (t != null) rb = Compat.Get<Rigidbody>(t, "rb");
            return t;
        }

        /// <summary>
        /// Only the host picks a target. The nearest hider and the nearest dummy within LaunchRange
        /// are found separately.
        /// </summary>
        private void HostLaunch(Vector3 dir)
        {
            if (!IsHost || Seeker == null) return;
            var sp = PlayerPos(Seeker);
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : MonsterForward();
            var h = AliveHiders()
                .Where(x => Vector3.Distance(PlayerPos(x), sp) <= Abilities.LaunchRange)
                .OrderBy(x => Vector3.Distance(PlayerPos(x), sp)).FirstOrDefault();
            var dummy = AliveDummies()
                .Where(x => Vector3.Distance(x.transform.position, sp) <= Abilities.LaunchRange)
                .OrderBy(x => Vector3.Distance(x.transform.position, sp)).FirstOrDefault();
            // A dummy is chosen only when it is strictly closer than the nearest hider. It is
            // moved 3 m along dir, with any downward part removed.
            if (dummy != null && (h == null || Vector3.Distance(dummy.transform.position, sp) < Vector3.Distance(PlayerPos(h), sp)))
            {
                dummy.Stun(1.5f);
                dummy.transform.position += new Vector3(dir.x, Mathf.Max(dir.y, 0f), dir.z) * 3f;
                HostDamageDummy(dummy, Abilities.LaunchDamage, sp, "launch");
                Send(MsgLaunch, 0, dir);
                return;
            }
            // -1 tells the seeker's client to show the "none" banner and, for a plain Launch (not a
            // gamble roll), apply a short cooldown.
            if (h == null) { Plugin.Log.LogInfo("[Launch] no hider within range"); Send(MsgLaunch, -1, dir); return; }
            Plugin.Log.LogInfo($"[Launch] launching {h.photonView.ViewID}");
            Send(MsgLaunch, h.photonView.ViewID, dir);
            // The host queues its own launch job. Damage follows 0.3 s later, and only if the
            // victim still exists.
            _hostLaunches.Add(new HostLaunchJob { Victim = h, Dir = dir, Start = Time.time });
            var victim = h;
            Later(0.3f, () => { if (victim != null) HostDamage(victim, Abilities.LaunchDamage, "launch"); });
        }

        /// <summary>
        /// Runs on every client. Only the seeker reacts to -1, and only the victim's own client
        /// arms the launch state.
        /// </summary>
        private void OnLaunch(int viewId, Vector3 dir)
        {
            bool localSeeker = Seeker != null && GameRefs.IsLocal(Seeker);
            if (viewId == -1)
            {
                // The short cooldown applies only when the seeker's current ability is Launch
                // itself.
                if (localSeeker) { Banner(L.LaunchNone, Abilities.UnityColor(AbilityType.Launch), 1.2f); if (CurrentAbility == AbilityType.Launch) _specialReadyAt = Time.time + Cd(0.5f); }
                return;
            }
            if (_monster != null) _monster.PlayAttack();
            var av = GameRefs.LocalAvatar;
            if (av == null || av.photonView == null || av.photonView.ViewID != viewId) return;
            var tumble = LocalTumble(out var trb);
            // A tumble is requested at once. The first push waits 0.15 s and retries start at 0.3
            // s, giving the tumble time to start.
            if (tumble != null) Compat.Call(tumble, "TumbleRequest", true, false);
            _launchDir = dir.normalized;
            _launchStart = Time.time;
            _launchAt = Time.time + 0.15f;
            _launchPushed = 0f;
            _launchRetryAt = Time.time + 0.3f;
            Plugin.Log.LogInfo($"[Launch] I'm launched (tumble component {(tumble != null ? "found" : "MISSING")})");
            Banner(L.Launched, Abilities.UnityColor(AbilityType.Launch), 1.5f);
        }

        /// <summary>keep pushing until the tumble rigidbody takes it (kinematic rigidbodies are skipped)</summary>
        private void LaunchTick()
        {
            // _launchAt of 0 means no launch is pending.
            if (_launchAt <= 0f || Time.time < _launchAt) return;
            // The launch gives up 2 s after it started, whether or not the rigidbody ever took the
            // push.
            if (Time.time > _launchStart + 2f)
            {
                Plugin.Log.LogInfo($"[Launch] timeout, pushed {_launchPushed:0.00}s");
                _launchAt = 0f;
                return;
            }
            var tumble = LocalTumble(out var trb);
            var force = _launchDir * Abilities.LaunchSpeed;
            // The vertical push is at least 5 and at least 3 more than the direction's own. For
            // example, a flat dir gives y = max(0 + 3, 5) = 5.
            force.y = Mathf.Max(force.y + 3f, 5f);
            if (tumble == null)
            {
                // no tumbler found — just push, because the alternative is "can never launch anyone"
                LocalPush(force * 0.6f);
                _launchAt = 0f;
                return;
            }
            Compat.Call(tumble, "TumbleOverrideTime", 1.2f);
            bool usable = trb != null && !trb.isKinematic;
            // The diagnostic log is throttled to one line per 0.2 s.
            if (Time.time >= _launchLogAt)
            {
                _launchLogAt = Time.time + 0.2f;
                Plugin.Log.LogInfo($"[Launch] tick: rb={trb != null} kinematic={(trb != null ? trb.isKinematic.ToString() : "-")} speed={(trb != null ? trb.velocity.magnitude : 0f):0.0} pushed={_launchPushed:0.00}s");
            }
            // While the tumble rigidbody is missing or kinematic, the tumble request is repeated
            // every 0.3 s and the push waits.
            if (!usable)
            {
                if (Time.time >= _launchRetryAt)
                {
                    _launchRetryAt = Time.time + 0.3f;
                    Compat.Call(tumble, "TumbleRequest", true, false);
                }
                return;
            }
            // The velocity is set directly each frame until 0.3 s of push has built up. A random
            // spin then finishes the launch.
            trb.velocity = force;
            _launchPushed += Time.deltaTime;
            if (_launchPushed >= 0.3f)
            {
                trb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
                Plugin.Log.LogInfo("[Launch] done");
                _launchAt = 0f;
            }
        }
    }
