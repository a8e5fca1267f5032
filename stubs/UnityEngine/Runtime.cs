// Stand-in for Unity's Application, Time, Debug and SystemInfo, and the host's frame loop that the
// engine runs itself (Start, Update, LateUpdate, rendering, deferred destroys).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        /// <summary>Set by the host while the game runs.</summary>
        public static bool isPlaying { get; set; }
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return RuntimePlatform.LinuxPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.WindowsPlayer;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get { return time; } }
    }

    public static class SystemInfo
    {
        public static bool supports3DTextures { get { return true; } }
        public static bool SupportsTextureFormat(TextureFormat format) { return true; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("WARNING: " + message); }
        public static void LogError(object message) { Console.WriteLine("ERROR: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("EXCEPTION: " + exception); }
    }

    /// <summary>Stand-in only: the host's side of the player loop.</summary>
    public static class PlayerLoop
    {
        /// <summary>
        /// One frame: Start then Update and LateUpdate of active behaviours in execution order,
        /// render each enabled camera, then deferred destroys; then the frame count and clock move on.
        /// </summary>
        public static void RunFrame()
        {
            var behaviours = new List<MonoBehaviour>(MonoBehaviour.live);
            // A stable sort keeps creation order between equal execution orders.
            var ordered = new List<KeyValuePair<int, MonoBehaviour>>();
            for (int i = 0; i < behaviours.Count; i++) ordered.Add(new KeyValuePair<int, MonoBehaviour>(i, behaviours[i]));
            ordered.Sort((a, b) => a.Value.order != b.Value.order ? a.Value.order.CompareTo(b.Value.order) : a.Key.CompareTo(b.Key));
            foreach (var pair in ordered)
                if (pair.Value.isActiveAndEnabled && !pair.Value.started) { pair.Value.started = true; pair.Value.Send("Start"); }
            foreach (var pair in ordered) if (pair.Value.isActiveAndEnabled && pair.Value.started) pair.Value.Send("Update");
            foreach (var pair in ordered) if (pair.Value.isActiveAndEnabled && pair.Value.started) pair.Value.Send("LateUpdate");
            foreach (Camera camera in Camera.allCameras) camera.Render();
            Object.FlushDestroyed();
            Time.frameCount++;
            Time.time += Time.deltaTime;
        }
    }
}
