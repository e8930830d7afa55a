/*
 * Plays the host's part for one driver instance. Create gives each instance its own DriverID and
 * subscribes to committed properties and programmable events before Initialize, so any value or
 * event published during initialization is still recorded. When an address is given, it then
 * passes IP, AC number and zone through the protocol's SetUserAttribute. Committed values land in
 * Properties keyed by property key, with the latest value winning, and events queue as
 * "label=value" text. Tests poll these through WaitFor, and Dispose disconnects and then disposes
 * the device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using GALTENEX;
using Xunit;

namespace GalteNex.Tests
{
    /// <summary>
    /// Does the host's part for one driver instance, as the processor does: create, give a
    /// DriverID, Initialize, hand on the installer settings, and keep what Commit publishes.
    /// </summary>
    public sealed class DriverHost : IDisposable
    {
        public const string StorageDirectory = "/user/ThirdPartyDrivers/Storage/PririVioLicensing";
        /// <summary>
        /// Shared by all hosts and incremented atomically, so the first host gets DriverID 101 and
        /// the next gets 102.
        /// </summary>
        private static int _nextId = 100;
        public readonly Device_Name Device = new Device_Name();
        public readonly ConcurrentDictionary<string, object> Properties = new ConcurrentDictionary<string, object>();
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

        public static DriverHost Create(string ip = null, string ac = "1", string zone = "0")
        {
            DriverHost host = new DriverHost();
            host.Device.DriverID = (uint)Interlocked.Increment(ref _nextId);
            host.Device.PropertiesCommitted += values => { foreach (IPropertyValue v in values) host.Properties[v.Key] = v.ObjectValue; };
            host.Device.HostListenToEvents((label, args) => host.Events.Enqueue(label + "=" + ArgumentValue(args)));
            host.Device.Initialize();
            if (ip != null)
            {
                host.Device.DeviceProtocol.SetUserAttribute("DeviceIP", ip);
                host.Device.DeviceProtocol.SetUserAttribute("DeviceACNumber", ac);
                host.Device.DeviceProtocol.SetUserAttribute("DeviceZoneNumber", zone);
            }
            return host;
        }

        private static string ArgumentValue(EventArgs args)
        {
            // Only the first property that reflection returns is reported. Arguments with no
            // public properties give an empty string, so such an event reads as "label=".
            foreach (var p in args.GetType().GetProperties()) return Convert.ToString(p.GetValue(args));
            return string.Empty;
        }

        /// <summary>Connects and waits for the first snapshot to be shown.</summary>
        public DriverHost ConnectLive()
        {
            Device.Connect();
            WaitFor(() => Text("commandFeedback") == "LIVE • Feedback synchronized", "live feedback");
            return this;
        }

        public string Text(string key)
        {
            object value;
            // Null when that key has never been committed, which keeps WaitFor conditions false
            // rather than throwing.
            return Properties.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }

        /// <summary>Waits, at most ten seconds, for the condition; fails the test when it never holds.</summary>
        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 10000)
        {
            // The condition is checked before any sleep, so one that already holds returns at
            // once. Otherwise it is rechecked every 20 ms, and with the 10000 ms default the test
            // fails once more than ten seconds have elapsed.
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Device.Disconnect();
            Device.Dispose();
        }
    }
}
