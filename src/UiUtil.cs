using UnityEngine;

namespace HideAndSeekMonster
{
    internal static class UiUtil
    {
        /// <summary>Opens a scroll view with a vertical bar only; the caller closes it with GUI.EndScrollView.</summary>
        public static Vector2 VScroll(Rect view, Vector2 scroll, Rect content)
            => GUI.BeginScrollView(view, scroll, content, false, true, GUIStyle.none, GUI.skin.verticalScrollbar);

        /// <summary>World point to GUI coordinates (origin top left); false behind the camera.</summary>
        public static bool WorldToGui(Camera cam, Vector3 world, out Vector2 gui)
        {
            Vector3 s = cam.WorldToScreenPoint(world);
            gui = new Vector2(s.x, Screen.height - s.y);
            return s.z > 0f;
        }
    }
}
