// Stand-in for the Unity engine's player loop, time, input, screen and log, written from this
// plug-in's calls; not the real engine. Engine is the stand-in's own driver: the example and the
// tests run frames with it, press keys and read what happened.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Runs the frames of the stand-in engine: Start, FixedUpdate, Update, Invoke timers,
    /// LateUpdate, the OnGUI passes, then the destruction queue.
    /// </summary>
    public static class Engine
    {
        /// <summary>Game seconds per frame.</summary>
        public static float FrameSeconds = 0.05f;
        /// <summary>Set by Application.Quit.</summary>
        public static int? ExitCode { get; internal set; }
        /// <summary>Exceptions that escaped a component's message, as the engine logs them.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void Frame()
        {
            // Every frame advances a fixed FrameSeconds here, whereas Unity measures each frame's
            // real duration.
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            foreach (var c in Scene.Running())
                if (c && Scene.started.Add(c)) Scene.Message(c, "Start");
            // FixedUpdate runs exactly once per frame in this stub; Unity runs it zero or more
            // times per frame to keep its fixed timestep.
            Send("FixedUpdate");
            Send("Update");
            RunTimers();
            Send("LateUpdate");
            foreach (var pass in ImguiHost.Passes())
            {
                ImguiHost.Begin(pass);
                foreach (var c in Scene.Running()) if (c) Scene.Message(c, "OnGUI");
                ImguiHost.End(pass);
            }
            Scene.EndOfFrame();
            Input.EndFrame();
        }

        public static void Frames(int count) { for (int i = 0; i < count && ExitCode == null; i++) Frame(); }

        /// <summary>Runs the frames that make up the given seconds (a whole number of frames).</summary>
        public static void Seconds(float seconds) => Frames((int)Math.Round(seconds / FrameSeconds));

        /// <summary>Runs frames until Application.Quit or the frame limit; returns the exit code (-1 at the limit).</summary>
        public static int Run(int maxFrames = int.MaxValue)
        {
            for (int i = 0; i < maxFrames && ExitCode == null; i++) Frame();
            return ExitCode ?? -1;
        }

        /// <summary>Presses a key for the next frame: down and held, released after it.</summary>
        public static void Press(KeyCode key) => Input.pressed.Add(key);
        public static void Hold(KeyCode key) { Input.held.Add(key); Input.down.Add(key); }
        public static void Release(KeyCode key) => Input.held.Remove(key);
        public static Vector3 MousePosition { get => Input.mousePosition; set => Input.mousePosition = value; }

        /// <summary>Empties the scene and the input, and forgets a quit: each test starts afresh.</summary>
        public static void Reset()
        {
            Scene.Clear();
            Input.Clear();
            ExitCode = null;
            Exceptions.Clear();
            Application.Reset();
            ImguiHost.Reset();
        }

        static void Send(string message)
        {
            foreach (var c in Scene.Running()) if (c) Scene.Message(c, message);
        }

        static void RunTimers()
        {
            foreach (var c in Scene.Running())
            {
                if (!(c is MonoBehaviour mb) || mb.timers.Count == 0) continue;
                foreach (var t in mb.timers.ToArray())
                {
                    if (t.Due > Time.time || !mb) continue;
                    if (t.Repeat >= 0f) t.Due = Time.time + Math.Max(t.Repeat, 0.0001f); else mb.timers.Remove(t);
                    Scene.Message(mb, t.Method);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Returns the frame's scaled delta in this stub, unlike Unity, where fixedDeltaTime is a
        /// separate, settable interval.
        /// </summary>
        public static float fixedDeltaTime => deltaTime;
        /// <summary>
        /// Counts the stepped unscaled seconds rather than wall-clock time, as Unity does.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds; unscaledTime += seconds;
            deltaTime = seconds * timeScale; time += deltaTime;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Always false in this stub, unlike Unity, which gives true in a batch-mode run.
        /// </summary>
        public static bool isBatchMode => false;
        public static bool runInBackground { get; set; }
        public static event Action quitting;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (Engine.ExitCode != null) return;
            Engine.ExitCode = exitCode;
            quitting?.Invoke();
        }
        internal static void Reset() => quitting = null;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void BeginFrame()
        {
            foreach (var k in releaseNext) held.Remove(k);
            releaseNext.Clear();
            foreach (var k in pressed) { held.Add(k); down.Add(k); releaseNext.Add(k); }
            pressed.Clear();
        }
        internal static void EndFrame() => down.Clear();
        internal static void Clear() { held.Clear(); down.Clear(); pressed.Clear(); releaseNext.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// Does nothing in this stub; Unity changes the cursor image.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless a run sets it; Unity reports the actual window size and has
        /// no setters.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>The stand-in has a screen, so client-only modules install.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogException(Exception e)
        {
            Engine.Exceptions.Add(e);
            System.Console.Error.WriteLine(e);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
