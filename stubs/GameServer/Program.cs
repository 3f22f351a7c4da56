// A plain stand-in for the game's servers (account server and game server), not the real server:
// it checks nothing and keeps no game rules. This is only its command line.
using System;
using System.IO;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
            // The local addresses that LocalApi.Map (NinjaUrl) and LocalApi.MapWeb (WebUrl) return.
            string urls = "http://127.0.0.1:5260/;http://127.0.0.1:5000/";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") { dataFile = args[++i]; }
                else if (args[i] == "--urls") { urls = args[++i]; }
            }
            string[] prefixes = urls.Split(';', StringSplitOptions.RemoveEmptyEntries);
            Server.Start(dataFile, prefixes);
            Console.WriteLine("GameServer listening on " + string.Join(" ", prefixes));

            // Wait on an event, not stdin: started with stdin from /dev/null it must keep running until killed.
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => done.Set();
            done.WaitOne();
            Server.Stop();
        }
    }
}
