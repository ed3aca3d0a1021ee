/*
 * Stand-in for the Unity engine's player loop, clock and keyboard. A host advances the world one
 * frame at a time with HostLoop.Frame(deltaTime): it sets Time, sends Start once to new behaviours,
 * then Update, steps coroutines, sends OnCollisionStay to both objects of every pair of touching
 * colliders, then LateUpdate and OnGUI. Inactive objects and disabled behaviours get no messages.
 * Input reads the keys a host holds for the frame; Screen is 1920x1080.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class HostLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Exceptions thrown by messages and coroutines; like Unity, the loop logs them and goes on.
        /// </summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();

            foreach (MonoBehaviour b in Running())
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }

            Broadcast("Update");
            foreach (MonoBehaviour b in Running())
            {
                if (b && b.gameObject.activeInHierarchy)
                {
                    b.StepCoroutines();
                }
            }

            Physics.ContactPass();
            Broadcast("LateUpdate");
            GUI.BeginPass();
            Broadcast("OnGUI");
            GUI.EndPass();
        }

        private static List<MonoBehaviour> Running()
        {
            return GameObject.Live.ToArray()
                .Where(go => go && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>().ToArray())
                .ToList();
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Running())
            {
                if (b && b.started && b.isActiveAndEnabled)
                {
                    Send(b, message);
                }
            }
        }

        internal static void Send(Component target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Length);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException);
            }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine(e);
        }

        private static MethodInfo Find(Type type, string message, int argCount)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argCount);
            }

            Messages[(type, message)] = found;
            return found;
        }
    }

    public static class Time
    {
        private static float delta;
        private static float now;
        private static float unscaledNow;
        private static int frames;

        public static float deltaTime => delta;

        public static float time => now;

        public static float unscaledTime => unscaledNow;

        public static int frameCount => frames;

        internal static void Advance(float deltaTime)
        {
            delta = deltaTime;
            now += deltaTime;
            unscaledNow += deltaTime;
            frames++;
        }
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public static class Input
    {
        private static HashSet<KeyCode> next = new HashSet<KeyCode>();
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> previous = new HashSet<KeyCode>();

        /// <summary>
        /// For hosts: the keys held from the next frame on, until changed.
        /// </summary>
        public static void SetHeld(params KeyCode[] keys)
        {
            next = new HashSet<KeyCode>(keys);
        }

        internal static void BeginFrame()
        {
            previous = held;
            held = new HashSet<KeyCode>(next);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);

        public static bool anyKeyDown => held.Any(k => !previous.Contains(k));
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        PageUp = 280,
        PageDown = 281,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306
    }
}
