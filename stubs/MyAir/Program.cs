// Stand-in for a MyAir controller: serves the snapshot in system.json on <address>:2025.
// Usage: MyAirStandIn [address] [snapshot.json]   (address defaults to 127.0.0.1)
using System;
using System.Threading;

namespace MyAirStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            string snapshot = args.Length > 1 ? args[1] : MyAirController.DefaultSnapshotPath;
            MyAirController controller = new MyAirController(snapshot);
            controller.Start(address);
            Console.WriteLine("MyAir stand-in listening on " + address + ":" + MyAirController.Port + " (Ctrl+C stops it)");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            controller.Stop();
        }
    }
}
