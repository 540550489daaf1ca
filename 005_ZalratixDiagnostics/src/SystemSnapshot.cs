/*
 * Describes the current machine as one array of log fields, read from Unity's SystemInfo, Screen
 * and Application at call time. Text values go through LogField.Tag. A value with a space or other
 * character outside the safe-token alphabet is therefore sanitised, wrapped as player text and
 * counted in Log.CoercedTags when logged.
 */
using UnityEngine;

namespace Zalratix.Diagnostics
{
    /// <summary>
    /// The machine, described once, as a small set of log fields.
    /// </summary>
    public static class SystemSnapshot
    {
        public static LogField[] Fields()
        {
            // Screen is one tag built from the current width and height, for example 1920x1080.
            return new[]
            {
                LogField.Tag("os", SystemInfo.operatingSystemFamily.ToString()),
                LogField.Tag("os_ver", SystemInfo.operatingSystem),
                LogField.Number("cpus", SystemInfo.processorCount),
                LogField.Tag("cpu", SystemInfo.processorType),
                LogField.Number("ram_mb", SystemInfo.systemMemorySize),
                LogField.Tag("gpu", SystemInfo.graphicsDeviceName),
                LogField.Tag("gfx_api", SystemInfo.graphicsDeviceType.ToString()),
                LogField.Number("vram_mb", SystemInfo.graphicsMemorySize),
                LogField.Tag("screen", Screen.width + "x" + Screen.height),
                LogField.Flag("fullscreen", Screen.fullScreen),
                LogField.Tag("unity", Application.unityVersion),
                LogField.Tag("platform", Application.platform.ToString()),
            };
        }
    }
}
