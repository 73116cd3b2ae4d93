// Stand-in for the Unity engine (not the engine): time, screen, application, logging, preferences and resources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static float fixedTime { get; set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Application
    {
        public static bool isEditor
        {
            // Always false in this stub, whereas Unity returns true when the code runs inside the
            // Editor.
            get { return false; }
        }

        public static bool isFocused { get; internal set; } = true;

        public static void Quit()
        {
            // This only sets a flag on Host, whereas in a Unity player Quit shuts the application
            // down.
            Host.QuitRequested = true;
        }
    }

    public static class Debug
    {
        internal static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogWarning(object message, Object context)
        {
            LogWarning(message);
        }

        internal static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
            Host.Errors.Add(Convert.ToString(message));
        }

        public static void LogError(object message, Object context)
        {
            LogError(message);
        }

        internal static void LogException(Exception exception)
        {
            Host.ReportException(exception);
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(Host.PlayerPrefsPath))
                {
                    foreach (string line in File.ReadAllLines(Host.PlayerPrefsPath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
                return values;
            }
        }

        internal static void Reload()
        {
            values = null;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out string v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString(CultureInfo.InvariantCulture);
        }

        public static void Save()
        {
            string folder = Path.GetDirectoryName(Host.PlayerPrefsPath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in Values) lines.Add(pair.Key + "\t" + pair.Value);
            File.WriteAllLines(Host.PlayerPrefsPath, lines);
        }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            // This always returns null, whereas Unity returns the asset at that path under a
            // Resources folder and gives null only when none is found.
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = 0 };
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            // This only sets a flag on Host instead of loading the scene, as Unity does.
            Host.SceneLoadRequested = true;
        }
    }
}
