// Stand-in for the game's helper functions (SemiFunc), its input layer (InputKey, InputManager) and small singletons (chat, cursor, camera).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public static class SemiFunc
{
    public enum itemType
    {
        drone = 0, orb = 1, cart = 2, item_upgrade = 3, player_upgrade = 4, power_crystal = 5,
        grenade = 6, melee = 7, healthPack = 8, gun = 9, tracker = 10, mine = 11, pocket_cart = 12, tool = 15
    }

    public enum emojiIcon
    {
        None, item_melee_sword, item_melee_frying_pan, item_gun_handgun, item_gun_tranq, item_gun_pulse,
        item_grenade_explosive, grenade_stun, item_mine_explosive, item_health_pack_S, item_valuable_tracker
    }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    // Live avatars in join order (the local one first).
    public static List<PlayerAvatar> PlayerGetAll() => PlayerAvatar.all.Where(p => p != null).ToList();

    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : null;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.all.FirstOrDefault(p => p != null && p.isLocal);

    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;
    static bool CurrentIs(string name) => Current != null && Current.name == name;

    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);
    public static bool RunIsShop() => CurrentIs(RunManager.Shop);
    public static bool RunIsLobby() => CurrentIs(RunManager.Lobby);
    public static bool RunIsLobbyMenu() => CurrentIs(RunManager.LobbyMenu);
    public static bool MenuLevel() => CurrentIs(RunManager.MainMenu) || CurrentIs(RunManager.LobbyMenu);
    public static bool IsMainMenu() => CurrentIs(RunManager.MainMenu);
    public static bool RunIsArena() => CurrentIs(RunManager.Arena);
    public static int MoonLevel() => RunManager.instance != null ? RunManager.instance.moonLevel : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.KeyHold(key);

    public static List<LevelPoint> LevelPointsGetInStartRoom() =>
        Object.FindObjectsOfType<LevelPoint>().Where(p => p.inStartRoom).ToList();
}

public enum InputKey { Jump, Crouch, MapTool }

// Reads the game's keys from the keyboard; movement can be switched off for a while.
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    internal float disableMovementTimer;

    void Awake() => instance = this;
    void Update() { if (disableMovementTimer > 0f) disableMovementTimer -= Time.deltaTime; }

    public void DisableMovement(float time = 0.1f) => disableMovementTimer = Mathf.Max(disableMovementTimer, time);

    static KeyControl Control(InputKey key)
    {
        var kb = Keyboard.current;
        if (kb == null) return null;
        switch (key)
        {
            case InputKey.Jump: return kb[Key.Space];
            case InputKey.Crouch: return kb[Key.LeftCtrl];
            default: return kb[Key.Tab];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) => Control(key)?.wasPressedThisFrame ?? false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => Control(key)?.isPressed ?? false;
}

public class ChatManager : MonoBehaviour
{
    public enum ChatState { Inactive, Active }
    public static ChatManager instance;
    public ChatState chatState;
    void Awake() => instance = this;
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    internal float unlockTimer;
    void Awake() => instance = this;

    public void Unlock(float _time)
    {
        unlockTimer = Mathf.Max(unlockTimer, _time);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    void Update()
    {
        if (unlockTimer <= 0f) return;
        unlockTimer -= Time.deltaTime;
        if (unlockTimer <= 0f) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;
    void Awake() => Instance = this;
}
