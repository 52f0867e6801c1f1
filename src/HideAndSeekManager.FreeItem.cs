/*
 * Draws the Seeker's monster-choice screen and handles its keyboard navigation, and runs the
 * free-item and start-weapon picks of the hiding phase. Choices and picks are not applied locally:
 * the screen and keys send MsgChoose, and HostGiveFreeItem checks a pick request on the host
 * before spawning the item in front of the player. Items from the game's item dictionary are given
 * a role by RoleOf from their type and name substrings. The Allowed* filters build on that role to
 * fill lazily cached lists sorted by display label, and IsBannedWeapon lets WeaponBanTick force
 * the local grabber to drop melee, mines and most guns. DrawChoiceScreen writes _choiceCols, which
 * ChoiceKeys reads so that up and down move by one drawn row, and item icons are cached both by a
 * periodic scene scan and by on-demand lookup in ItemIcon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HideAndSeekMonster;

public partial class HideAndSeekManager : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Immediate-mode UI redrawn every GUI pass; u scales every size. This method never writes
    /// _monsterName, so the highlighted card and the details panel follow whatever value that field
    /// holds on the next draw after a MsgChoose is sent.
    /// </summary>
    private void DrawChoiceScreen(float sw, float sh, float u)
    {
        EnsureChoiceStyles(u);
        IReadOnlyList<MonsterCatalog.Entry> all = MonsterCatalog.Entries;
        // Seconds left, clamped so the timer never shows a negative value; shown rounded up, so
        // 4.2 s left reads "5s".
        float left = Mathf.Max(0f, _phaseEndTime - Time.time);

        GUI.color = new Color(0f, 0f, 0f, 0.92f);
        GUI.DrawTexture(new Rect(0f, 0f, sw, sh), _white);
        GUI.color = Color.white;

        // The window keeps a 20u margin on each side and is capped at 1280u by 820u, then centred;
        // at u = 1 on 1920x1080 it is 1280x820 placed at (320, 130).
        float w = Mathf.Min(sw - 40f * u, 1280f * u), h = Mathf.Min(sh - 40f * u, 820f * u);
        Rect win = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
        GUI.DrawTexture(win, Tex(new Color(0.06f, 0.045f, 0.05f, 1f)));
        GUI.DrawTexture(new Rect(win.x, win.y, win.width, 4f * u), Tex(new Color(0.8f, 0.1f, 0.08f, 1f)));

        float pad = 24f * u;
        GUI.color = new Color(1f, 0.25f, 0.2f);
        GUI.Label(new Rect(win.x + pad, win.y + 14f * u, w * 0.7f, 50f * u), L.ChooseYourMonster.ToUpperInvariant(), _chTitle);
        GUI.color = Color.white;
        GUIStyle timer = new GUIStyle(_chTitle) { alignment = TextAnchor.UpperRight };
        GUI.Label(new Rect(win.x + w * 0.5f, win.y + 14f * u, w * 0.5f - pad, 50f * u), Mathf.CeilToInt(left) + "s", timer);

        GUI.color = new Color(1f, 1f, 1f, 0.75f);
        GUI.Label(new Rect(win.x + pad, win.y + 62f * u, w - 2f * pad, 26f * u), L.ChoiceHint(Mathf.CeilToInt(left)), _chBody);
        GUI.color = Color.white;

        // the Hunters' clock under the hint
        Rect bar = new Rect(win.x + pad, win.y + 92f * u, w - 2f * pad, 6f * u);
        GUI.color = Color.white;
        GUI.DrawTexture(bar, Tex(new Color(1f, 1f, 1f, .12f)));
        // Fill fraction is the time left over the full hiding time, clamped to 0..1, so 30 s left
        // of 60 s fills half the bar.
        GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(left / _hideDuration), bar.height), Tex(new Color(0.9f, 0.15f, 0.1f, 1f)));

        // the left column: the monster list
        float top = win.y + 112f * u, bottom = win.yMax - pad;
        float leftW = w * 0.64f;
        Rect viewport = new Rect(win.x + pad, top, leftW - pad, bottom - top);

        // Three columns when the list is wider than 700u, otherwise two. The count is stored so
        // ChoiceKeys steps by the same row width the player sees.
        int cols = _choiceCols = viewport.width > 700f * u ? 3 : 2;
        float gap = 10f * u;
        float cardH = 66f * u;
        // 18u is kept for the vertical scrollbar, and the remaining width is split between the
        // cards after the gaps; a 780-wide viewport at u = 1 with 3 columns gives (780 - 18 - 20)
        // / 3 ≈ 247 per card.
        float cardW = (viewport.width - 18f * u - gap * (cols - 1)) / cols;
        // Rows round up, so 10 monsters in 3 columns need 4 rows and a content height of 4 × 76u.
        int rows = Mathf.CeilToInt((float)all.Count / cols);
        Rect content = new Rect(0f, 0f, viewport.width - 18f * u, rows * (cardH + gap));
        // The scroll view opened here is closed by GUI.EndScrollView after the loop, so card rects
        // inside it are in content coordinates starting at 0,0.
        _choiceScroll = UiUtil.VScroll(viewport, _choiceScroll, content);

        for (int i = 0; i < all.Count; i++)
        {
            MonsterCatalog.Entry e = all[i];
            bool sel = (e.Name == _monsterName);
            // Row-major placement: entry 7 with 3 columns lands in column 1 of row 2.
            Rect r = new Rect((i % cols) * (cardW + gap), (i / cols) * (cardH + gap), cardW, cardH);
            AbilityType ab = e.Ability;
            string desc = "<color=" + Abilities.Color(ab) + ">★ " + Abilities.Name(ab) + "</color>";
            string label = "<b>" + e.Name + "</b>\n<size=" + Mathf.RoundToInt(15f * u) + ">" + desc + "</size>";
            // The button is still drawn for the selected card, but clicking it sends nothing.
            if (GUI.Button(r, label, sel ? _cardSelStyle : _cardStyle) && !sel)
                Send(MsgChoose, e.Name);
        }
        GUI.EndScrollView();

        // the right column: the details of the selected one
        Rect br = new Rect(win.x + leftW + pad * 0.5f, top, w - leftW - pad * 1.5f, bottom - top);
        GUI.DrawTexture(br, Tex(new Color(0.1f, 0.075f, 0.08f, 1f)));
        // cur is null when _monsterName is null or not in the catalog; the special-ability line is
        // then left out and the name shows "?".
        MonsterCatalog.Entry cur = MonsterCatalog.Find(_monsterName);
        float rx = br.x + 18f * u, rw = br.width - 36f * u, ry = br.y + 16f * u;

        GUI.color = new Color(1f, 0.6f, 0.5f);
        GUI.Label(new Rect(rx, ry, rw, 26f * u), L.YouAre, _chBody);
        GUI.color = Color.white;
        GUIStyle nm = new GUIStyle(_chTitle) { wordWrap = true, fontSize = Mathf.RoundToInt(30f * u) };
        GUI.Label(new Rect(rx, ry + 26f * u, rw, 80f * u), _monsterName ?? "?", nm);

        // Key names come from the live input bindings, so rebinding a key changes the text shown
        // here.
        string what = "<b>" + L.Abilities + "</b>\n• " + BindName(_attackAction) + ": " + L.AbilityAttack
                      + "\n• " + BindName(_roarAction) + ": " + L.AbilityRoar + "\n"
                      + (cur != null ? "• <color=" + Abilities.Color(cur.Ability) + "><b>" + BindName(_specialAction) + ": ★ " + Abilities.Name(cur.Ability) + "</b>\n   " + Abilities.Description(cur.Ability) + "</color>\n" : "")
                      + "• " + BindName(_viewAction) + ": " + L.AbilityView
                      + "\n\n<color=#bfb3b5>" + L.ChoiceInfo + "</color>";
        // The details label stops 140u above the panel bottom, leaving room for the pinned
        // buttons.
        GUI.Label(new Rect(rx, ry + 110f * u, rw, br.height - 110f * u - 140f * u), what, _chBody);

        // "random" and "done": pinned to the bottom of the right column so the details
        // above can never push the buttons off screen
        float by = br.yMax - 128f * u;
        // The count check keeps an empty catalog from being indexed; the integer Range excludes
        // its upper bound, and it may pick the current monster, which is still sent.
        if (GUI.Button(new Rect(rx, by, rw, 52f * u), L.RandomMonster, _chBtn) && all.Count > 0)
            Send(MsgChoose, all[UnityEngine.Random.Range(0, all.Count)].Name);
        // Done only closes the panel locally; nothing is sent.
        if (GUI.Button(new Rect(rx, by + 62f * u, rw, 56f * u), L.Done + "  (Enter)", _chBtnMain))
            _choiceOpen = false;
    }

    /// <summary>
    /// Works only for the local Seeker during the hiding phase of a round where the Seeker chooses.
    /// C opens the panel, Enter closes it, and while it is open WASD or the arrow keys step through
    /// the grid.
    /// </summary>
    private void ChoiceKeys()
    {
        if (!RoundActive || Phase != Phase.Hiding || !_roundSeekerChooses ||
            Seeker == null || !GameRefs.IsLocal(Seeker)) return;
        Keyboard k = Keyboard.current;
        if (k == null) return;
        // The frame that opens the panel returns here, so the same frame's keys are not also read
        // as navigation.
        if (!_choiceOpen) { if (k.cKey.wasPressedThisFrame) _choiceOpen = true; return; }
        if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) { _choiceOpen = false; return; }

        IReadOnlyList<MonsterCatalog.Entry> all = MonsterCatalog.Entries;
        if (all.Count == 0) return;
        // Up and down move by one row of the grid as last drawn; moves stop at the first and last
        // entry rather than wrapping.
        int cols = _choiceCols;
        int step = 0;
        if (k.dKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame) step = 1;
        else if (k.aKey.wasPressedThisFrame || k.leftArrowKey.wasPressedThisFrame) step = -1;
        else if (k.sKey.wasPressedThisFrame || k.downArrowKey.wasPressedThisFrame) step = cols;
        else if (k.wKey.wasPressedThisFrame || k.upArrowKey.wasPressedThisFrame) step = -cols;
        if (step == 0) return;
        // If _monsterName matches no entry, i stays 0, so right selects entry 1 and left clamps to
        // entry 0; with duplicate names the last match wins.
        int i = 0;
        for (int n = 0; n < all.Count; n++) if (all[n].Name == _monsterName) i = n;
        // Clamping stops at the ends: with 10 entries and 3 columns, pressing down at index 8
        // gives 11, clamped to 9. A move that stays on the same entry sends nothing.
        i = Mathf.Clamp(i + step, 0, all.Count - 1);
        if (all[i].Name != _monsterName) Send(MsgChoose, all[i].Name);
    }

    private static string BindName(InputAction a)
    {
        // Any exception from the binding lookup, including a null action, yields "?" so the text
        // still renders.
        try { return a.GetBindingDisplayString(); } catch { return "?"; }
    }

    // " (12.3s)" while waiting, "" once ready.
    private static string Cooldown(float readyAt)
    {
        float left = readyAt - Time.time;
        // The one-decimal format follows the current culture's decimal separator.
        return left > 0f ? " (" + left.ToString("0.0") + "s)" : "";
    }

    private int CountAliveHidersLocal()
    {
        // Live players whose view ID is in the Hider set, plus every live dummy.
        return AllPlayers().Count(p => _hiderViewIds.Contains(p.photonView.ViewID) && IsAlive(p)) + AliveDummies().Count;
    }

    private static void ShadowLabel(Rect r, string text, GUIStyle style)
    {
        // The text is drawn twice: first in black at 85% of the caller's alpha, offset 2 px down
        // and right, then normally. GUI.color is restored, so the caller's tint is kept.
        Color c = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, c.a * 0.85f);
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, style);
        GUI.color = c;
        GUI.Label(r, text, style);
    }

    // ----------------- the seeker's free item (outside the kit) -----------------

    private bool CanPickFreeItem => _roundFreeItem && RoundActive && Phase == Phase.Hiding
        && !_freeItemTaken &&
        (LocalHider(out _) || (Seeker != null && GameRefs.IsLocal(Seeker) && (!_roundClassic || (ClassicActive && _startWeaponTaken))));

    /// <summary>
    /// A free pick needs a free-item round, the hiding phase and no pick taken yet. A local Hider
    /// qualifies outright; the local Seeker qualifies in a non-classic round, and in a classic
    /// round only once classic play is active and the start weapon has been taken.
    /// </summary>
    private bool PickerAvailable => CanPickFreeItem || CanPickStartWeapon;

    /// <summary>
    /// Built on first use and reused only while non-empty, so if the dictionary is missing or
    /// yields nothing, the next call scans again. Sorted case-insensitively by display label rather
    /// than by key.
    /// </summary>
    private List<string> HunterExtraList()
    {
        if (_hunterExtraList != null && _hunterExtraList.Count > 0) return _hunterExtraList;
        _hunterExtraList = new List<string>();
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null) return _hunterExtraList;
        foreach (KeyValuePair<string, Item> kv in sm.itemDictionary)
            if (AllowedHunterExtra(kv.Value)) _hunterExtraList.Add(kv.Key);
        _hunterExtraList.Sort((a, b) => string.Compare(ItemLabel(a), ItemLabel(b), StringComparison.OrdinalIgnoreCase));
        return _hunterExtraList;
    }

    private List<string> MonsterItemList()
    {
        // Same caching as the other lists; building it also triggers the one-time role log.
        if (_monsterItemList != null && _monsterItemList.Count > 0) return _monsterItemList;
        _monsterItemList = new List<string>();
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null) return _monsterItemList;
        foreach (KeyValuePair<string, Item> kv in sm.itemDictionary)
            if (AllowedForMonster(kv.Value)) _monsterItemList.Add(kv.Key);
        _monsterItemList.Sort((a, b) => string.Compare(ItemLabel(a), ItemLabel(b), StringComparison.OrdinalIgnoreCase));
        LogItemRoles();
        return _monsterItemList;
    }

    private static void LogItemRoles()
    {
        // The static flag makes this log run at most once per process, and only once the
        // dictionary holds items; an empty dictionary leaves the flag unset so a later call can
        // log.
        if (_rolesLogged) return;
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null || sm.itemDictionary.Count == 0) return;
        _rolesLogged = true;
        StringBuilder sb = new StringBuilder("[Items] roles (item – type – role):\n");
        // Ordered by key so the log is stable. A null item is flagged first, then a disabled one,
        // then one with a missing or invalid prefab.
        foreach (KeyValuePair<string, Item> kv in sm.itemDictionary.OrderBy(k => k.Key))
        {
            Item it = kv.Value;
            string flags = it == null ? " (null)" :
                it.disabled ? " (disabled in the game)" :
                it.prefab == null || !it.prefab.IsValid() ? " (no prefab)" : "";
            sb.Append("  ").Append(kv.Key).Append(" – ")
              .Append(it != null ? it.itemType.ToString() : "?").Append(" – ")
              .Append(RoleOf(it)).Append(flags).Append('\n');
        }
        Plugin.Log.LogInfo(sb.ToString());
    }

    private List<string> StartWeaponList()
    {
        // Same lazy, empty-retrying cache, filtered by IsStartWeapon.
        if (_startWeaponList != null && _startWeaponList.Count > 0) return _startWeaponList;
        _startWeaponList = new List<string>();
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null) return _startWeaponList;
        foreach (KeyValuePair<string, Item> kv in sm.itemDictionary)
            if (IsStartWeapon(kv.Value)) _startWeaponList.Add(kv.Key);
        _startWeaponList.Sort((a, b) => string.Compare(ItemLabel(a), ItemLabel(b), StringComparison.OrdinalIgnoreCase));
        return _startWeaponList;
    }

    private void HarvestItemIcons()
    {
        // Throttled to one scan every 5 s of real time, which keeps running when the game's time
        // scale is changed.
        if (Time.realtimeSinceStartup < _iconScanAt) return;
        _iconScanAt = Time.realtimeSinceStartup + 5f;
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null) return;
        // Matches each scene item to its dictionary key by comparing item references, costing
        // scene objects × dictionary entries per scan.
        foreach (ItemAttributes ia in FindObjectsOfType<ItemAttributes>())
        {
            if (ia == null || ia.icon == null || ia.item == null) continue;
            foreach (KeyValuePair<string, Item> kv in sm.itemDictionary)
                if (kv.Value == ia.item) { _itemIcons[kv.Key] = ia.icon; break; }
        }
    }

    // Keyboard: shortcut toggles the picker
    private void FreeItemKeys()
    {
        HarvestItemIcons();
        // Closing the picker whenever no pick is possible keeps it from staying open after the
        // phase ends or a pick is used.
        if (!PickerAvailable) { _freePickOpen = false; return; }
        Keyboard k = Keyboard.current;
        if (k != null && k.iKey.wasPressedThisFrame && !GameRefs.IsTyping)
        {
            _freePickOpen = !_freePickOpen;
            if (_freePickOpen) _freePickSel = -1;
        }
    }

    private Sprite ItemIcon(string key)
    {
        // A cached icon is returned at once; a key that failed is not looked up again for 3 s.
        if (_itemIcons.TryGetValue(key, out Sprite s)) return s;
        if (_iconRetryAt.TryGetValue(key, out float retryAt) && Time.realtimeSinceStartup < retryAt) return null;
        _iconRetryAt[key] = Time.realtimeSinceStartup + 3f;
        s = null;
        string why = "";
        // Lookups are tried in order: the prefab reference, then Resources.Load by its path, then
        // ItemAttributes in the prefab including inactive children, then any matching item in the
        // scene.
        try
        {
            StatsManager sm = StatsManager.instance;
            Item it = null;
            if (sm != null && sm.itemDictionary != null) sm.itemDictionary.TryGetValue(key, out it);
            if (it == null) why = "item not found";
            else
            {
                GameObject pre = null;
                // Reading the prefab can throw; the error is noted and the Resources path is tried
                // next.
                try { pre = it.prefab?.Prefab; } catch (Exception e) { why += "prefab: " + e.Message + "; "; }
                if (pre == null && it.prefab != null && !string.IsNullOrEmpty(it.prefab.ResourcePath))
                    pre = Resources.Load<GameObject>(it.prefab.ResourcePath);
                ItemAttributes ia = pre != null ? pre.GetComponentInChildren<ItemAttributes>(true) : null;
                if (ia != null) s = ia.icon;
                if (s == null) why += (pre == null ? "no prefab; " : ia == null ? "no ItemAttributes; " : "icon empty on prefab; ");
                if (s == null)
                    foreach (ItemAttributes x in FindObjectsOfType<ItemAttributes>())
                        if (x != null && x.item == it && x.icon != null) { s = x.icon; break; }
                if (s == null) why += "none in scene";
            }
        }
        catch (Exception e) { why += e.Message; }
        // Only the first missing icon of the session is logged, with the reasons gathered in why.
        if (s == null && !_iconLogged)
        {
            _iconLogged = true;
            Plugin.Log.LogInfo("[Picker] no icon for '" + key + "': " + why);
        }
        if (s != null) _itemIcons[key] = s;
        return s;
    }

    /// <summary>
    /// Host check of one pick request. The player must be alive and be either the Seeker or a
    /// Hider. In a classic round the Seeker's first accepted request is the start weapon and later
    /// ones draw from the Hunter extras. A non-classic Seeker draws from the monster list, and a
    /// Hider from the Hider list.
    /// </summary>
    private void HostGiveFreeItem(int actor, string key)
    {
        if (!IsHost || !RoundActive || Phase != Phase.Hiding || !_roundFreeItem) return;
        PlayerAvatar p = AvatarOfActor(actor);
        if (p == null || !IsAlive(p)) return;
        bool isSeeker = (p == Seeker);
        if (!isSeeker && !_hiderViewIds.Contains(p.photonView.ViewID)) return;
        bool wantsWeapon = isSeeker && _roundClassic && !_hostStartWeaponGiven.Contains(actor);
        bool wantsHunter = isSeeker && _roundClassic;
        // the pocket pick (and a Hider's only pick) are once-per-round; the second Seeker pick is the weapon slot
        if (!wantsWeapon && !_hostFreeItemGiven.Add(actor)) { Plugin.Log.LogInfo("[FreeItem] " + NameOf(p) + " already took one"); return; }
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null || !sm.itemDictionary.TryGetValue(key, out Item it) ||
            !(wantsWeapon ? IsStartWeapon(it)
              : wantsHunter ? AllowedHunterExtra(it)
              : isSeeker ? AllowedForMonster(it)
              : AllowedFreeItemForHider(it)))
        { if (!wantsWeapon) _hostFreeItemGiven.Remove(actor); Plugin.Log.LogInfo("[FreeItem] '" + key + "' not allowed"); return; }
        // The weapon slot is marked only after the item passes its check.
        if (wantsWeapon) _hostStartWeaponGiven.Add(actor);
        // Spawns 1.2 m ahead on the horizontal plane and 1 m up. When the player looks straight up
        // or down the flattened forward is near zero, so world forward is used instead.
        Vector3 fwd = p.transform.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        GameObject go = SpawnPrefabAt(ItemLabel(key), it.prefab, PlayerPos(p) + fwd.normalized * 1.2f + Vector3.up * 1f, true);
        HostRegisterOwner(go, actor, key);
        Plugin.Log.LogInfo("[FreeItem] " + NameOf(p) + " gets '" + key + "'");
    }

    // ----------------- the free item, filtered per role -----------------

    // When unsure, let both sides have it.
    internal static ItemRole RoleOf(Item it)
    {
        // Checks run in order and the first match wins. An item without a valid prefab, or whose
        // combined name contains "scout", is None before its type is looked at.
        if (it == null || it.prefab == null || !it.prefab.IsValid()) return ItemRole.None;
        string nm = (it.itemName + " " + ((UnityEngine.Object)it).name).ToLowerInvariant();
        if (nm.Contains("scout")) return ItemRole.None;
        switch (it.itemType)
        {
            case SemiFunc.itemType.power_crystal:
            case SemiFunc.itemType.tracker:
            case SemiFunc.itemType.mine:
                return ItemRole.None;
            // Only carts named small or pocket are usable by both sides; other carts are None.
            case SemiFunc.itemType.cart: return nm.Contains("small") || nm.Contains("pocket") ? ItemRole.Both : ItemRole.None;
            case SemiFunc.itemType.melee: return ItemRole.Hunter;
            case SemiFunc.itemType.gun:
                // A gun named "tranq", "shockwave" or "pulse" goes to Hiders; every other gun goes
                // to the Hunter.
                return (nm.Contains("tranq") || nm.Contains("shockwave") || nm.Contains("pulse")) ? ItemRole.Hiders : ItemRole.Hunter;
            default: break;
        }
        // For other types the Hider words are tested first, so a name with both "shockwave" and
        // "explosive" is Hiders; names matching neither word set are Both.
        if (nm.Contains("stun") || nm.Contains("shockwave") || nm.Contains("pulse") || nm.Contains("leaf") || nm.Contains("blower"))
            return ItemRole.Hiders;
        if (nm.Contains("explosive") || nm.Contains("duct") || nm.Contains("human") || nm.Contains("trap") || nm.Contains("zap"))
            return ItemRole.Hunter;
        return ItemRole.Both;
    }

    private static bool Usable(Item it)
    {
        return it != null && !it.disabled && it.prefab != null && it.prefab.IsValid();
    }

    private static bool IsDefibrillator(Item it)
    {
        string nm = (it.itemName + " " + ((UnityEngine.Object)it).name).ToLowerInvariant();
        return nm.Contains("defib") || nm.Contains("revive");
    }

    private static bool IsGunOrMelee(Item it)
    {
        return it.itemType == SemiFunc.itemType.gun || it.itemType == SemiFunc.itemType.melee;
    }

    internal static bool AllowedFreeItemForHider(Item it)
    {
        if (!Usable(it)) return false;
        ItemRole r = RoleOf(it);
        return r == ItemRole.Hiders || r == ItemRole.Both;
    }

    internal static bool AllowedForMonster(Item it)
    {
        // Melee is always Hunter-role, so melee is never allowed; guns pass only when Hiders-role.
        // Non-weapon Hunter-role items, such as a name containing "trap", are allowed.
        if (!Usable(it) || IsDefibrillator(it)) return false;
        if (IsGunOrMelee(it) && RoleOf(it) == ItemRole.Hunter) return false;
        return RoleOf(it) != ItemRole.None;
    }

    internal static bool AllowedHunterExtra(Item it)
    {
        // Unlike the monster list, Hunter-role guns and melee pass here; only defibrillator or
        // revive items and None-role items are excluded.
        return Usable(it) && !IsDefibrillator(it) && RoleOf(it) != ItemRole.None;
    }

    // ----------------- banned weapons (melee, mines, guns) -----------------
    // They stay in the game, they just cannot be held.

    internal static bool IsBannedWeapon(Item item)
    {
        if (item == null) return false;
        string nm = (item.itemName + " " + ((UnityEngine.Object)item).name).ToLowerInvariant();
        // Melee and mines are banned whatever their name. Guns are banned unless named tranq or
        // pulse, so a shockwave gun is banned here even though RoleOf gives it to Hiders.
        switch (item.itemType)
        {
            case SemiFunc.itemType.melee: return true;
            case SemiFunc.itemType.mine: return true;
            case SemiFunc.itemType.gun:
                return !nm.Contains("tranq") && !nm.Contains("pulse");  // tranq and pulse pistol are Hider weapons
            default: return false;
        }
    }

    private bool IsBannedObject(PhysGrabObject o)
    {
        if (o == null) return false;
        int id = o.GetInstanceID();
        // Keyed by instance ID so the component search runs once per object; the result is looked
        // up on the object itself or else on a parent.
        if (_bannedCache.TryGetValue(id, out bool v)) return v;
        ItemAttributes ia = o.GetComponent<ItemAttributes>() ?? o.GetComponentInParent<ItemAttributes>();
        v = ia != null && IsBannedWeapon(ia.item);
        _bannedCache[id] = v;
        return v;
    }

    private void WeaponBanTick()
    {
        if (!RoundActive || !_roundBanWeapons) return;
        // The grabber is reached through Compat by type and member name, and ReleaseObject and
        // grabDisableTimer are set the same way.
        PhysGrabber g = Compat.Static("PhysGrabber", "instance") as PhysGrabber;
        if (g == null) return;
        PhysGrabObject o = g.grabbedPhysGrabObject;
        if (o == null || !IsBannedObject(o)) return;
        PhotonView view = o.GetComponent<PhotonView>();
        // -1 is passed when the object has no PhotonView. The 0.3 s grab lock keeps the item from
        // being grabbed again on the next frame.
        Compat.Call(g, "ReleaseObject", view != null ? view.ViewID : -1, 0.5f);
        Compat.Set(g, "grabDisableTimer", 0.3f);
        if (Time.time >= _banMsgAt)
        {
            // The banner and log are limited to once every 2 s, while the release itself happens
            // every tick.
            _banMsgAt = Time.time + 2f;
            Banner(L.WeaponBanned, new Color(1f, 0.4f, 0.3f), 1.5f);
            Plugin.Log.LogInfo("[Rules] banned weapon released: " + o.name);
        }
    }

    private List<string> FreeItemList()
    {
        // Hider list, with the same lazy, empty-retrying cache as the others.
        if (_freeItemList != null && _freeItemList.Count > 0) return _freeItemList;
        _freeItemList = new List<string>();
        StatsManager sm = StatsManager.instance;
        if (sm == null || sm.itemDictionary == null) return _freeItemList;
        foreach (KeyValuePair<string, Item> kv in sm.itemDictionary)
            if (AllowedFreeItemForHider(kv.Value)) _freeItemList.Add(kv.Key);
        _freeItemList.Sort((a, b) => string.Compare(ItemLabel(a), ItemLabel(b), StringComparison.OrdinalIgnoreCase));
        LogItemRoles();
        return _freeItemList;
    }

    // The game's internal key ("Item Stunbox") is not a name, the item carries a real one ("STUN CUBE").
    private static string ItemLabel(string key)
    {
        StatsManager sm = StatsManager.instance;
        if (sm != null && sm.itemDictionary != null && sm.itemDictionary.TryGetValue(key, out Item it) && it != null && !string.IsNullOrEmpty(it.itemName))
            return it.itemName;
        // Without an item name, every "Item " is stripped from the key, so "Item Stunbox" becomes
        // "Stunbox".
        return key.Replace("Item ", "");
    }
}
