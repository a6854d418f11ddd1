// Stand-in for the engine's runtime services: the game clock (advanced only by
// StandInEngine.Frame), logging, application and device settings, physics components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        private static double s_time, s_realtime;
        private static float s_delta;
        private static int s_frames;
        internal static bool InFixed;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        /// <summary>
        /// timeScale is stored but never applied in this stub, so deltaTime and time move by the
        /// full frame step; Unity multiplies both by timeScale, and only the unscaled values ignore
        /// it.
        /// </summary>
        public static float deltaTime => InFixed ? fixedDeltaTime : s_delta;
        public static float fixedDeltaTime { get; set; } = StandInEngine.FixedStep;
        public static float fixedTime => (float)s_time;
        public static float unscaledTime => (float)s_time;
        public static float unscaledDeltaTime => s_delta;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static double realtimeSinceStartupAsDouble => s_realtime;
        public static int frameCount => s_frames;

        internal static void Advance(float dt)
        {
            s_delta = dt;
            s_time += dt;
            s_realtime += dt;
            s_frames++;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Every line also goes here, so a host or a test can read what was logged.
        public static event Action<LogType, string> LogMessageReceived;
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            LogMessageReceived?.Invoke(type, text);
            if (Application.LogToConsole) Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
        }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isBatchMode => StandInEngine.Headless;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.0.0";
        // Whether Debug lines are also printed to standard output.
        public static bool LogToConsole { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            StandInEngine.Headless ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan;
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public struct Resolution
    {
        public int width, height, refreshRate;
    }

    public static class Screen
    {
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static int width => currentResolution.width;
        public static int height => currentResolution.height;
    }

    public sealed class Sprite : Object { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) { transform.position = p; }
        public void MoveRotation(Quaternion r) { transform.rotation = r; }
        /// <summary>
        /// The force changes velocity at once by force / mass, which is how Unity treats an
        /// impulse; Unity's default ForceMode.Force also multiplies by the fixed time step, so a
        /// force of 10 on mass 1 adds 10 here but 0.2 at a 0.02 s step.
        /// </summary>
        public void AddForce(Vector3 force) { if (!isKinematic) velocity += force / mass; }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        // Size of the box the collider spans, centred on its transform.
        public Vector3 size = Vector3.one;
        public Vector3 center;
        public Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.localScale));
    }

    public sealed class BoxCollider : Collider { }

    public static class Physics
    {
        // Transforms are the only physics state here, so there is nothing to push to an engine.
        public static void SyncTransforms() { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // The managed heap in use, as the engine's profiler reports it.
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalAllocatedBytes(false);
    }
}

namespace Unity.Profiling
{
    // Profiler markers name regions for the engine's profiler; with no profiler attached a scope
    // only counts how often it was opened.
    public struct ProfilerMarker
    {
        private readonly string m_name;
        public ProfilerMarker(string name) { m_name = name; }
        public string Name => m_name;
        public AutoScope Auto() => new AutoScope(m_name);
        public void Begin() { }
        public void End() { }

        public struct AutoScope : IDisposable
        {
            private static readonly Dictionary<string, long> s_opened = new Dictionary<string, long>();
            public AutoScope(string name)
            {
                if (name == null) return;
                lock (s_opened) s_opened[name] = s_opened.TryGetValue(name, out long n) ? n + 1 : 1;
            }
            public void Dispose() { }
            public static long Opened(string name) { lock (s_opened) return s_opened.TryGetValue(name, out long n) ? n : 0; }
        }
    }
}
