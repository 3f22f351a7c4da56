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

        /// <summary>Logs in and enters server S1, which lands on SceneMain.</summary>
        public static void ToMain()
        {
            Player();
            Do("wait");
            Do("type ScrLogin/panelLogin/ipfUNameL kakashi");
            Do("type ScrLogin/panelLogin/ipfPassL secret");
            Do("click ScrLogin/panelLogin/btnLoginL");
            Do("click ScrSelectSv/panelSv/StartBeat/btnSelect");
            Assert.Equal("SceneMain", Scene);
        }

        /// <summary>From the start to SceneMain, then opens scene the way the main screen's ToScene does.</summary>
        public static void Open(string scene)
        {
            ToMain();
            Do("call ToScene.LoadScene " + scene);
            Assert.Equal(scene, Scene);
        }

        /// <summary>Replaces one path entry of the server's data for the length of a test.</summary>
        public static IDisposable ServerPath(string path, string json) { return swap("paths", path, shipped => JsonNode.Parse(json)); }

        /// <summary>Replaces one procedure's answer, its tables (null: no entry), for the length of a test.</summary>
        public static IDisposable Procedure(string name, string json)
        {
            return swap("procedures", name, shipped => json == null ? null : JsonNode.Parse(json));
        }

        /// <summary>Changes one procedure's shipped answer for the length of a test.</summary>
        public static IDisposable Procedure(string name, Action<JsonNode> change)
        {
            return swap("procedures", name, shipped => { change(shipped); return shipped; });
        }

        /// <summary>The SQL text of the last request that ran the procedure, or null.</summary>
        public static string Sql(string procedure)
        {
            var last = Server.Requests.LastOrDefault(r => r.Body.Contains("dbo." + procedure + " ") || r.Body.Contains("dbo." + procedure + "\""));
            return last == null ? null : (string)JsonNode.Parse(last.Body)["sql"];
        }

        /// <summary>Puts what replace makes of a copy of the entry (null: no entry) in a section of the
        /// server's data, until disposed.</summary>
        static IDisposable swap(string section, string key, Func<JsonNode, JsonNode> replace)
        {
            ServerUp();
            var entries = (JsonObject)Server.Data[section];
            JsonNode old;
            Action<JsonNode> put = node => { if (node == null) entries.Remove(key); else entries[key] = node; };
            lock (Server.Data) { old = entries[key]?.DeepClone(); put(replace(old?.DeepClone())); }
            return new Restore(() => { lock (Server.Data) put(old); });
        }

        sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() { undo(); }
        }
    }
}
