using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace GalteNex.Tests
{
    /// <summary>The licence store the driver keeps on the processor; tests clean up what they change.</summary>
    internal static class Store
    {
        public const string Directory = "/user/ThirdPartyDrivers/Storage/PririVioLicensing";
        public const string Receipt = Directory + "/GALTENEX.license.v4.json";

        private static readonly Dictionary<string, byte[]> Kept = new Dictionary<string, byte[]>();

        /// <summary>The state saved before the tests ran is set aside, and put back when they end.</summary>
        [ModuleInitializer]
        internal static void KeepWhatWasThere()
        {
            if (System.IO.Directory.Exists(Directory))
                foreach (string file in System.IO.Directory.GetFiles(Directory, "GALTENEX*")) Kept[file] = File.ReadAllBytes(file);
            Clear();
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                Clear();
                foreach (KeyValuePair<string, byte[]> file in Kept) File.WriteAllBytes(file.Key, file.Value);
            };
        }

        public static void Clear()
        {
            if (!System.IO.Directory.Exists(Directory)) return;
            foreach (string file in System.IO.Directory.GetFiles(Directory, "GALTENEX*")) File.Delete(file);
        }

        /// <summary>Edits the saved trial time by hand, in the receipt and its backup.</summary>
        public static void Alter()
        {
            foreach (string file in new[] { Receipt, Receipt + ".bak" })
            {
                if (!File.Exists(file)) continue;
                JObject record = JObject.Parse(File.ReadAllText(file));
                record["trial_elapsed_ms"] = 0;
                record["trial_consumed"] = !(bool)record["trial_consumed"];
                File.WriteAllText(file, record.ToString());
            }
        }
    }
}
