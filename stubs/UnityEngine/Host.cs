// Stand-in for the Unity engine: Unity is not rebuilt; only what the SDK and its example host call.
// EngineHost is NOT Unity API: it is how a host program (the example, the tests) plays the engine's
// part and runs frames. Time follows the real clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        private const double FrameSeconds = 1.0 / 60.0;

        /// <summary>
        /// One frame: Time from the real clock; results of background work (web requests, video
        /// preparation); Start (pending) for every live, active and enabled behaviour in creation
        /// order, then Update; coroutines; LateUpdate; cameras in depth order (onPreRender,
        /// onPostRender); OnGUI; pending destroys. Behaviours added during a frame start on the next.
        /// </summary>
        public static void Frame()
        {
            if (Engine.InFrame) throw new InvalidOperationException("EngineHost.Frame cannot run inside a frame.");
            Engine.InFrame = true;
            try
            {
                Time.BeginFrame();
                Engine.DrainMainThread();
                Component[] snapshot = Engine.Components.ToArray();
                foreach (Component c in snapshot)
                {
                    if (c is MonoBehaviour mb && !mb.m_started && Runs(mb))
                    {
                        mb.m_started = true;
                        Engine.Send(mb, Msg.Start);
                    }
                }
                Broadcast(snapshot, Msg.Update);
                Engine.DrainMainThread();
                foreach (Coroutine co in Engine.Coroutines.ToArray())
                {
                    if (co.m_done) continue;
                    if (!Engine.IsLive(co.m_owner) || !co.m_owner.gameObject.activeInHierarchy) co.m_done = true;
                    else if (co.m_lastStepFrame != Time.frameCount && co.Ready) co.Step();
                }
                Engine.Coroutines.RemoveAll(co => co.m_done);
                Broadcast(snapshot, Msg.LateUpdate);
                foreach (Camera cam in Camera.allCameras)
                {
                    if (Engine.IsLive(cam) && cam.isActiveAndEnabled) Engine.Guard(cam.Render);
                }
                Broadcast(snapshot, Msg.OnGUI);
                Engine.ProcessPendingDestroys();
                Input.EndFrame();
                Engine.Components.RemoveAll(c => c.m_destroyed);
            }
            finally
            {
                Engine.InFrame = false;
            }
        }

        /// <summary>Runs frames for that many seconds of real time at about 60 frames a second.</summary>
        public static void Run(float seconds)
        {
            RunUntil(() => false, seconds);
        }

        /// <summary>Runs frames until the condition holds (true) or the timeout passes (false).</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            int frames = 0;
            while (true)
            {
                if (condition()) return true;
                if (clock.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Frame();
                frames++;
                double wait = Math.Min(frames * FrameSeconds, timeoutSeconds) - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait * 1000)); // whole milliseconds, never a busy loop
            }
        }

        /// <summary>
        /// Destroys every object (OnDisable and OnDestroy run) and clears the engine's static state
        /// (cameras, camera events, EventSystem.current, Input, coroutines) for a clean start.
        /// </summary>
        public static void Reset()
        {
            if (Engine.InFrame) throw new InvalidOperationException("EngineHost.Reset cannot run inside a frame.");
            Engine.InFrame = true;
            try
            {
                foreach (GameObject go in Engine.GameObjects.ToArray())
                {
                    if (!go.m_destroyed && go.transform.m_parent == null) Engine.DestroyNow(go);
                }
                Engine.ProcessPendingDestroys();
                foreach (GameObject go in Engine.GameObjects.ToArray()) Engine.DestroyNow(go);
                Engine.PendingDestroys.Clear();
                Engine.GameObjects.Clear();
                Engine.Components.Clear();
                Engine.Coroutines.Clear();
                Camera.ResetStatics();
                EventSystems.EventSystem.current = null;
                Input.Reset();
                Time.BeginFrame();
                Time.frameCount = 0;
            }
            finally
            {
                Engine.InFrame = false;
            }
        }

        private static bool Runs(Behaviour b)
        {
            return Engine.IsLive(b) && b.m_enableCalled && b.isActiveAndEnabled;
        }

        private static void Broadcast(IEnumerable<Component> components, Msg msg)
        {
            foreach (Component c in components)
            {
                if (!(c is Behaviour b) || !Runs(b)) continue;
                if (b is MonoBehaviour mb && !mb.m_started) continue;
                Engine.Send(b, msg);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_lastFrame;

        /// <summary>Seconds since the engine started, read at the start of the frame.</summary>
        public static float time { get; private set; }

        public static float unscaledTime { get { return time; } }

        /// <summary>Real seconds between the start of the previous frame and this one.</summary>
        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get { return deltaTime; } }

        public static int frameCount { get; internal set; }

        internal static double Realtime { get { return s_clock.Elapsed.TotalSeconds; } }

        internal static void BeginFrame()
        {
            double now = Realtime;
            deltaTime = (float)(now - s_lastFrame);
            s_lastFrame = now;
            time = (float)now;
            frameCount++;
        }
    }
}
