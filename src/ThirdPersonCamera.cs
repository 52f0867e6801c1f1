using System.Collections;
using UnityEngine;

namespace HideAndSeekMonster
{
    /// <summary>
    /// The monster's third-person view. While Active, the main camera is moved back by Distance
    /// and up by Height behind the view in LateUpdate, so the frame is drawn from there, and put
    /// back at the end of the frame: during Update the camera is at the eyes again, which is why
    /// callers add LastOffset themselves when they need the view actually shown.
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

        // applied this frame, or in the last one when asked before this frame's LateUpdate
        public static bool Working => Active && (AppliedFrame == Time.frameCount || AppliedFrame == Time.frameCount - 1);

        public static string MainCameraName
        {
            get { var cam = GameRefs.MainCamera; return cam != null ? cam.name : "none"; }
        }

        public static int GameCameraCount => Object.FindObjectsOfType<Camera>().Length;

        // the camera moved this frame and the position it was left at
        private static Camera _moved;
        private static Vector3 _movedTo;
        private static GameObject _host;

        public static void Hook()
        {
            if (_host != null) return;
            _host = new GameObject("HNS_ThirdPersonCamera");
            Object.DontDestroyOnLoad(_host);
            _host.hideFlags = HideFlags.HideAndDontSave;
            _host.AddComponent<Driver>();
        }

        public static void RestoreAll()
        {
            Active = false;
            PutBack();
        }

        private static void Apply()
        {
            PutBack();
            CamerasMoved = 0;
            var cam = GameRefs.MainCamera;
            if (!Active || cam == null) return;
            var t = cam.transform;
            LastOffset = -t.forward * Distance + Vector3.up * Height;
            t.position += LastOffset;
            _moved = cam; _movedTo = t.position;
            CamerasMoved = 1;
            AppliedFrame = Time.frameCount;
        }

        // A camera the game has placed anew since keeps its place.
        private static void PutBack()
        {
            if (_moved != null && (_moved.transform.position - _movedTo).sqrMagnitude < 1e-6f)
                _moved.transform.position -= LastOffset;
            _moved = null;
        }

        private class Driver : MonoBehaviour
        {
            private void LateUpdate() => Apply();

            private IEnumerator Start()
            {
                var endOfFrame = new WaitForEndOfFrame();
                while (true) { yield return endOfFrame; PutBack(); }
            }
        }
    }
}
