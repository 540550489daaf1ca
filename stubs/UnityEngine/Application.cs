// Stand-in for Unity's Application, Debug, Screen, Cursor, SystemInfo, Resources, TextAsset and
// ScriptableObject. Only the members this project calls; the host program sets the paths.
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public enum RuntimePlatform { LinuxPlayer = 13 }

    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        private static string _persistentDataPath;

        /// <summary>Where saves go: a folder the host's setting can point elsewhere.</summary>
        public static string persistentDataPath
        {
            // Settable here, unlike Unity, where persistentDataPath is read-only; until it is set,
            // it is a fixed folder under the user's local application data.
            get => _persistentDataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalratix");
            set => _persistentDataPath = value;
        }

        /// <summary>True when started with -batchmode.</summary>
        public static bool isBatchMode => Array.Exists(Environment.GetCommandLineArgs(), a => a.Equals("-batchmode", StringComparison.OrdinalIgnoreCase));

        public static bool isPlaying => true;

        public static string unityVersion => "stand-in";

        /// <summary>
        /// Always LinuxPlayer whatever the host runs on, unlike Unity, which reports the actual
        /// platform; SystemInfo.operatingSystemFamily below does check the real OS.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Every message Debug writes, as Unity raises it.</summary>
        public static event Action<string, string, LogType> logMessageReceived;

        internal static void Raise(string message, string stackTrace, LogType type) => logMessageReceived?.Invoke(message, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) => Write(exception, LogType.Exception);

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            TextWriter writer = type == LogType.Log ? Console.Out : Console.Error;
            writer.WriteLine(type == LogType.Log ? text : type + ": " + text);
            // The stack trace handed on is always empty, whereas Unity gives handlers the trace of
            // the call.
            Application.Raise(text, string.Empty, type);
        }
    }

    public static class Screen
    {
        public static int width => 1280;

        public static int height => 720;

        public static bool fullScreen => false;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows
            : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystemFamily.Other;

        public static string operatingSystem => Environment.OSVersion.VersionString;

        public static int processorCount => Environment.ProcessorCount;

        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        public static string graphicsDeviceName => "none";

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static int graphicsMemorySize => 0;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, unlike Unity, which also calls Awake and OnEnable on the new
        /// instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text;

        public string text { get; }
    }

    /// <summary>Loads the data files that ship with the host: JSON for an asset, any text for a TextAsset.</summary>
    public static class Resources
    {
        /// <summary>The folder that stands for the build's Resources.</summary>
        public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(Root, path + ".json");
            if (!File.Exists(file)) file = Path.Combine(Root, path + ".txt");
            if (!File.Exists(file)) return null;
            string text = File.ReadAllText(file);
            if (typeof(T) == typeof(TextAsset)) return (T)(Object)new TextAsset(text) { name = Path.GetFileName(path) };
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            JsonUtility.FromJsonOverwrite(text, asset);
            asset.name = Path.GetFileName(path);
            return asset;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
