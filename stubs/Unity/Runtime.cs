// Stand-in for the Unity engine: Time, Application, Debug, PlayerPrefs, Resources and JsonUtility.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Game time moves 1/60 s a frame; realtimeSinceStartup follows the clock.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale = 1f;
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0f; frameCount = 0; timeScale = 1f; }
        internal static void advance()
        {
            frameCount++;
            unscaledDeltaTime = EngineHost.FrameTime;
            unscaledTime += unscaledDeltaTime;
            deltaTime = EngineHost.FrameTime * timeScale;
            time += deltaTime;
        }
    }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    /// <summary>The player stands for the game's phone build: a handheld device.</summary>
    public static class Application
    {
        public static int targetFrameRate = -1;
        public static bool isMobilePlatform { get { return true; } }
        /// <summary>
        /// This stub only prints the address, unlike Unity, which asks the system to open it.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("[unity] open URL: " + url); }
    }

    public static class SystemInfo
    {
        public static DeviceType deviceType { get { return DeviceType.Handheld; } }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This stub keeps the text in memory only, unlike Unity, which reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        /// <summary>
        /// This stub ignores the context object, which Unity uses to link the message to that
        /// object in the editor.
        /// </summary>
        public static void LogError(object message, Object context) { LogError(message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    /// <summary>Kept in the JSON file that the host names (EngineHost.PrefsFile); Save writes it.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values = new Dictionary<string, object>();

        internal static void load()
        {
            values = new Dictionary<string, object>();
            if (!File.Exists(EngineHost.PrefsFile) || new FileInfo(EngineHost.PrefsFile).Length == 0) return;
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(EngineHost.PrefsFile)))
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                    else if (p.Value.ValueKind == JsonValueKind.Number)
                    {
                        string raw = p.Value.GetRawText();
                        if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) values[p.Name] = p.Value.GetSingle();
                        else values[p.Name] = p.Value.GetInt32();
                    }
                }
        }

        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static void DeleteKey(string key) { values.Remove(key); }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { object v; return values.TryGetValue(key, out v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { object v; return values.TryGetValue(key, out v) && v is float f ? f : defaultValue; }
        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue) { object v; return values.TryGetValue(key, out v) && v is string s ? s : defaultValue; }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static void SetFloat(string key, float value) { values[key] = value; }
        public static void SetString(string key, string value) { values[key] = value; }

        public static void Save()
        {
            var w = new System.Text.StringBuilder("{\n");
            int n = 0;
            foreach (var kv in values)
            {
                string v = kv.Value is string s ? JsonSerializer.Serialize(s)
                    : kv.Value is float f ? f.ToString("0.0######", CultureInfo.InvariantCulture) : kv.Value.ToString();
                w.Append("  ").Append(JsonSerializer.Serialize(kv.Key)).Append(": ").Append(v).Append(++n < values.Count ? ",\n" : "\n");
            }
            File.WriteAllText(EngineHost.PrefsFile, w.Append("}\n").ToString());
        }
    }

    /// <summary>A TextAsset comes from the Resources folder beside the program (copied from
    /// src/Resources); anything else that is not here comes back as a blank placeholder.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(TextAsset))
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
                string name = Path.GetFileName(path);
                if (!Directory.Exists(dir)) return null;
                foreach (string f in Directory.GetFiles(dir))
                    if (Path.GetFileNameWithoutExtension(f) == name) return (T)(Object)textAsset(f);
                return null;
            }
            if (typeof(T) == typeof(GameObject))
            {
                // A prefab is in no scene until it is instantiated.
                GameObject prefab = EngineHost.placeholder(Path.GetFileName(path), null, false);
                prefab.moveToScene(null);
                // Held off while it is filled: a prefab's scripts wake only in its copies.
                Action<GameObject> holds;
                if (EngineHost.Prefabs.TryGetValue(path, out holds)) holds(prefab);
                prefab.active = true;
                return (T)(Object)prefab;
            }
            if (typeof(T).IsAbstract) return null;
            T blank = (T)Activator.CreateInstance(typeof(T), true);
            blank.name = Path.GetFileName(path);
            return blank;
        }

        /// <summary>Art that is not here: one blank placeholder frame, so frame animations run.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            T one = Load<T>(path);
            return one == null ? new T[0] : new[] { one };
        }

        // Only the objects of the loaded scenes: the assets that are not here are in no list.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjectsByType<T>(FindObjectsInactive.Include); }

        internal static TextAsset textAsset(string file)
        {
            string full = Path.IsPathRooted(file) ? file : Path.Combine(AppContext.BaseDirectory, file);
            return new TextAsset(File.ReadAllText(full)) { name = Path.GetFileNameWithoutExtension(full) };
        }
    }

    /// <summary>Public fields of [Serializable] classes, over System.Text.Json.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        /// <summary>
        /// System.Text.Json also fills public properties with setters, which Unity's JsonUtility
        /// leaves alone, and it skips private [SerializeField] fields, which Unity fills.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, options); }
    }
}
