using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>Finds/caches game objects by type (not by path strings).</summary>
    internal static class GameRefs
    {
        public static Camera MainCamera
        {
            get
            {
                // Compat.Get on a null target returns the fallback, so a missing singleton falls
                // through to the next source and finally to Camera.main.
                var cam = Compat.Get<Camera>(Compat.Static("CameraUtils", "Instance"), "MainCamera");
                if (cam != null) return cam;
                cam = Compat.Get<Camera>(Compat.Static("GameDirector", "instance"), "MainCamera");
                return cam != null ? cam : Camera.main;
            }
        }

        /// <summary>Root of the player's view: camera transform if available, otherwise the player controller's camera object.</summary>
        public static Transform ViewTransform(PlayerAvatar fallback)
        {
            var cam = MainCamera;
            if (cam != null) return cam.transform;
            // A null PlayerController.instance also yields null here.
            var camGo = Compat.Get<GameObject>(PlayerController.instance, "cameraGameObject");
            if (camGo != null) return camGo.transform;
            return fallback != null ? fallback.transform : null;
        }

        /// <summary>Local player: PlayerAvatar.instance, otherwise SemiFunc.PlayerAvatarLocal().</summary>
        public static PlayerAvatar LocalAvatar
        {
            get
            {
                if (PlayerAvatar.instance != null) return PlayerAvatar.instance;
                // Only reached when the static instance is unset. A failed call or a non-avatar
                // result gives null.
                return Compat.Call(typeof(SemiFunc), "PlayerAvatarLocal", out var r) ? r as PlayerAvatar : null;
            }
        }

        /// <summary>Is this avatar us? Covers the possibility that PlayerAvatar.isLocal is false.</summary>
        public static bool IsLocal(PlayerAvatar p)
        {
            if (p == null) return false;
            // isLocal is trusted when true. Otherwise the avatar is compared with the local
            // avatar.
            if (p.isLocal) return true;
            var me = LocalAvatar;
            return me != null && me == p;
        }

        /// <summary>Native chat is open → don't respond to movement keys.</summary>
        public static bool IsTyping
        {
            get
            {
                var cm = Compat.Static("ChatManager", "instance");
                if (cm == null) return false;
                var state = Compat.Get<object>(cm, "chatState");
                // Compared by name, so the chat state's type needn't be known at compile time. A
                // missing manager counts as not typing.
                return state != null && state.ToString() == "Active";
            }
        }
    }
}
