// Stand-in for the Unity engine: the input device. The host holds axes, keys, the mouse and fingers; the scripts read them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, Space = 32,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; internal set; }
        public Vector2 deltaPosition { get; internal set; }
        public TouchPhase phase { get; internal set; }
    }

    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static List<Vector2> lastFingers = new List<Vector2>();
        static Touch[] touches = new Touch[0];

        /// <summary>Host side: the fingers now on the screen, in order; read at the start of each frame.</summary>
        public static readonly List<Vector2> fingers = new List<Vector2>();

        public static Vector3 mousePosition { get; set; }

        /// <summary>Host side: holds an axis at a value (0 releases it).</summary>
        public static void SetAxis(string name, float value) => axes[name] = value;

        /// <summary>Host side: presses or releases a key or mouse button.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }

        internal static void Reset()
        {
            axes.Clear(); held.Clear(); down.Clear(); up.Clear(); fingers.Clear(); lastFingers.Clear();
            touches = new Touch[0];
            mousePosition = Vector3.zero;
        }

        internal static void BeginFrame()
        {
            var list = new List<Touch>();
            for (int i = 0; i < fingers.Count; i++)
            {
                bool isNew = i >= lastFingers.Count;
                Vector2 delta = isNew ? Vector2.zero : fingers[i] - lastFingers[i];
                var phase = isNew ? TouchPhase.Began : delta.magnitude > 0 ? TouchPhase.Moved : TouchPhase.Stationary;
                list.Add(new Touch { position = fingers[i], deltaPosition = delta, phase = phase });
            }
            for (int i = fingers.Count; i < lastFingers.Count; i++)
                list.Add(new Touch { position = lastFingers[i], phase = TouchPhase.Ended });
            touches = list.ToArray();
            lastFingers = fingers.ToList();
        }

        internal static void EndFrame() { down.Clear(); up.Clear(); }

        /// <summary>
        /// An axis never set gives 0 here, where Unity throws an ArgumentException for an axis not
        /// defined in its input settings; a set value also comes back exactly as given, with none
        /// of the smoothing Unity applies to keyboard axes.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
    }
}
