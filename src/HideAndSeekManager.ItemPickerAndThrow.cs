using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HideAndSeekMonster
{
    public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
    {
        // Sprite-asset glyph rects (TMP_TextElement.glyphRect) are pixel coords INSIDE the sprite
        // SHEET, while texCoords must be normalized 0-1 - passing raw pixels samples the wrong area.
        private static bool EmojiFor(string key, out Texture tex, out Rect px)
        {
            tex = null; px = default;
            // The table is built once, on first use. Sprite assets loaded after that are not
            // added.
            if (_emoji == null)
            {
                _emoji = new Dictionary<string, (Texture, Rect)>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var sa in Resources.FindObjectsOfTypeAll<TMPro.TMP_SpriteAsset>())
                    {
                        if (sa == null || sa.spriteSheet == null || sa.spriteCharacterTable == null) continue;
                        foreach (var ch in sa.spriteCharacterTable)
                        {
                            if (ch == null || ch.glyph == null || string.IsNullOrEmpty(ch.name)) continue;
                            var gr = ch.glyph.glyphRect;
                            // Names are case-insensitive. When two sheets share a name, the one
                            // enumerated last wins.
                            _emoji[ch.name] = (sa.spriteSheet, new Rect(gr.x, gr.y, gr.width, gr.height));
                        }
                    }
                    Plugin.Log.LogInfo($"[Picker] {_emoji.Count} item emojis found");
                }
                catch (Exception ex) { Plugin.Log.LogInfo("[Picker] emoji lookup failed: " + ex.Message); }
            }
            var s = StatsManager.instance;
            if (s == null || s.itemDictionary == null || !s.itemDictionary.TryGetValue(key, out var item) || item == null) return false;
            // The item's own emoji first (a healing drone keeps it even when unset); else name
            // fallbacks, then a fuzzy match on the name's words.
            if (!_emoji.TryGetValue(item.emojiIcon.ToString(), out var e)
                || (item.emojiIcon == SemiFunc.emojiIcon.None && !(key.ToLowerInvariant().Contains("drone") && key.ToLowerInvariant().Contains("heal"))))
            {
                // Name fallbacks: mines, trap zaps, grenades, trackers and health packs by their qualifiers.
                string tk = key.ToLowerInvariant();
                string sheetKey = null;
                if (tk.Contains("mine"))
                {
                    sheetKey = tk.Contains("shockwave") ? "item_mine_shockwave"
                             : tk.Contains("explosive")  ? "item_mine_explosive" : "item_mine_stun";
                }
                else if (tk.Contains("trapzap") || tk.Contains("trap zap")) sheetKey = "item_mine_stun";
                else if (tk.Contains("grenade"))
                {
                    sheetKey = tk.Contains("shockwave") ? "item_grenade_shockwave" : tk.Contains("stun") ? "grenade_stun"
                             : tk.Contains("duct") ? "item_grenade_duct_taped" : tk.Contains("human")
                                                     ? "item_grenade_human" : "grenade_explosive";
                }
                else if (tk.Contains("tracker"))
                    sheetKey = tk.Contains("extraction") ? "item_extraction_tracker" : "item_valuable_tracker";
                else if (tk.Contains("health"))
                    sheetKey = tk.Contains("small") ? "item_health_pack_S" : (tk.Contains("large") || tk.Contains("big")) ? "item_health_pack_L" : "item_health_pack_M";
                if (sheetKey == null || !_emoji.TryGetValue(sheetKey, out e))
                {
                    // "item" is removed and words of two characters or fewer are dropped. Every
                    // remaining word must appear in one emoji name, and the first such name in
                    // dictionary order wins. If no words remain, nothing matches.
                    string[] words = key.ToLowerInvariant().Replace("item", " ")
                        .Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => w.Length > 2).ToArray();
                    string found = null;
                    foreach (var k in _emoji.Keys)
                    {
                        string nl = k.ToLowerInvariant();
                        if (words.Length > 0 && words.All(w => nl.Contains(w))) { found = k; break; }
                    }
                    if (found == null || !_emoji.TryGetValue(found, out e))
                    {
                        // Each missing key is logged only once, the first time HashSet.Add
                        // succeeds for it.
                        if (_emojiMissLogged.Add(key))
                            Plugin.Log.LogInfo($"[Picker] no emoji for '{key}' (own: {item.emojiIcon}); emojis with 'mine': " +
                                string.Join(", ", _emoji.Keys.Where(x => x.ToLowerInvariant().Contains("mine")).Take(12).ToArray()));
                        return false;
                    }
                }
            }
            tex = e.Item1; px = e.Item2;
            // Still false when the entry's sprite sheet texture is null.
            return tex != null;
        }

        private static void DrawTexturePart(Rect r, Texture tex, Rect px)
        {
            // Converts pixels to 0-1. For example, x = 256 on a 1024-wide sheet gives 0.25.
            var uv = new Rect(px.x / tex.width, px.y / tex.height, px.width / tex.width, px.height / tex.height);
            // Keep the glyph's aspect ratio: fit by width for wide glyphs, by height otherwise, centred.
            float ar = px.width / Mathf.Max(1f, px.height);
            Rect dst = r;
            // Example: a 128×64 glyph (ar 2) in a 76×76 cell draws 76×38, shifted down 19.
            if (ar > 1f) { dst.height = r.width / ar; dst.y += (r.height - dst.height) / 2f; }
            else { dst.width = r.height * ar; dst.x += (r.width - dst.width) / 2f; }
            GUI.DrawTextureWithTexCoords(dst, tex, uv);
        }

        // Map a shop key to the game's own item category. Returns null for names we can't resolve.
        private static SemiFunc.itemType? ItemTypeOf(string key)
        {
            var sm = StatsManager.instance;
            if (sm != null && sm.itemDictionary != null && sm.itemDictionary.TryGetValue(key, out var it) && it != null)
                return it.itemType;
            return null;
        }

        // Draws a sprite's own texture area, aspect-fitted and centred like DrawTexturePart.
        private static void DrawSprite(Rect r, Sprite sp)
        {
            if (sp == null || sp.texture == null) return;
            var tr = sp.textureRect;
            var tex = sp.texture;
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            float ar = tr.width / Mathf.Max(1f, tr.height);
            Rect dst = r;
            if (ar > 1f) { dst.height = r.width / ar; dst.y += (r.height - dst.height) / 2f; }
            else { dst.width = r.height * ar; dst.x += (r.width - dst.width) / 2f; }
            GUI.DrawTextureWithTexCoords(dst, tex, uv);
        }

        // Free item pick: one pick of an item from the offered list, once per round.
        private void DrawFreeItemPicker(float sw, float sh, float u)
        {
            if (!_freePickOpen || !PickerAvailable) return;
            EnsureMenuStyles(u);
            // The style is created once, but the font size is reset every frame because the scale
            // u can change.
            if (_cellLabel == null) _cellLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
            _cellLabel.fontSize = Mathf.RoundToInt(13f * u);
            // Populate: the start weapon list, the hunter's extra list, the monster's own items for
            // the local Seeker, else the free item list.
            bool hunterStart = CanPickStartWeapon;
            // hunterStart takes precedence. After it, _roundClassic decides between the hunter's
            // extra list and the monster's list, and both require a local Seeker.
            bool hunterExtra = !hunterStart && _roundClassic && Seeker != null && GameRefs.IsLocal(Seeker);
            bool monsterPick = !hunterStart && !_roundClassic && Seeker != null && GameRefs.IsLocal(Seeker);
            var list = hunterStart ? StartWeaponList()
                     : hunterExtra ? HunterExtraList()
                     : monsterPick ? MonsterItemList() : FreeItemList();
            // Keep the selection inside the CURRENT list: a stale index pointing past the end read as
            // "no item selected". Invalid -> clear, the default re-picks below.
            if (_freePickSel >= list.Count) _freePickSel = -1;
            // The panel is at most 900×760 scaled and shrinks to leave 20u side margins and 30u
            // top and bottom margins.
            float pw = Mathf.Min(900f * u, sw - 40f * u), ph = Mathf.Min(760f * u, sh - 60f * u);
            Rect panel = new Rect((sw - pw) / 2f, (sh - ph) / 2f, pw, ph);
            GUI.DrawTexture(panel, Tex(new Color(0.05f, 0.07f, 0.1f, 0.97f)));
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 4f * u), Tex(new Color(0.3f, 0.55f, 1f, 1f)));
            GUI.Label(new Rect(panel.x + 16f * u, panel.y + 10f * u, panel.width - 32f * u, 32f * u),
                hunterStart ? L.StartWeaponTitle : L.FreeItemTitle, _mSection);
            GUI.Label(new Rect(panel.x + 16f * u, panel.y + 42f * u, panel.width - 32f * u, 40f * u),
                hunterStart ? L.StartWeaponHint : L.FreeItemHint, _mSmall);
            // Group the list by in-game item category; anything the game can't categorize lands in
            // "Other" at the end.
            var allCats = new List<(string label, List<int> idx)>();
            var seen = new HashSet<int>();
            foreach (var ct in CategoryOrder)
            {
                var idx = new List<int>();
                for (int i = 0; i < list.Count; i++)
                {
                    var t = ItemTypeOf(list[i]);
                    // seen.Add puts each list index in at most one category, even if CategoryOrder
                    // repeats a type.
                    if (t == ct && seen.Add(i)) idx.Add(i);
                }
                if (idx.Count > 0) allCats.Add((L.ItemCategory(ct), idx));
            }
            var other = new List<int>();
            for (int i = 0; i < list.Count; i++) if (!seen.Contains(i)) other.Add(i);
            if (other.Count > 0) allCats.Add((L.ItemCategoryOther, other));
            // The default is the first tile of the first category, not list index 0, so the
            // top-left tile starts selected. A non-empty list always has at least one category,
            // because "Other" takes every leftover.
            if (_freePickSel < 0 && allCats.Count > 0) _freePickSel = allCats[0].idx[0];
            // Big icon grid: icon-over-name tiles in a scrollable panel.
            Rect listR = new Rect(panel.x + 16f * u, panel.y + 88f * u, panel.width - 32f * u, panel.height - 150f * u);
            // Width measured directly (not GUI.skin.verticalScrollbar.fixedWidth) because the game
            // sets that style's fixedWidth to 0 - that reading zeroed the grid's width and stacked
            // every tile in one column.
            float sbw = 18f * u; // scrollbar width
            float cell = 104f * u, gap = 8f * u;      // big icon tiles + matching in-panel header height
            float header = 30f * u;
            // The gap is added back because the last tile in a row needs no trailing gap. At u = 1
            // a 868-wide list gives (868 − 18 + 8) / 112 = 7.66, so 7 columns. The result is never
            // below 1.
            int cols = Mathf.Max(1, Mathf.FloorToInt((listR.width - sbw + gap) / (cell + gap)));
            // Content height: each category's group header PLUS its own row count,
            // so the content lines up exactly with its tiles.
            float contentH = 0f;
            // This must use the same per-category formula as the y advance below, or the scroll
            // range won't match the tiles. At u = 1 there are 7 columns, so 10 items make 2 rows:
            // 30 + 2 × (104 + 28 + 8) = 310.
            foreach (var cat in allCats) contentH += header + Mathf.CeilToInt(cat.idx.Count / (float)cols) * (cell + 28f * u + gap);
            Rect content = new Rect(0, 0, listR.width - sbw, Mathf.Max(contentH, 10f));
            _freePickScroll = UiUtil.VScroll(listR, _freePickScroll, content);
            try
            {
                if (list.Count == 0) GUI.Label(new Rect(0, 0, content.width, 40f * u), L.DebugNothingFound, _mSmall);
                float y = 0f;
                foreach (var cat in allCats)
                {
                    GUI.Label(new Rect(0f, y, content.width, header), cat.label, _mSection); y += header;
                    for (int k = 0; k < cat.idx.Count; k++) // this category's own grid rows...
                    {
                        int i = cat.idx[k];
                        float x = (k % cols) * (cell + gap), rowTop = y + (k / cols) * (cell + 28f * u + gap);
                        Rect cr = new Rect(x, rowTop, cell, cell + 28f * u);
                        if (GUI.Button(cr, GUIContent.none, i == _freePickSel ? _cardSelStyle : _cardStyle)) _freePickSel = i;
                        Rect icon = new Rect(cr.x + 14f * u, cr.y + 6f * u, cell - 28f * u, cell - 28f * u);
                        // Item icon: a generated sprite when there is one, else the game's own emoji.
                        var sprite = ItemIcon(list[i]);
                        if (sprite != null) DrawSprite(icon, sprite);
                        else if (EmojiFor(list[i], out var et, out var epx)) DrawTexturePart(icon, et, epx);
                        GUI.Label(new Rect(cr.x + 2f * u, cr.y + cell - 18f * u, cell - 4f * u, 44f * u), ItemLabel(list[i]), _cellLabel);
                    }
                    // The advance uses the same row height as contentH, so the next header lands
                    // right below this category's last row.
                    y += Mathf.CeilToInt(cat.idx.Count / (float)cols) * (cell + 28f * u + gap); // ...then the next category's header follows
                }
            }
            finally
            {
                // Ends the scroll view in finally, so an exception while drawing tiles can't leave
                // it open for the rest of the GUI pass.
                GUI.EndScrollView();
            }

            float halfW = (panel.width - 48f * u) / 2f, btnY = panel.yMax - 52f * u;
            // The confirm button is disabled for an empty list, and the click check repeats the
            // count test.
            GUI.enabled = list.Count > 0;
            // The clamp keeps the label index inside the list even while the selection is still
            // -1.
            string confirmText = list.Count > 0 ? L.FreeItemTake + ": " + ItemLabel(list[Mathf.Clamp(_freePickSel, 0, list.Count - 1)]) : L.FreeItemTake;
            if (GUI.Button(new Rect(panel.x + 16f * u, btnY, halfW, 40f * u), confirmText, _chBtnMain) && list.Count > 0)
            {
                Send(MsgFreeItem, list[Mathf.Clamp(_freePickSel, 0, list.Count - 1)]);
                // Two separate flags mean taking the start weapon doesn't use up the free item
                // pick.
                if (hunterStart) { _startWeaponTaken = true; Banner(L.HunterExtraPress, new Color(1f, 0.5f, 0.4f), 3f); }
                else _freeItemTaken = true;
                _freePickOpen = false;
            }
            // Re-enables the GUI so the Close button and later controls stay clickable.
            GUI.enabled = true;
            if (GUI.Button(new Rect(panel.x + 32f * u + halfW, btnY, halfW, 40f * u), L.Close + "  (I)", _chBtn)) _freePickOpen = false;
        }

        internal static bool PistolRuleActive(Component c)
        {
            var inst = Instance;
            // Outside an active round this is false, so PistolMayShoot places no cap.
            if (inst == null || !inst.RoundActive || c == null) return false;
            // Re-check instead of caching: a pooled gun can be repurposed between rounds.
            var att = c.GetComponent<ItemAttributes>() ?? c.GetComponentInParent<ItemAttributes>();
            // Ban-listed guns are left out here because HiderMayFire blocks them outright.
            return att != null && att.item != null && att.item.itemType == SemiFunc.itemType.gun && !IsBannedWeapon(att.item);
        }

        // The player holding `c` - several grabbers can hold it, so take the first one with an
        // avatar, else whoever grabbed it last.
        internal static PlayerAvatar HolderOf(Component c) { var g = c == null ? null : c.GetComponent<PhysGrabObject>() ?? c.GetComponentInParent<PhysGrabObject>(); if (g == null) return null; if (g.playerGrabbing != null) foreach (var g2 in g.playerGrabbing) if (g2 != null && g2.playerAvatar != null) return g2.playerAvatar; return g.lastPlayerGrabbing; }

        private bool IsHiderAvatar(PlayerAvatar p)
        {
            // The Seeker never counts as a hider, even if its view id is in the hider set.
            return p != null && p != Seeker && p.photonView != null && _hiderViewIds.Contains(p.photonView.ViewID);
        }

        // Max successful shots per pistol held by a hider. Keyed by gun instance id - a pistol's
        // PhysGrab view id is shared by every instance pooled from it, so keying by that would let
        // one shot set everyone's gun to 1.
        internal static bool PistolMayShoot(Component gun)
        {
            if (!PistolRuleActive(gun)) return true;
            if (!Instance.IsHiderAvatar(HolderOf(gun))) return true; // only hiders are capped
            int inst = gun.GetInstanceID(); // per-gun, see comment above
            _pistolShots.TryGetValue(inst, out int n);
            // Hiders get two shots per pistol. The counter goes 0 → 1 on the first shot and 1 → 2
            // on the second, and the third call sees 2 and returns false. Counts persist until
            // ResetPistolShots clears them.
            if (n >= PistolShots) return false; // cap reached - the shot never fires (or hits)
            _pistolShots[inst] = n + 1;
            return true;
        }
        private static void ResetPistolShots() { _pistolShots.Clear(); }

        internal static bool HiderMayFire(Component gun, PhotonMessageInfo info)
        {
            var inst = Instance;
            if (inst == null || !inst.ClassicActive || gun == null) return true; // only classic mode changes weapon rules
            var att = gun.GetComponent<ItemAttributes>() ?? gun.GetComponentInParent<ItemAttributes>();
            if (att == null || !IsBannedWeapon(att.item)) return true; // classic mode restricts only ban-listed weapons
            var holder = HolderOf(gun);
            // Falls back to the RPC sender's avatar when no grabber is known.
            if (holder == null && info.Sender != null) holder = inst.AvatarOfActor(info.Sender.ActorNumber); // host lost track of what's held - don't let that open a loophole
            if (holder == null || holder == inst.Seeker || !inst._hiderViewIds.Contains(holder.photonView.ViewID)) return true; // monsters/others unaffected (host stays authoritative)
            // Only the hider's own client shows the banner.
            if (holder.photonView.IsMine) inst.BannerPublic(L.HiderNoFire); // the hider whose trigger was pulled
            Plugin.Log.LogInfo("[Rules] shot blocked: hider " + NameOf(holder) + " holds '" + att.item.itemName + "'");
            return false;
        }

        private void TrackFlyingItem(Rigidbody rb, float time)
        {
            // Re-tracking a body replaces its old entry with an empty hit set, so an item thrown
            // again can hit the same targets again.
            _flying.RemoveAll(f => f.rb == rb);
            _flying.Add((rb, Time.time + time, new HashSet<int>()));
        }

        // ---- rugrat hold / throw ------
        private bool LocalSeekerHoldsItem => _holdingItem;

        // Host: grab the nearest loose valuable when nothing is held, else throw whatever is held.
        private void HostItemThrow(Vector3 dir)
        {
            if (!IsHost || Seeker == null) return;
            if (_heldItem == null)
            {
                Vector3 mp = PlayerPos(Seeker) + Vector3.up;
                // Only valuables within 4 m of a point one unit above the monster's position
                // qualify, and the nearest one is taken.
                Rigidbody best = null; float bestD = ItemPickRange; // valuables only
                foreach (var v in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
                {
                    if (v == null) continue;
                    var vrb = v.GetComponent<Rigidbody>() ?? v.GetComponentInParent<Rigidbody>();
                    if (vrb == null || _flying.Any(f => f.rb == vrb)) continue; // mid-flight guard: a second pick would teleport the first's throw
                    if (InAnyTornado(vrb)) continue; // sucked into a tornado - two drivers would fight visibly
                    float d = Vector3.Distance(vrb.worldCenterOfMass, mp);
                    if (d < bestD) { bestD = d; best = vrb; }
                }
                // MsgItem states: 0 means nothing to grab, 1 means picked up (with its view id), 2
                // means thrown.
                if (best == null) { Send(MsgItem, 0); return; }
                _heldItem = best;
                // Gravity is off while held, because ItemTick drives the body by velocity alone.
                _heldItem.useGravity = false;
                Plugin.Log.LogInfo($"[Rugrat] picked up '{best.name}' ({best.mass:0.0} kg)");
                var pv = best.GetComponentInParent<PhotonView>();
                Send(MsgItem, 1, pv != null ? pv.ViewID : 0);
            }
            else
            {
                var rb = _heldItem;
                _heldItem = null;
                rb.useGravity = true;
                // A near-zero direction falls back to the monster's facing.
                dir = dir.sqrMagnitude > 0.001f ? dir.normalized : MonsterForward();
                rb.velocity = dir * ItemThrowSpeed;
                rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f; // tumble like the game's item throw
                TrackFlyingItem(rb, ItemFlyTime);
                Plugin.Log.LogInfo("[Rugrat] threw '" + rb.name + "'");
                Send(MsgItem, 2, 0);
            }
        }

        // The hold sits in FRONT of the monster, scaled to its height.
        private Vector3 HoldPoint()
        {
            // Example: BodyHeight 2 gives a hold 1.6 up. A height of 4 is capped at 2.5 and a
            // height of 0.5 is raised to 0.6.
            float h = _monster != null ? Mathf.Clamp(_monster.BodyHeight * 0.8f, 0.6f, 2.5f) : 1.2f;
            return PlayerPos(Seeker) + Vector3.up * h + MonsterForward() * 1.2f;
        }

        // Host: carry the held prop via velocity and hold the indestructible flag fresh every tick.
        private void ItemTick()
        {
            if (!IsHost) return;
            if (_heldItem != null)
            {
                if (Seeker == null || this.Phase != HideAndSeekMonster.Phase.Hunting)
                { _heldItem.useGravity = true; _heldItem = null; return; } // round over mid-hold: drop it safely
                else
                {
                    var delta = HoldPoint() - _heldItem.worldCenterOfMass;
                    if (delta.magnitude > 6f) { _heldItem.position += delta; delta = Vector3.zero; } // can't catch up (wall?) - teleport
                    // A spring by velocity: 0.5 m off target gives 6 m/s toward the hold point.
                    _heldItem.velocity = delta * 12f;
                    _heldItem.angularVelocity *= 0.8f;
                    Compat.Call(_heldItem.GetComponent<PhysGrabObject>(), "OverrideIndestructible", 0.2f);
                }
            }
            // Leaving the Hunting phase drops every tracked throw, so nothing deals damage
            // afterwards.
            if (this.Phase != HideAndSeekMonster.Phase.Hunting) { _flying.Clear(); return; }
            // Damage hiders and test dummies struck by a recently thrown item (host-authoritative damage).
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                var f = _flying[i];
                if (f.rb == null || Time.time >= f.until) { _flying.RemoveAt(i); continue; }
                float spd = f.rb.velocity.magnitude; // damage scales with impact speed
                // Slow items deal no damage but stay tracked until their time runs out, in case
                // they speed up again.
                if (spd < 5f) continue;
                var ipos = f.rb.worldCenterOfMass;
                // Worked example: 10 m/s with a 2 kg body gives 15 + 12 + 12 = 39. 40 m/s with 5
                // kg gives 15 + 48 + 30 = 93, which is clamped to 90.
                int dmg = Mathf.Clamp(Mathf.RoundToInt(15f + spd * 1.2f + f.rb.mass * 6f), 20, 90); // light tosses sting, hard throws hurt
                foreach (var p in AliveHiders())
                    if (Vector3.Distance(PlayerPos(p) + Vector3.up * 0.9f, ipos) < 1.2f && f.hit.Add(p.photonView.ViewID))
                        HostDamage(p, dmg, "thrown item");
                foreach (var d in AliveDummies())
                    if (Vector3.Distance(d.transform.position + Vector3.up * 0.9f, ipos) < 1.2f && f.hit.Add(-1000 - d.GetInstanceID()))
                        HostDamageDummy(d, dmg, ipos, "thrown item");
            }
        }

        // Local physics: ignore collisions between the monster's own colliders (head, hands,
        // tumble) and the held item, so it clips through the monster instead of blocking every
        // swing/hit - but it's still a real object you pick up and throw (other hiders unaffected).
        private void SetItemCollision(int viewId)
        {
            // Previous pairs are undone first, so switching items never leaves old colliders
            // ignoring the monster.
            RestoreItemCollision();
            if (Seeker == null) { Plugin.Log.LogInfo("[Rugrat] no-collision: no monster"); return; }
            // Collision identity: host knows the object directly; clients must NOT use
            // the host-only _heldItem (null) - they resolve it by view id instead.
            GameObject target = null;
            if (IsHost && _heldItem != null)
            {
                var pgo = _heldItem.GetComponentInParent<PhysGrabObject>();
                target = pgo != null ? pgo.gameObject : _heldItem.gameObject;
            }
            else if (viewId != 0)
            { var pv = PhotonView.Find(viewId); if (pv != null) target = pv.gameObject; }
            if (target == null) { Plugin.Log.LogInfo($"[Rugrat] no-collision: item not found (id {viewId})"); return; }
            var itemCols = target.GetComponentsInChildren<Collider>(true);
            var mine = new List<Collider>(Seeker.GetComponentsInChildren<Collider>(true));
            // PlayerController colliders are only added on the client that plays the monster.
            if (GameRefs.IsLocal(Seeker) && PlayerController.instance != null)
                mine.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            var tumble = Compat.Get<Component>(Seeker, "tumble");
            if (tumble != null) mine.AddRange(tumble.GetComponentsInChildren<Collider>(true));
            foreach (var ic in itemCols)
                foreach (var mc in mine)
                {
                    if (ic == null || mc == null || ic == mc) continue;
                    Physics.IgnoreCollision(ic, mc, true);
                    // Each pair is recorded so RestoreItemCollision can undo exactly these.
                    _itemIgnored.Add((ic, mc));
                }
            Plugin.Log.LogInfo($"[Rugrat] held item '{target.name}': {itemCols.Length} item colliders ignore {mine.Count} monster colliders");
        }

        private void RestoreItemCollision()
        {
            foreach (var (a, b) in _itemIgnored)
                if (a != null && b != null) Physics.IgnoreCollision(a, b, false);
            _itemIgnored.Clear();
        }

        private void OnItemState(int state, int viewId = 0)
        {
            _holdingItem = state == 1; // 1 = picked up
            if (state == 1) SetItemCollision(viewId);
            else if (state == 2) Later(0.6f, () => { if (!_holdingItem) RestoreItemCollision(); }); // released - give the flung object a beat to clear
            if (Seeker == null || !GameRefs.IsLocal(Seeker)) return;
            var c = Abilities.UnityColor(AbilityType.ItemThrow);
            if (state == 0) Banner(L.ItemNone, c, 1.5f);
            else if (state == 1) { Banner(L.ItemPicked, c, 1.5f); _specialReadyAt = Time.time + 0.3f; }
        }

        private void ClearItem()
        {
            if (_heldItem != null) _heldItem.useGravity = true; // never strand an object floating mid-air
            _heldItem = null;
            // Clearing the flying list stops any pending throw damage.
            _flying.Clear();
            _holdingItem = false;
            RestoreItemCollision();
        }

        /// <summary>
        /// The lasso needs both an unexpired timer and a victim or dummy.
        /// </summary>
        private bool LassoHolding => Time.time < _lassoUntil && (_lassoVictim != null || _lassoDummy != null);
    }
}
