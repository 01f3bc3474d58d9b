// Stand-in for the Unity engine: the frame loop the host program drives, Time, Debug.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // Host-facing: Step() runs one frame, Reset() ends the world and zeroes time.
    public static partial class EngineLoop
    {
        internal static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Step()
        {
            var behaviours = Object.Live<MonoBehaviour>().ToList();
            foreach (var b in behaviours) if (b.live && !b.started && !b.destroyed) { b.started = true; b.Send("Start"); }
            Each(behaviours, "Update");
            foreach (var c in coroutines.ToList())
                if (c.Ready && c.owner && c.owner.gameObject.activeInHierarchy) c.Advance();
            coroutines.RemoveAll(c => c.done);
            Each(behaviours, "LateUpdate");
            IMGUI.Frame(() => Each(behaviours, "OnGUI"));
            var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) d.obj.DestroyNow();
            Input.EndFrame();
            Time.frameCount++;
        }

        static void Each(List<MonoBehaviour> list, string msg)
        {
            foreach (var b in list) if (b.live && b.started && !b.destroyed) b.Send(msg);
        }

        public static void Reset()
        {
            foreach (var go in Object.Live<GameObject>()) if (go.transform.parent == null) go.DestroyNow();
            foreach (var o in Object.Live<Object>()) o.DestroyNow();
            Object.all.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            Time.frameCount = 0;
            Random.InitState(0);
            Input.Reset();
        }
    }

    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Time here moves only by frames: each Step adds one, so time is frameCount/60 (frame 90
        /// gives 1.5) and deltaTime is always 1/60, whereas Unity's follow the real clock;
        /// realtimeSinceStartup equals time here, unlike Unity's.
        /// </summary>
        public static float deltaTime => 1f / 60f;
        public static float time => (float)(frameCount / 60.0);
        public static float realtimeSinceStartup => time;
    }

    public static partial class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception e) => System.Console.WriteLine("[Error  : Unity Log] " + e);
    }
}
