// Stand-in for the Unity engine's application, platform and input services: Unity is not rebuilt;
// only what the SDK and its example host call. Answers come from this machine (OS, clock, files)
// or from what the host sets; setters and events marked "stand-in" are not Unity API.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
    }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
        Danish = 8, Dutch = 9, English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15,
        Greek = 16, Hebrew = 17, Hungarian = 18, Icelandic = 19, Indonesian = 20, Italian = 21, Japanese = 22,
        Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27, Portuguese = 28, Romanian = 29,
        Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35, Thai = 36,
        Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    [Flags]
    public enum HideFlags { HideInHierarchy = 1, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        public static event LogCallback logMessageReceived;

        /// <summary>Stand-in: raised by OpenURL with the URL, so a host can see what would open.</summary>
        public static event Action<string> urlOpened;

        private static readonly string s_root = Path.Combine(Path.GetTempPath(), "BeldenixUnityHost");

        /// <summary>This machine's player.</summary>
        public static RuntimePlatform platform { get; } =
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer :
            OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>False (a player) unless the host sets it (stand-in setter).</summary>
        public static bool isEditor { get; set; }

        public static bool isPlaying { get { return true; } }

        public static string unityVersion { get { return "2022.3.20f1"; } }

        /// <summary>The bundle identifier.</summary>
        public static string identifier { get; } = "com.beldenix.host";

        public static string temporaryCachePath { get { return Folder("Cache"); } }

        public static string persistentDataPath { get { return Folder("Data"); } }

        public static string streamingAssetsPath { get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); } }

        /// <summary>Prints "Application.OpenURL: url" and raises urlOpened; nothing is opened.</summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("Application.OpenURL: " + url);
            urlOpened?.Invoke(url);
        }

        /// <summary>As on a desktop player: not supported, so false and no callback.</summary>
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod) { return false; }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("logMessageReceived handler failed: " + e);
            }
        }

        private static string Folder(string name)
        {
            string path = Path.Combine(s_root, name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Write(message, LogType.Log); }

        public static void LogWarning(object message) { Write(message, LogType.Warning); }

        public static void LogError(object message) { Write(message, LogType.Error); }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
            Application.RaiseLog(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        /// <summary>There is no scene view to draw in.</summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }

        private static void Write(object message, LogType type)
        {
            string text = message != null ? message.ToString() : "Null";
            if (type == LogType.Error) Console.Error.WriteLine(text);
            else Console.WriteLine(type == LogType.Warning ? "Warning: " + text : text);
            Application.RaiseLog(text, type == LogType.Error ? Environment.StackTrace : "", type);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;

        public static int height { get; private set; } = 720;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class SystemInfo
    {
        /// <summary>There is no GPU here.</summary>
        public static bool supportsAsyncGPUReadback { get { return false; } }
    }

    public static class Input
    {
        private static bool s_pressed, s_down, s_up;

        public static Vector3 mousePosition { get; private set; }

        public static bool GetMouseButtonDown(int button) { return button == 0 && s_down; }

        public static bool GetMouseButtonUp(int button) { return button == 0 && s_up; }

        /// <summary>
        /// Stand-in API for the host: the mouse (left button) position in screen pixels and whether it
        /// is pressed. A change of pressed shows as GetMouseButtonDown/Up until the end of the frame.
        /// </summary>
        public static void SetMouse(Vector2 position, bool pressed)
        {
            mousePosition = position;
            if (pressed == s_pressed) return;
            s_pressed = pressed;
            if (pressed) s_down = true; else s_up = true;
        }

        internal static void EndFrame() { s_down = s_up = false; }

        internal static void Reset()
        {
            s_pressed = s_down = s_up = false;
            mousePosition = Vector3.zero;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_bytes;

        internal TextAsset(byte[] bytes) { m_bytes = bytes; }

        public string text { get { return System.Text.Encoding.UTF8.GetString(m_bytes); } }
    }

    public static class Resources
    {
        /// <summary>
        /// A TextAsset from Resources/&lt;path&gt;.json, .txt or .xml under the program's folder; null
        /// otherwise. Other assets (materials, compute shaders, ...) need Unity's asset pipeline and a
        /// GPU, which are not here, so they are never found.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return null;
            string basePath = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            foreach (string extension in new[] { ".json", ".txt", ".xml" })
            {
                if (File.Exists(basePath + extension))
                {
                    return new TextAsset(File.ReadAllBytes(basePath + extension)) { name = Path.GetFileName(path) } as T;
                }
            }
            return null;
        }
    }

    /// <summary>There is no Java VM here: every call throws NotSupportedException.</summary>
    public class AndroidJavaObject : IDisposable
    {
        internal AndroidJavaObject(string className) { this.className = className; }

        internal string className { get; }

        public void CallStatic(string methodName, params object[] args) { throw NoJava(methodName); }

        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { throw NoJava(methodName); }

        public void Dispose() { }

        private NotSupportedException NoJava(string methodName)
        {
            return new NotSupportedException("No Java VM on this machine: " + className + "." + methodName);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
