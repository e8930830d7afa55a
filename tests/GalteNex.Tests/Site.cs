using System;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using MyAirStandIn;

namespace GalteNex.Tests
{
    /// <summary>A MyAir controller stand-in on its own loopback address, one per test.</summary>
    public sealed class Site : IDisposable
    {
        private static int _next = 10;
        public readonly string Address = "127.0.0." + Interlocked.Increment(ref _next);
        public readonly MyAirController Controller = new MyAirController(MyAirController.DefaultSnapshotPath);

        public Site() { Controller.Start(Address); }

        public JsonNode Unit { get { return Controller.Snapshot["aircons"]["ac1"]; } }
        public string Info(string key) { return Unit["info"][key].ToString(); }
        public string Zone(string zone, string key) { return Unit["zones"][zone][key].ToString(); }

        /// <summary>Changes the controller as another MyAir client (the wall tablet) would.</summary>
        public void Patch(string json)
        {
            using (HttpClient http = new HttpClient())
                http.GetStringAsync("http://" + Address + ":2025/setAircon?json=" + WebUtility.UrlEncode(json)).Wait();
        }

        public void Dispose() { Controller.Stop(); }
    }
}
