// Stand-in for Unity's player loop, Time and coroutines.
// EngineLoop.Step() runs one frame: input, time, pending Start, FixedUpdate (once a frame), rigidbody
// integration, Update, coroutines, LateUpdate, the cameras' render callbacks, OnGUI, end-of-frame coroutines, then the Destroy calls that are due.
// realtimeSinceStartup follows the simulated clock (unscaled) so runs are repeatable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float DeltaTime = 1f / 30f;
        public static int Frame;
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_msg = new Dictionary<(Type, string), MethodInfo>();

        // Messages are private or public instance methods found by name; lifecycle messages take no argument.
        static MethodInfo Msg(Type t, string name, bool withArg)
        {
            if (s_msg.TryGetValue((t, name + withArg), out var m)) return m;
            for (var x = t; m == null && x != null && x != typeof(MonoBehaviour); x = x.BaseType)
                foreach (var c in x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && !c.IsGenericMethodDefinition && (c.GetParameters().Length == 0 || (withArg && c.GetParameters().Length == 1)))
                    { m = c; if (c.GetParameters().Length == (withArg ? 1 : 0)) break; }
            return s_msg[(t, name + withArg)] = m;
        }

        internal static object Call(MonoBehaviour mb, string name, object arg = null, bool withArg = false)
        {
            var m = Msg(mb.GetType(), name, withArg);
            if (m == null) return null;
            try { return m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static void Each(MonoBehaviour[] mbs, string name)
        {
            foreach (var mb in mbs)
                if (!mb.m_destroyed && mb.m_started && mb.isActiveAndEnabled) Call(mb, name);
        }

        public static void Step()
        {
            InputSystem.InputSim.BeginFrame();
            Frame++;
            Time.Advance(DeltaTime);
            var mbs = s_behaviours.ToArray();
            foreach (var mb in mbs)
                if (!mb.m_destroyed && mb.m_awake && !mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    if (Call(mb, "Start") is IEnumerator e && mb.isActiveAndEnabled) mb.StartCoroutine(e);
                }
            // Inside FixedUpdate, Time.deltaTime reads the frame's delta here, whereas Unity
            // returns fixedDeltaTime during the fixed-step callbacks.
            Each(mbs, "FixedUpdate");
            Rigidbody.Integrate(Time.deltaTime);
            Each(mbs, "Update");
            StepCoroutines(false);
            Each(mbs, "LateUpdate");
            foreach (var cam in Object.FindObjectsOfType<Camera>())
                if (cam.isActiveAndEnabled) { Camera.onPreCull?.Invoke(cam); Camera.onPostRender?.Invoke(cam); }
            GuiRecorder.BeginFrame();
            // Unity calls OnGUI several times a frame, once per event such as layout and repaint;
            // this stub calls it once per frame.
            try { Each(mbs, "OnGUI"); }
            finally { GuiRecorder.EndFrame(); }
            StepCoroutines(true);
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_pendingDestroy.FindAll(p => p.at <= Time.time);
                if (due.Count == 0) break;
                s_pendingDestroy.RemoveAll(p => p.at <= Time.time);
                foreach (var p in due) if (p.obj) p.obj.DestroyNow();
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_owner.m_destroyed) { co.m_done = true; s_coroutines.Remove(co); continue; }
                if (co.m_endOfFrame != endOfFrame || (!endOfFrame && co.m_frame == Frame)) continue;
                if (co.m_waitUntil > Time.time || (co.m_waitFor != null && !co.m_waitFor.m_done)) continue;
                co.Advance();
                if (co.m_done) s_coroutines.Remove(co);
            }
        }

        public static void Run(float seconds)
        {
            int n = (int)Math.Ceiling(seconds / DeltaTime - 1e-3);
            for (int i = 0; i < n; i++) Step();
        }

        public static void Reset()
        {
            foreach (var go in GameObject.s_live.ToArray())
                if (!go.m_destroyed && go.transform.m_parent == null) go.DestroyNow();
            foreach (var o in Object.s_all.ToArray()) o.m_destroyed = true;
            Object.s_all.Clear(); GameObject.s_live.Clear(); s_behaviours.Clear(); s_coroutines.Clear(); s_pendingDestroy.Clear();
            Resources.s_assets.Clear();
            Physics.s_ignored.Clear(); Collider.s_colliders.Clear(); Rigidbody.s_bodies.Clear();
            Frame = 0;
            Time.Reset();
            InputSystem.InputSim.Reset();
            GuiRecorder.Reset();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done, m_endOfFrame;
        internal float m_waitUntil = float.NegativeInfinity;
        internal Coroutine m_waitFor;
        internal int m_frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_owner = owner; m_root = root; m_stack.Push(root); }
        internal void Stop() { m_done = true; }

        internal void Advance()
        {
            m_endOfFrame = false; m_waitFor = null; m_waitUntil = float.NegativeInfinity;
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; return; }
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (m_done) return;
                if (!moved) { m_stack.Pop(); continue; }
                m_frame = EngineLoop.Frame;
                switch (top.Current)
                {
                    case WaitForSeconds w: m_waitUntil = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: m_endOfFrame = true; return;
                    case Coroutine c: if (c.m_done) continue; m_waitFor = c; return;
                    case IEnumerator e: m_stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount => EngineLoop.Frame;
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
        internal static void Reset() { time = deltaTime = realtimeSinceStartup = 0; timeScale = 1f; }
    }
}
