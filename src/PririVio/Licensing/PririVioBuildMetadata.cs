/*
 * Reads build metadata from the assembly's embedded JSON resources once, at type initialization,
 * into a map keyed by resource name without regard to case. Each resource contributes its
 * GeneralInformation object, taken either from the top level or from under
 * CrestronSerialDeviceApi. Resources that fail to parse or lack that object are skipped silently.
 * The three lookups then search this map for a driver version, a build identity or a version date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public static class PririVioBuildMetadata
    {
        private static readonly Dictionary<string, JObject> Information = ReadInformation();

        private static Dictionary<string, JObject> ReadInformation()
        {
            var values = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            var assembly = typeof(PririVioBuildMetadata).Assembly;
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        var payload = JObject.Parse(reader.ReadToEnd());
                        var information = payload["GeneralInformation"] ?? payload["CrestronSerialDeviceApi"]?["GeneralInformation"];
                        if (information is JObject section)
                            values[resourceName] = section;
                    }
                }
                catch
                {
                }
            }
            return values;
        }

        public static string ReadDriverVersion(string resourceFile)
        {
            if (!string.IsNullOrEmpty(resourceFile))
            {
                foreach (var pair in Information)
                {
                    // Matches the full resource name or a name ending in "." plus the file, e.g.
                    // "PririVio.Drivers.Lamp.json" for "Lamp.json".
                    if (!pair.Key.Equals(resourceFile, StringComparison.OrdinalIgnoreCase) &&
                        !pair.Key.EndsWith("." + resourceFile, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var value = (string)pair.Value["DriverVersion"];
                    if (!string.IsNullOrWhiteSpace(value))
                        return value.Trim();
                }
            }
            // With an empty argument, or when no match has a non-blank DriverVersion, the
            // assembly's own version is returned instead.
            return typeof(PririVioBuildMetadata).Assembly.GetName().Version.ToString();
        }

        public static string ReadBuildIdentity(string resourceFile)
        {
            foreach (var pair in Information)
            {
                // Unlike ReadDriverVersion, only a suffix match counts here, so passing the whole
                // resource name finds nothing. The first non-blank identity is returned untrimmed.
                if (!pair.Key.EndsWith("." + resourceFile, StringComparison.OrdinalIgnoreCase)) continue;
                var identity = (string)pair.Value["BuildIdentity"];
                if (!string.IsNullOrWhiteSpace(identity)) return identity;
            }
            throw new InvalidOperationException("Embedded build identity is required.");
        }

        public static string ReadVersionDate(string driverVersion)
        {
            string value = null;
            foreach (var pair in Information)
            {
                // Every resource whose DriverVersion matches exactly is checked. If two of them
                // give different non-blank dates, for example A and B, the result is ambiguous and
                // "Not specified" is returned.
                if (!string.Equals((string)pair.Value["DriverVersion"], driverVersion, StringComparison.Ordinal))
                    continue;
                var date = (string)pair.Value["VersionDate"];
                if (string.IsNullOrWhiteSpace(date)) continue;
                if (value != null && value != date) return "Not specified";
                value = date;
            }
            return value ?? "Not specified";
        }
    }
}
