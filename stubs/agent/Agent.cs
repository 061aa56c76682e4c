/*
 * STAND-IN for the local monitoring agent, agent\VMMonitorAgent.exe. The real agent is a separate
 * program that is not part of this code; this plain replacement only lets the dashboard run. It
 * measures nothing and reaches no server: it answers each HTTP route the dashboard calls on
 * 127.0.0.1:PCMON_PORT (default 18764) with a well-formed JSON reply, keeps what the dashboard posts
 * in memory and reads it back, and answers 404 for a route, device or session it does not know.
 * It speaks just enough HTTP/1.1 over a TcpListener (one request per connection), so it needs no
 * URL reservation on Windows and runs under Mono too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VMMonitor.Agent {
    internal static class Agent {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly object gate = new object();
        /// <summary>
        /// The last body posted to each route, such as control or cpu-reader-status.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, object>> posted = new Dictionary<string, Dictionary<string, object>>();
        static readonly List<Dictionary<string, object>> folders = new List<Dictionary<string, object>>(), messages = new List<Dictionary<string, object>>(), targets = new List<Dictionary<string, object>>();
        static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        /// <summary>
        /// Overlay settings revision; overlay/live raises it and wakes the overlay/events long polls.
        /// </summary>
        static long revision, historyRevision = 1;
        static bool telegram;

        /// <summary>
        /// --restore-before-uninstall has nothing to restore here and succeeds.
        /// </summary>
        static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--restore-before-uninstall") return 0;
            int port = int.TryParse(Environment.GetEnvironmentVariable("PCMON_PORT"), out int value) && value > 0 && value <= 65535 ? value : 18764;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Reads one request (headers, then Content-Length bytes of body) and writes one reply.
        /// </summary>
        static void Serve(TcpClient client) {
            using (client)
            using (NetworkStream stream = client.GetStream()) {
                try {
                    var head = new List<byte>();
                    while (head.Count < 65536 && !(head.Count >= 4 && head[head.Count - 4] == 13 && head[head.Count - 3] == 10 && head[head.Count - 2] == 13 && head[head.Count - 1] == 10)) {
                        int next = stream.ReadByte();
                        if (next < 0) return;
                        head.Add((byte)next);
                    }
                    string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] start = lines[0].Split(' ');
                    int length = lines.Skip(1).Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => int.Parse(l.Substring(15).Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
                    var body = new byte[length];
                    for (int read = 0; read < length;) read += Math.Max(1, stream.Read(body, read, length - read));
                    int status = 200;
                    object reply;
                    try { reply = Answer(start[0], start[1].TrimStart('/'), length == 0 ? null : Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body))); }
                    catch (KeyNotFoundException ex) { status = 404; reply = new { error = ex.Message }; }
                    catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException) { status = 400; reply = new { error = ex.Message }; }
                    byte[] text = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 200 ? " OK" : status == 404 ? " Not Found" : " Bad Request") + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + text.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(text, 0, text.Length);
                } catch (IOException) { }
            }
        }

        /// <summary>
        /// Routes are matched on their path; ids inside a path (pair/{id}, live/{id}) name things
        /// this stand-in never has, so those routes answer 404.
        /// </summary>
        static object Answer(string method, string target, Dictionary<string, object> body) {
            string route = target.Split('?')[0];
            string query = target.Contains("?") ? target.Substring(target.IndexOf('?') + 1) : "";
            if (route == "overlay/events") return Overlay(long.Parse(Query(query, "after") ?? "-1", CultureInfo.InvariantCulture));
            lock (gate) {
                if (body != null) posted[route] = body;
                switch (method + " " + route) {
                    case "GET status":
                    case "GET tray-status":
                        return new { online = false, control_enabled = Flag("control", "enabled"), devices = new object[0], pending = new object[0], audit = new object[0], history_revision = historyRevision.ToString(CultureInfo.InvariantCulture), history_recording = new { state = "disabled" }, overlay_monitors = new[] { new { id = 1, primary = true } } };
                    case "GET snapshot": return new { host = Environment.MachineName, cpu = new { cores_logical = Environment.ProcessorCount } };
                    case "GET history": return new { samples = new object[0] };
                    case "GET cpu-live": return new { cpu_temperature_diagnostics = new { status = Text("cpu-reader-status", "status", "no_sensor"), message = "Агент-заглушка не измеряет температуру." } };
                    case "GET resources": return new { targets, gpus = new object[0] };
                    case "GET support": return new { messages };
                    case "GET files": return new { inbox = Path.Combine(Environment.GetEnvironmentVariable("PCMON_STATE_DIR") ?? ".", "inbox"), transfers = new object[0] };
                    case "GET folders": return new { folders };
                    case "GET software":
                    case "POST software": return new { jobs = new object[0], catalog = new object[0] };
                    case "POST support": messages.Add(new Dictionary<string, object> { { "sender", "user" }, { "text", Text(route, "text", "") }, { "created_at", DateTimeOffset.UtcNow.ToUnixTimeSeconds() } }); return new { };
                    case "POST folders":
                        folders.RemoveAll(f => (string)f["path"] == Text(route, "path", ""));
                        if (Text(route, "op", "") == "add") folders.Add(new Dictionary<string, object> { { "path", Text(route, "path", "") }, { "state", "active" }, { "detail", "" } });
                        return new { folders };
                    case "POST resources/start":
                        targets.Add(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "name", Path.GetFileName(Text(route, "path", "")) }, { "pid", 0 }, { "cpu", body["cpu"] }, { "ram", body["ram"] } });
                        return new { };
                    case "POST resources/limits":
                        var limited = targets.FirstOrDefault(t => (string)t["id"] == Text(route, "target", "")) ?? throw new KeyNotFoundException("Программа не найдена.");
                        limited["cpu"] = body["cpu"]; limited["ram"] = body["ram"];
                        return new { };
                    case "POST restore": targets.Clear(); posted.Remove("control"); return new { };
                    case "POST history/delete": historyRevision++; return new { };
                    case "POST zapret": return new { internet = new { }, telegram = Telegram() };
                    case "POST telegram/enable":
                    case "POST telegram/disable": telegram = route == "telegram/enable"; return Telegram();
                    case "POST pair": return new { code = new Random().Next(1000000).ToString("D6", CultureInfo.InvariantCulture), url = "vmmonitor://pair", expires_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60 };
                    case "POST peer-assist": return PeerAssist(body);
                    case "POST overlay/live":
                        revision++;
                        Monitor.PulseAll(gate);
                        return OverlayState();
                    case "POST control":
                    case "POST power/cancel":
                    case "POST cpu-reader-status": return new { };
                    default: throw new KeyNotFoundException("Агент-заглушка не знает маршрут " + method + " " + route + ".");
                }
            }
        }

        /// <summary>
        /// Long poll: waits up to 25 s for a revision newer than after, then answers either way.
        /// </summary>
        static object Overlay(long after) {
            lock (gate) {
                DateTime until = DateTime.UtcNow.AddSeconds(25);
                while (revision <= after && DateTime.UtcNow < until) Monitor.Wait(gate, until - DateTime.UtcNow);
                return OverlayState();
            }
        }

        static object OverlayState() {
            var reply = new Dictionary<string, object> { { "revision", revision } };
            if (posted.TryGetValue("overlay/live", out var live)) reply["overlay_position"] = live.Where(p => p.Key != "gesture" && p.Key != "seq" && p.Key != "phase").ToDictionary(p => p.Key, p => p.Value);
            return reply;
        }

        static object Telegram() { return new { enabled = telegram, message = telegram ? "Прокси-заглушка не запущена." : "Прокси выключен." }; }

        /// <summary>
        /// "issue" opens a session that waits for a helper that never comes; "leave" ends it, and
        /// any other op on a known session reports its state.
        /// </summary>
        static object PeerAssist(Dictionary<string, object> body) {
            string op = Text("peer-assist", "op", ""), id = Text("peer-assist", "id", "");
            if (op == "issue") {
                id = Guid.NewGuid().ToString("N");
                sessions[id] = "waiting";
                return new { id, code = new Random().Next(1000000).ToString("D6", CultureInfo.InvariantCulture), peer = "", state = "waiting" };
            }
            if (!sessions.ContainsKey(id)) throw new KeyNotFoundException("Сеанс помощи не найден.");
            if (op == "leave") { sessions.Remove(id); return new { }; }
            return new { id, state = sessions[id] };
        }

        static string Query(string query, string name) {
            return query.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2 && p[0] == name).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
        }

        static string Text(string route, string key, string fallback) { return posted.TryGetValue(route, out var body) && body.TryGetValue(key, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback; }
        static bool Flag(string route, string key) { return posted.TryGetValue(route, out var body) && body.TryGetValue(key, out object value) && value is bool flag && flag; }
    }
}
