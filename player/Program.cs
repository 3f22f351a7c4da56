using System;
using System.Collections.Generic;

namespace Player
{
    /// <summary>The start: `--prefs FILE` (default PlayerPrefs.json here) and `--pref KEY=VALUE` are set
    /// before SceneCheckUpdate loads; then commands are read from standard input, one a line.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string prefsFile = "PlayerPrefs.json";
            var prefs = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--prefs" && i + 1 < args.Length) prefsFile = args[++i];
                else if (args[i] == "--pref" && i + 1 < args.Length)
                {
                    string kv = args[++i];
                    int eq = kv.IndexOf('=');
                    if (eq > 0) prefs[kv.Substring(0, eq)] = kv.Substring(eq + 1);
                }
                else { Console.Error.WriteLine("usage: Player [--prefs FILE] [--pref KEY=VALUE]..."); return 2; }
            }

            Commands.Start(prefsFile, prefs);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                string output = Commands.Execute(line);
                if (output.Length > 0) Console.Write(output.EndsWith("\n") ? output : output + "\n");
            }
            // Unity writes PlayerPrefs when the application quits.
            UnityEngine.PlayerPrefs.Save();
            return 0;
        }
    }
}
