// Stand-in for Unity's UnityEngine (not the real engine): the frame loop (Frames is the stand-in's own,
// not Unity API), Time, Input with the keys the example and the tests set, Debug and Random.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>The stand-in's frame loop: the example and the tests run frames of a given length.</summary>
    public static class Frames
    {
        public const float DefaultStep = 1f / 50f;
        static bool s_inFrame;

        /// <summary>One frame: Start (not yet started), FixedUpdate, the animators' triggers, Update, the animators' pose, LateUpdate,
        /// then the Destroy queue.</summary>
        public static void Step(float dt = DefaultStep)
        {
            if (s_inFrame) { Debug.LogError("Frames.Step called inside a frame."); return; }
            s_inFrame = true;
            try
            {
                Time.Begin(dt);
                Input.Begin();
                var all = MonoBehaviour.s_all.ToArray();
                foreach (var b in all) if (b.m_live && !b.m_started) { b.m_started = true; b.Send(MonoBehaviour.StartMsg); }
                foreach (var b in all) if (b.m_live && b.m_started) b.Send(MonoBehaviour.FixedUpdateMsg);
                Animator.s_all.RemoveAll(a => a.m_destroyed);
                foreach (var a in Animator.s_all.ToArray()) if (a.isActiveAndEnabled) a.StartTriggered();
                foreach (var b in all) if (b.m_live && b.m_started) b.Send(MonoBehaviour.UpdateMsg);
                foreach (var a in Animator.s_all.ToArray()) a.WritePose();
                foreach (var b in all) if (b.m_live && b.m_started) b.Send(MonoBehaviour.LateUpdateMsg);
                Object.FlushDestroyed();
                MonoBehaviour.s_all.RemoveAll(b => b.m_destroyed);
            }
            finally { s_inFrame = false; }
        }

        public static void Run(int count, float dt = DefaultStep) { for (int i = 0; i < count; i++) Step(dt); }
        public static void RunSeconds(float seconds, float dt = DefaultStep) => Run((int)System.Math.Ceiling(seconds / dt - 1e-4), dt);

        /// <summary>The key is down (and held) during the next frame only.</summary>
        public static void Press(KeyCode key) => Input.s_pressed.Add(key);
        /// <summary>The key is held from the next frame on, until released with false.</summary>
        public static void Hold(KeyCode key, bool held) { if (held) Input.s_held.Add(key); else Input.s_held.Remove(key); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = Frames.DefaultStep;
        public static int frameCount { get; private set; }

        /// <summary>
        /// In this stub fixedDeltaTime is overwritten with each frame's length and FixedUpdate runs
        /// once per frame, while Unity keeps fixedDeltaTime as its own setting (0.02 by default)
        /// and runs FixedUpdate as many times as that step fits into the elapsed time.
        /// </summary>
        internal static void Begin(float dt) { frameCount++; deltaTime = fixedDeltaTime = dt; time += dt; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_pressed = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_now = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        internal static void Begin()
        {
            var before = s_now;
            s_now = new HashSet<KeyCode>(s_held);
            s_now.UnionWith(s_pressed);
            s_down = new HashSet<KeyCode>(s_now);
            s_down.ExceptWith(before);
            s_down.UnionWith(s_pressed);
            s_up = before;
            s_up.ExceptWith(s_now);
            s_pressed.Clear();
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug line, also the exceptions a message threw (the frame loop goes on, as Unity does).</summary>
        public static event LogCallback logMessageReceived;

        internal static void Emit(string text, string trace, LogType type)
        {
            System.Console.WriteLine(text);
            logMessageReceived?.Invoke(text, trace, type);
        }
    }

    /// <summary>Prints to standard output.</summary>
    public static class Debug
    {
        /// <summary>
        /// In this stub logMessageReceived gets an empty stack trace for an error, while Unity
        /// passes the caller's trace.
        /// </summary>
        public static void LogError(object message) => Application.Emit(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(System.Exception exception) =>
            Application.Emit($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);
    }

    /// <summary>Xorshift128 generator, seedable with InitState; its state can be saved and restored.</summary>
    public static class Random
    {
        [System.Serializable]
        public struct State { public int s0, s1, s2, s3; }

        static State s_state = Seeded(System.Environment.TickCount);

        public static State state { get => s_state; set => s_state = value; }
        public static void InitState(int seed) => s_state = Seeded(seed);

        static State Seeded(int seed)
        {
            var s = new State { s0 = seed };
            s.s1 = unchecked(s.s0 * 1812433253 + 1);
            s.s2 = unchecked(s.s1 * 1812433253 + 1);
            s.s3 = unchecked(s.s2 * 1812433253 + 1);
            return s;
        }

        static uint Next()
        {
            uint t = (uint)s_state.s0, w = (uint)s_state.s3;
            t ^= t << 11;
            t ^= t >> 8;
            uint r = w ^ (w >> 19) ^ t;
            s_state.s0 = s_state.s1; s_state.s1 = s_state.s2; s_state.s2 = s_state.s3; s_state.s3 = (int)r;
            return r;
        }

        /// <summary>0 to 1, both included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        /// <summary>min included, max excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            return span > 0 ? (int)(minInclusive + Next() % span) : (int)(minInclusive - Next() % -span);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    static class Fmt
    {
        internal static string F(float v, string f) => v.ToString(f, CultureInfo.InvariantCulture);
    }
}
