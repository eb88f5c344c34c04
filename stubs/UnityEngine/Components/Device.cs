// Stand-in for the Unity engine (UnityEngine): plain replacement so the game's code runs; not Unity's code.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    // Input is state that the player or a test sets; nothing is pressed by default.
    // A press or release made while frame N runs, or between frame N and N+1, shows as
    // Down/Up during frame N+1 (Time.frameCount), the way Unity samples input at the start of a frame.
    public static class Input
    {
        sealed class Switch { public bool held; public int downFrame = int.MinValue, upFrame = int.MinValue; }

        static readonly Dictionary<int, Switch> s_Keys = new Dictionary<int, Switch>();
        static readonly Dictionary<string, Switch> s_Buttons = new Dictionary<string, Switch>();
        static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        static Touch[] s_Touches = new Touch[0];
        static string[] s_Joysticks = new string[0];

        static int Now { get { return Time.frameCount; } }

        static void Set(Switch s, bool down)
        {
            if (s.held == down) return;
            s.held = down;
            if (down) s.downFrame = Now; else s.upFrame = Now;
        }
        static bool Held(Switch s) { return s != null && (s.held || s.downFrame + 1 == Now); }
        static bool Down(Switch s) { return s != null && s.downFrame + 1 == Now; }
        static bool Up(Switch s) { return s != null && s.upFrame + 1 == Now; }
        static Switch Key(int code, bool create)
        {
            Switch s;
            if (!s_Keys.TryGetValue(code, out s) && create) s_Keys[code] = s = new Switch();
            return s;
        }
        static Switch Button(string name, bool create)
        {
            Switch s;
            if (!s_Buttons.TryGetValue(name ?? "", out s) && create) s_Buttons[name ?? ""] = s = new Switch();
            return s;
        }

        // ---- setters for the player and tests
        public static void SetKey(KeyCode key, bool down) { Set(Key((int)key, true), down); }
        public static void SetMouseButton(int button, bool down) { SetKey(KeyCode.Mouse0 + button, down); }
        public static void SetTouches(params Touch[] touches) { s_Touches = (Touch[])(touches ?? new Touch[0]).Clone(); }
        public static void ResetAll()
        {
            s_Keys.Clear(); s_Buttons.Clear(); s_Axes.Clear();
            s_Touches = new Touch[0]; s_Joysticks = new string[0];
            mousePosition = Vector3.zero; mouseScrollDelta = Vector2.zero; acceleration = Vector3.zero;
        }

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static Vector3 acceleration { get; set; }

        // ---- queries
        public static bool GetKey(KeyCode key) { return Held(Key((int)key, false)); }
        public static bool GetKeyDown(KeyCode key) { return Down(Key((int)key, false)); }
        public static bool GetKeyUp(KeyCode key) { return Up(Key((int)key, false)); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        /// <summary>
        /// A button name that was never set gives false here, whereas Unity throws an
        /// ArgumentException for a button not set up in the Input Manager; GetAxisRaw likewise
        /// gives 0 for an unknown axis.
        /// </summary>
        public static bool GetButton(string buttonName) { return Held(Button(buttonName, false)); }
        public static bool GetButtonDown(string buttonName) { return Down(Button(buttonName, false)); }
        public static bool GetButtonUp(string buttonName) { return Up(Button(buttonName, false)); }
        /// <summary>
        /// Returns the raw value with no smoothing, unlike Unity, where GetAxis eases keyboard and
        /// joystick axes toward their target over time.
        /// </summary>
        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }
        public static float GetAxisRaw(string axisName) { float v; return s_Axes.TryGetValue(axisName ?? "", out v) ? v : 0f; }
        public static string[] GetJoystickNames() { return (string[])s_Joysticks.Clone(); }

        public static bool anyKey { get { foreach (var s in s_Keys.Values) if (Held(s)) return true; return false; } }
        public static bool anyKeyDown { get { foreach (var s in s_Keys.Values) if (Down(s)) return true; return false; } }

        public static int touchCount { get { return s_Touches.Length; } }
        public static Touch GetTouch(int index) { return s_Touches[index]; }
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    // An opened keyboard keeps its text; a test or the player closes it (done/active).
    public sealed class TouchScreenKeyboard
    {
        static TouchScreenKeyboard s_Open;

        TouchScreenKeyboard(string text) { this.text = text ?? ""; }

        public static bool visible { get { return s_Open != null && s_Open.active; } }

        public static TouchScreenKeyboard Open(string text)
        {
            s_Open = new TouchScreenKeyboard(text) { active = true };
            return s_Open;
        }

        public string text { get; set; }
        public bool done { get; set; }
        public bool wasCanceled { get; set; }
        public bool active
        {
            get { return m_Active; }
            set { m_Active = value; if (!value && !wasCanceled) done = true; }
        }
        bool m_Active;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1280 by 720 and has no setter, unlike Unity, which reports the
        /// real display or window size; Camera.pixelRect reads these values when no target texture
        /// is set.
        /// </summary>
        static int s_Width = 1280, s_Height = 720;
        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }
        public static float dpi { get; set; } = 320f;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public enum NPOTSupport { None = 0, Restricted = 1, Full = 2 }

    // A fixed, plausible phone; the identifier is stable for the machine.
    public static class SystemInfo
    {
        /// <summary>
        /// Every value here is fixed and settable, unlike Unity, whose SystemInfo reports the real
        /// device and is read-only; the identifier is an MD5 hex string of the machine and user
        /// names, so it repeats across runs on one machine.
        /// </summary>
        public static string deviceUniqueIdentifier { get; set; } = MakeId();
        public static string deviceModel { get; set; } = "Stand-in Android Phone";
        public static string operatingSystem { get; set; } = "Android OS 9 / API-28";
        public static int systemMemorySize { get; set; } = 3072;
        public static int graphicsMemorySize { get; set; } = 1024;
        public static string graphicsDeviceName { get; set; } = "Stand-in GPU";
        public static string graphicsDeviceVendor { get; set; } = "Stand-in";
        public static int graphicsDeviceID { get; set; }
        public static int graphicsDeviceVendorID { get; set; }
        public static string graphicsDeviceVersion { get; set; } = "OpenGL ES 3.0";
        public static int graphicsShaderLevel { get; set; } = 35;
        public static int maxTextureSize { get; set; } = 4096;
        public static NPOTSupport npotSupport { get; set; } = NPOTSupport.Full;
        public static int processorCount { get; set; } = Environment.ProcessorCount;
        public static string processorType { get; set; } = "ARM64";
        public static int supportedRenderTargetCount { get; set; } = 4;
        public static bool supportsAccelerometer { get; set; } = true;
        public static bool supportsComputeShaders { get; set; }
        public static bool supportsGyroscope { get; set; } = true;
        public static bool supportsImageEffects { get; set; } = true;
        public static bool supportsInstancing { get; set; } = true;
        public static bool supportsLocationService { get; set; } = true;
        public static bool supportsRenderToCubemap { get; set; } = true;
        public static bool supportsShadows { get; set; } = true;
        public static bool supportsSparseTextures { get; set; }
        public static bool supportsVibration { get; set; } = true;

        static string MakeId()
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(Encoding.UTF8.GetBytes("device:" + Environment.MachineName + ":" + Environment.UserName));
                var sb = new StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
