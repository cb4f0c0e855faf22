// Stand-in for the Unity engine, which can't be had here: application, screen, time, logs, values and JSON.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        LinuxPlayer,
        LinuxEditor
    }

    public enum SystemLanguage
    {
        Chinese,
        English,
        ChineseSimplified,
        ChineseTraditional,
        Unknown
    }

    public static class Application
    {
        /// <summary>
        /// A writable field here, and the tests assign it; in Unity it is a read-only property.
        /// </summary>
        public static RuntimePlatform platform = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "data");
        /// <summary>Set by Quit, so that the host and the tests can see it was called.</summary>
        public static bool quitCalled;

        public static SystemLanguage systemLanguage
        {
            get
            {
                string culture = CultureInfo.CurrentUICulture.Name;
                if (culture.StartsWith("zh"))
                {
                    return culture.Contains("Hant") || culture.EndsWith("TW") || culture.EndsWith("HK") || culture.EndsWith("MO")
                        ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                }
                return culture.StartsWith("en") ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }

        /// <summary>
        /// Only sets the flag and prints, and the process keeps running, where Unity would close
        /// the player.
        /// </summary>
        public static void Quit()
        {
            quitCalled = true;
            Console.WriteLine("[Application] quit");
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920x1080 here; Unity reports the display's actual resolution.
        /// </summary>
        public static Resolution currentResolution = new Resolution { width = 1920, height = 1080 };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            Console.WriteLine($"[Screen] resolution = {width}x{height} {fullscreenMode}");
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f); }
        }

        public override string ToString()
        {
            return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            // Parsed by Json.NET here, so bad input throws its exceptions rather than the
            // ArgumentException that Unity's JsonUtility throws.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
