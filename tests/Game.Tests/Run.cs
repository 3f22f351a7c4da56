using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>Starts the server stand-in once per test run on the local addresses that LocalApi maps
    /// to, with the shipped data.json, and starts the player the way its command line does.</summary>
    public static class Run
    {
        static bool serverUp;

        public static void ServerUp()
        {
            if (serverUp) return;
            Server.Start(Path.Combine(AppContext.BaseDirectory, "data.json"), urls());
            serverUp = true;
        }

        public static void ServerDown()
        {
            Server.Stop();
            serverUp = false;
        }

        static string[] urls()
        {
            EngineHost.PrefsFile = Path.GetTempFileName();
            EngineHost.LoadPrefs();
            PlayerPrefs.SetInt(LocalApi.EditorKey, 1);
            return new[] { LocalApi.Map("") + "/", LocalApi.MapWeb("") + "/" };
        }

        /// <summary>Fresh PlayerPrefs with the local-API toggle on, then the first scene.</summary>
        public static void Player(bool server = true, params string[] prefs)
        {
            if (server) ServerUp();
            while (Server.Requests.TryDequeue(out _)) { }
            var set = new Dictionary<string, string> { { LocalApi.EditorKey, "1" } };
            foreach (string p in prefs) set[p.Substring(0, p.IndexOf('='))] = p.Substring(p.IndexOf('=') + 1);
            Commands.Start(Path.GetTempFileName(), set);
        }

        /// <summary>The line that `show` prints for the text at path.</summary>
        public static string Text(string path, string english) { return "text " + path + ": \"" + Lang.T(english) + "\""; }
        public static string Body(string path) { return Server.Requests.Last(r => r.Path == path).Body; }

        /// <summary>The engine alone on an empty scene "Test" with fresh PlayerPrefs, for helpers that need no server scene.</summary>
        public static void Engine()
        {
            EngineHost.PrefsFile = Path.GetTempFileName();
            EngineHost.LoadPrefs();
            EngineHost.Start(new Dictionary<string, SceneSpec> { { "Test", new SceneSpec() } }, "Test");
        }

        public static void Frames(int n) { for (int i = 0; i < n; i++) EngineHost.Frame(); }

        /// <summary>A new UI object carrying T, under parent or at the scene root.</summary>
        public static T New<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        public static string Do(string command) { return Commands.Execute(command); }
        public static string Scene { get { return SceneManager.GetActiveScene().name; } }
        public static string[] Paths { get { return Server.Requests.Select(r => r.Path).ToArray(); } }

        /// <summary>Replaces one path entry of the server's data for the length of a test.</summary>
        public static IDisposable ServerPath(string path, string json)
        {
            ServerUp();
            var paths = (JsonObject)Server.Data["paths"];
            JsonNode old;
            lock (Server.Data) { old = paths[path]?.DeepClone(); paths[path] = JsonNode.Parse(json); }
            return new Restore(() => { lock (Server.Data) paths[path] = old; });
        }

        sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }
    }
}
