// Stand-in for a MyAir controller (the tablet's local HTTP API on TCP 2025). It keeps a system
// snapshot loaded from system.json, answers GET /getSystemData with it, and merges the JSON object of
// each GET /setAircon?json=... into it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace MyAirStandIn
{
    public sealed class MyAirController : IDisposable
    {
        public const int Port = 2025;
        private readonly object _sync = new object();
        private readonly JsonObject _snapshot;
        private readonly System.Collections.Generic.List<string> _patches = new System.Collections.Generic.List<string>();
        private TcpListener _listener;

        public MyAirController(string snapshotPath)
        {
            _snapshot = (JsonObject)JsonNode.Parse(File.ReadAllText(snapshotPath));
        }

        public static string DefaultSnapshotPath { get { return Path.Combine(AppContext.BaseDirectory, "system.json"); } }

        public JsonObject Snapshot { get { lock (_sync) return (JsonObject)_snapshot.DeepClone(); } }

        /// <summary>Every setAircon patch applied, in order, as JSON text.</summary>
        public string[] Patches { get { lock (_sync) return _patches.ToArray(); } }

        public void Start(string address)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(address), Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "MyAir " + address }.Start();
        }

        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            if (listener != null) listener.Stop();
        }

        public void Dispose() { Stop(); }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    string head = ReadHead(stream);
                    string[] requestLine = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    int status = 200;
                    string body;
                    if (requestLine.Length < 3 || requestLine[0] != "GET") { status = 405; body = "{\"ack\":false,\"reason\":\"GET only\"}"; }
                    else body = Answer(requestLine[1], ref status);
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    string headers = "HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: application/json\r\nContent-Length: " +
                        bytes.Length + "\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(headers), 0, headers.Length);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }
            }
        }

        private static string ReadHead(NetworkStream stream)
        {
            StringBuilder head = new StringBuilder();
            int value;
            while (head.Length < 16384 && (value = stream.ReadByte()) >= 0)
            {
                head.Append((char)value);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            return head.ToString();
        }

        private string Answer(string target, ref int status)
        {
            int query = target.IndexOf('?');
            string path = query < 0 ? target : target.Substring(0, query);
            if (path == "/getSystemData")
                lock (_sync) return _snapshot.ToJsonString();
            if (path == "/setAircon" && query >= 0)
            {
                foreach (string pair in target.Substring(query + 1).Split('&'))
                {
                    if (!pair.StartsWith("json=", StringComparison.Ordinal)) continue;
                    JsonObject patch;
                    try { patch = JsonNode.Parse(WebUtility.UrlDecode(pair.Substring(5))) as JsonObject; }
                    catch (Exception) { patch = null; }
                    if (patch == null) break;
                    lock (_sync) { Merge(_snapshot["aircons"].AsObject(), patch); _patches.Add(patch.ToJsonString()); }
                    Console.WriteLine("MyAir setAircon " + patch.ToJsonString());
                    return "{\"ack\":true,\"request\":\"setAircon\"}";
                }
                status = 400;
                return "{\"ack\":false,\"reason\":\"json is not an object\"}";
            }
            status = 404;
            return "{\"ack\":false,\"reason\":\"unknown request\"}";
        }

        /// <summary>Objects merge key by key; any other value replaces what was there.</summary>
        private static void Merge(JsonObject target, JsonObject patch)
        {
            foreach (var item in patch)
            {
                JsonObject from = item.Value as JsonObject;
                JsonObject into = target[item.Key] as JsonObject;
                if (from != null && into != null) Merge(into, from);
                else target[item.Key] = item.Value == null ? null : item.Value.DeepClone();
            }
        }
    }
}
