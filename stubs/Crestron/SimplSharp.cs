// Stand-in for the Crestron host SDK (Crestron.SimplSharp): console, environment and adapter types.
using System;

namespace Crestron.SimplSharp
{
    public enum eDevicePlatform { Appliance, Server }

    public enum EthernetAdapterType { EthernetUnknownAdapter, EthernetLANAdapter, EthernetCSAdapter }

    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }

    public sealed class CrestronTimeZone
    {
        public string Name { get; internal set; }
    }

    public static class CrestronEnvironment
    {
        /// <summary>A program on a general computer stands where a server-hosted processor would.</summary>
        public static eDevicePlatform DevicePlatform { get { return eDevicePlatform.Server; } }

        public static CrestronTimeZone GetTimeZone()
        {
            return new CrestronTimeZone { Name = TimeZoneInfo.Local.Id };
        }
    }
}
