// A plain stand-in for the game's servers (account server and game server), not the real server:
// it checks nothing and keeps no game rules, it only answers from a JSON data file.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace GameServer
{
    public class Request
    {
        public string Method, Path, Body;
    }

    public static class Server
    {
        const string Json = "application/json; charset=utf-8", Text = "text/plain; charset=utf-8";
        static readonly Regex procRegex = new Regex(@"EXEC(?:UTE)?\s+(?:dbo\.)?(\w+)", RegexOptions.IgnoreCase);
        static HttpListener listener;

        // Tests may swap an entry for their case; every request looks it up again, so changes show at once.
        public static JsonObject Data = new JsonObject();

        // Every request received, so tests can assert what the client sent.
        public static ConcurrentQueue<Request> Requests = new ConcurrentQueue<Request>();

        public static void Start(string dataFile, params string[] prefixes)
        {
            Data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
            listener = new HttpListener();
            foreach (string p in prefixes)
            {
                listener.Prefixes.Add(p);
            }
            listener.Start();
            new Thread(acceptLoop) { IsBackground = true }.Start(listener);
        }

        public static void Stop()
        {
            listener?.Close();
            listener = null;
        }

        static void acceptLoop(object state)
        {
            var l = (HttpListener)state;
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; } // the listener was stopped
                ThreadPool.QueueUserWorkItem(_ => handle(ctx));
            }
        }

        static void handle(HttpListenerContext ctx)
        {
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                Requests.Enqueue(new Request { Method = ctx.Request.HttpMethod, Path = path, Body = body });
                Console.WriteLine("[server] " + ctx.Request.HttpMethod + " " + path + " " + body.Replace("\n", " "));
                if (path == "/health")
                    write(ctx.Response, 200, Text, "ok");
                else if (path.StartsWith("/api/sql/"))
                    answerSql(ctx.Response, path.Substring("/api/sql/".Length), body);
                else
                    answerPath(ctx.Response, path);
            }
            catch (Exception e)
            {
                Console.WriteLine("[server] error: " + e.Message);
                try { write(ctx.Response, 500, Text, e.Message); } catch (Exception) { }
            }
        }

        static void answerPath(HttpListenerResponse res, string path)
        {
            if (!lookup("paths", path, out JsonNode entry))
            {
                write(res, 404, Text, "no entry for " + path);
                return;
            }
            // {"$base64": ..., "$type": ...} is a file's bytes (an image) and its content type.
            if (entry is JsonObject file && file.ContainsKey("$base64"))
            {
                write(res, 200, (string)file["$type"], Convert.FromBase64String((string)file["$base64"]));
                return;
            }
            // {"$status": ..., "$body": ..., "$headers": {...}} lets the data file stage errors and redirects.
            if (entry is JsonObject o && o.ContainsKey("$status"))
            {
                if (o["$headers"] is JsonObject headers)
                {
                    foreach (var h in headers)
                        res.Headers[h.Key] = h.Value?.ToString();
                }
                write(res, (int)o["$status"], Json, o.ContainsKey("$body") ? json(o["$body"]) : "");
                return;
            }
            write(res, 200, Json, json(entry));
        }

        static void answerSql(HttpListenerResponse res, string shape, string body)
        {
            string sql = null;
            try { sql = (string)JsonNode.Parse(body)?["sql"]; } catch (Exception) { } // a bad body finds no procedure
            Match m = procRegex.Match(sql ?? "");
            string name = m.Success ? m.Groups[1].Value : "?";
            if (shape == "nonquery")
            {
                write(res, 200, Json, "{}"); // the client only needs to hear that it ran
                return;
            }
            if (!m.Success || !lookup("procedures", name, out JsonNode dataset))
            {
                write(res, 404, Text, "no entry for procedure " + name);
                return;
            }
            JsonArray tables = dataset as JsonArray ?? new JsonArray();
            JsonArray table = tables.Count > 0 ? tables[0] as JsonArray ?? new JsonArray() : new JsonArray();
            JsonObject row = table.Count > 0 ? table[0] as JsonObject : null;
            switch (shape)
            {
                case "dataset": write(res, 200, Json, json(tables)); break;
                case "table": write(res, 200, Json, json(table)); break;
                case "row": write(res, 200, Json, json(row)); break;
                case "scalar": write(res, 200, Json, "{\"value\":" + json(row?.FirstOrDefault().Value) + "}"); break;
                default: write(res, 404, Text, "unknown shape " + shape); break;
            }
        }

        // Copied under a lock on Data, so a test that swaps an entry (locking Data too) never races a reader.
        static bool lookup(string section, string key, out JsonNode entry)
        {
            JsonObject d = Data;
            lock (d)
            {
                bool found = d[section] is JsonObject s && s.ContainsKey(key);
                entry = found ? d[section][key]?.DeepClone() : null;
                return found;
            }
        }

        static string json(JsonNode node) => node?.ToJsonString() ?? "null";

        static void write(HttpListenerResponse res, int status, string contentType, string text)
        {
            write(res, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        static void write(HttpListenerResponse res, int status, string contentType, byte[] bytes)
        {
            res.StatusCode = status;
            res.ContentType = contentType;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }
    }
}
