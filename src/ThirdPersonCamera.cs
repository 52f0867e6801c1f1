using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>
    /// The monster's third-person view. While Active, the main camera is moved back by Distance
    /// and up by Height behind the view just before it renders, and put back right after: the
    /// rest of the frame it is at the eyes, which is why callers add LastOffset themselves when
    /// they need the view actually shown.
    /// </summary>
    internal static class ThirdPersonCamera
    {
        public static bool Active;
        public static float Distance = 3.2f;
        public static float Height = 0.7f;
        // world offset last applied to the main camera
        public static Vector3 LastOffset;
        public static int AppliedFrame = -100;
        public static int CamerasMoved;

        // applied this frame, or in the last one when asked before this frame's render
        public static bool Working => Active && (AppliedFrame == Time.frameCount || AppliedFrame == Time.frameCount - 1);

        public static string MainCameraName
        {
            get { var cam = GameRefs.MainCamera; return cam != null ? cam.name : "none"; }
        }

        public static int GameCameraCount => Object.FindObjectsOfType<Camera>().Length;

        // the camera moved for the render in progress
        private static Camera _moved;
        private static bool _hooked;

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Camera.onPreCull += Apply;
            Camera.onPostRender += PutBack;
        }

        public static void RestoreAll()
        {
            Active = false;
            PutBack(_moved);
        }

        private static void Apply(Camera cam)
        {
            if (cam != GameRefs.MainCamera) return;
            CamerasMoved = 0;
            if (!Active) return;
            LastOffset = -cam.transform.forward * Distance + Vector3.up * Height;
            cam.transform.position += LastOffset;
            _moved = cam;
            CamerasMoved = 1;
            AppliedFrame = Time.frameCount;
        }

        private static void PutBack(Camera cam)
        {
            if (_moved == null || cam != _moved) return;
            _moved.transform.position -= LastOffset;
            _moved = null;
        }
    }
}
