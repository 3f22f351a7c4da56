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
        public static void Player(bool server = true)
        {
            if (server) ServerUp();
            while (Server.Requests.TryDequeue(out _)) { }
            string prefs = Path.GetTempFileName();
            Commands.Start(prefs, new Dictionary<string, string> { { LocalApi.EditorKey, "1" } });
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
