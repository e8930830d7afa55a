// The start program: does the host processor's part for the GalteNex driver and no more. It loads
// one driver instance per zone number given (0 = the main AC unit), hands each its installer
// settings, connects, then reads lines from standard input:
//   <command>                 DoCommand, e.g. "ACOn", "Cool", "low"   ("command Cool" forces it)
//   <operation> [argument]    a programmable operation by its label, e.g. "Set Temperature 24"
//   <property> <value>        a property change, e.g. "setpointCool 25"
//   ForceRoomACOn, ForceACmode heat, ...   the driver's other public calls
//   LicensingWebUrl | IsPririVioLicensed | PririVioLicenseStatus | ValidatePririVioLicenseNow
//   "<zone>: <line>" sends the line to the driver of that zone; "quit" or end of input stops.
// Usage: GalteNexHost <DeviceIP> [DeviceACNumber=1] [DeviceZoneNumber[,DeviceZoneNumber...]=0]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using GALTENEX;
using Newtonsoft.Json;

namespace GalteNexHost
{
    /// <summary>
    /// Builds one driver per requested zone, then feeds it console lines until "quit" or end of
    /// input, and finally disconnects and disposes every driver. Each driver gets its property and
    /// event printers attached first, then is initialized, has its installer settings listed and
    /// the three connection settings applied, and is connected. The input loop picks a target
    /// driver from an optional zone prefix and passes the rest to Run, which tries the input forms
    /// in a fixed order and returns a text result. Print takes one lock, so lines from driver
    /// callbacks and from the input loop do not interleave.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The lock Print holds while writing one line.
        /// </summary>
        private static readonly object Output = new object();

        public static void Main(string[] args)
        {
            if (args.Length < 1) { Console.WriteLine("Usage: GalteNexHost <DeviceIP> [DeviceACNumber=1] [DeviceZoneNumber[,...]=0]"); return; }
            // The AC number falls back to "1" and the zone list to "0". A list such as "0,2" gives
            // two drivers.
            string ac = args.Length > 1 ? args[1] : "1";
            string[] zones = (args.Length > 2 ? args[2] : "0").Split(',');
            Dictionary<string, Device_Name> drivers = new Dictionary<string, Device_Name>();
            // Driver IDs count up from 1 in the order the zones are listed, so "0,2" gives IDs 1
            // and 2.
            uint driverId = 1;
            foreach (string zone in zones)
            {
                // The zone prefix is added only when more than one zone is loaded, so single-zone
                // output has no prefix.
                string tag = zones.Length > 1 ? "[zone " + zone + "] " : string.Empty;
                Device_Name device = new Device_Name { DriverID = driverId++ };
                // The handlers are attached before Initialize and Connect, so anything those calls
                // raise is printed too.
                device.PropertiesCommitted += values =>
                {
                    foreach (IPropertyValue value in values) Print(tag + "property " + value.Key + " = " + value.ObjectValue);
                };
                device.HostListenToEvents((label, e) =>
                    Print(tag + "event " + label + " " + string.Join(" ", e.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(e)))));
                device.Initialize();
                // A default is shown in brackets only when the setting has data with a non-empty
                // default value.
                foreach (UserAttribute setting in device.RetrieveUserAttributes())
                    Print(tag + "setting " + setting.ParameterId + ": " + setting.Label + " - " + setting.Description +
                        (setting.Data != null && !string.IsNullOrEmpty(setting.Data.DefaultValue) ? " [" + setting.Data.DefaultValue + "]" : string.Empty));
                // The settings are applied after Initialize and before Connect.
                device.DeviceProtocol.SetUserAttribute("DeviceIP", args[0]);
                device.DeviceProtocol.SetUserAttribute("DeviceACNumber", ac);
                device.DeviceProtocol.SetUserAttribute("DeviceZoneNumber", zone);
                device.Connect();
                drivers[zone] = device;
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") break;
                // Lines with no zone prefix go to the first zone listed.
                Device_Name target = drivers[zones[0]];
                int colon = line.IndexOf(':');
                // A prefix counts only if it names a loaded zone. "2: Cool" sends "Cool" to zone
                // 2, while "9: Cool" with no zone 9 sends the whole line, colon included, to the
                // first zone.
                if (colon > 0 && drivers.ContainsKey(line.Substring(0, colon).Trim()))
                {
                    target = drivers[line.Substring(0, colon).Trim()];
                    line = line.Substring(colon + 1).Trim();
                }
                // A failing line prints its exception message and the loop goes on.
                try { Print("result " + Run(target, line)); }
                catch (Exception ex) { Print("result failed: " + ex.Message); }
            }

            foreach (Device_Name device in drivers.Values)
            {
                device.Disconnect();
                device.Dispose();
            }
        }

        /// <summary>
        /// Tries the forms in this order: the four licensing names, a forced "command " prefix, a
        /// setpoint property with a whole number, the longest matching operation label, a public
        /// method whose name starts with "Force", and finally a plain command with any further
        /// words as arguments.
        /// </summary>
        private static string Run(Device_Name device, string line)
        {
            switch (line)
            {
                case "LicensingWebUrl": return device.LicensingWebUrl;
                case "IsPririVioLicensed": return device.IsPririVioLicensed.ToString();
                case "PririVioLicenseStatus": return JsonConvert.SerializeObject(device.PririVioLicenseStatus, Formatting.Indented);
                case "ValidatePririVioLicenseNow": return JsonConvert.SerializeObject(device.ValidatePririVioLicenseNow());
            }
            // 8 is the length of "command ".
            if (line.StartsWith("command ", StringComparison.Ordinal)) return device.HostCommand(line.Substring(8).Trim()).ToString();

            string[] words = line.Split(new[] { ' ' }, 2);
            int number;
            // Only names starting with "setpoint" with an integer value take this path.
            // "setpointCool 25.5" fails the parse and moves on to the later forms.
            if (words.Length == 2 && words[0].StartsWith("setpoint", StringComparison.Ordinal) && int.TryParse(words[1], out number))
                return device.HostSetProperty(words[0], number).ToString();

            // The longest label that matches the whole line, or its start followed by a space,
            // wins. If "Set" and "Set Temperature" were both labels, "Set Temperature 24" would
            // pick the longer one, with "24" as the argument.
            string label = device.HostOperations().Where(l => line == l || line.StartsWith(l + " ", StringComparison.Ordinal))
                .OrderByDescending(l => l.Length).FirstOrDefault();
            if (label != null)
            {
                // The argument is whatever follows the label, trimmed, or null when the line is
                // just the label.
                object result = device.HostRunOperation(label, line.Length > label.Length ? line.Substring(label.Length).Trim() : null);
                return result == null ? "done" : result.ToString();
            }

            // The method is looked up by the first word only. Public instance methods that do not
            // start with "Force" fall through to the plain command.
            MethodInfo method = typeof(Device_Name).GetMethod(words[0], BindingFlags.Public | BindingFlags.Instance);
            if (method != null && method.Name.StartsWith("Force", StringComparison.Ordinal))
            {
                // A parameterless method gets no arguments. Any other gets one string: the rest of
                // the line, or empty when there is none.
                method.Invoke(device, method.GetParameters().Length == 0 ? new object[0] : new object[] { words.Length > 1 ? words[1] : string.Empty });
                return "done";
            }
            // The words after the first are split on single spaces and passed as the command
            // arguments.
            return device.HostCommand(words[0], words.Length > 1 ? words[1].Split(' ') : new string[0]).ToString();
        }

        private static void Print(string text)
        {
            lock (Output) Console.WriteLine(text);
        }
    }
}
