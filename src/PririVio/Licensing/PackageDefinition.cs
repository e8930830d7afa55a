/*
 * Validates one package's identity, platform, web port, telemetry transport and reporting
 * interval, then freezes them; every property has a private setter that is assigned only in the
 * constructor. The runtime compares definitions by reference, so all instances of a package must
 * share one object rather than equal copies.
 */
using System;
using System.Text.RegularExpressions;

namespace PririVio.Licensing
{
    /// <summary>Immutable package identity and port profile shared by all identical instances.</summary>
    public sealed class PackageDefinition
    {
        public string Code { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Build { get; private set; }
        public string Platform { get; private set; }
        public int Port { get; private set; }
        public bool ExternalWeb { get; private set; }
        public TelemetryTransport Transport { get; private set; }
        public int HealthyIntervalSeconds { get; private set; }
        public Func<PririVioDiagnosticsReporter.TelemetryCredential> Credentials { get; private set; }
        public ISignedRuntimeTelemetry SignedRuntime { get; private set; }
        public Func<string[]> CompleteSourceRoster { get; private set; }
        public Action<string> Log { get; private set; }

        public PackageDefinition(string code, string name, string version, string build, string platform,
            int port, bool externalWeb, TelemetryTransport transport,
            Func<string[]> completeSourceRoster, Action<string> log,
            Func<PririVioDiagnosticsReporter.TelemetryCredential> credentials = null,
            int healthyIntervalSeconds = 604800,
            ISignedRuntimeTelemetry signedRuntime = null)
        {
            // Code must be 1 to 32 upper-case letters, digits or underscores: "LAMP_2" passes,
            // while "lamp" or an empty code fails, and a null code is checked as empty.
            if (!Regex.IsMatch(code ?? "", "^[A-Z0-9_]{1,32}$") || string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(build))
                throw new ArgumentException("Stable package identity, actual version and build are required.");
            if (platform != "CH" && platform != "SIMPL") throw new ArgumentException("Use the actual CH or SIMPL platform.");
            // An external web host may use any port from 1, but the built-in server needs a port
            // from 1024 upward, so port 80 is rejected unless externalWeb is true.
            var minimum = externalWeb ? 1 : 1024;
            if (port < minimum || port > 65535) throw new ArgumentOutOfRangeException("port");
            // Enum.IsDefined rejects a value cast from an integer that names no TelemetryTransport
            // member.
            if (!Enum.IsDefined(typeof(TelemetryTransport), transport))
                throw new ArgumentException("Select approved telemetry transport explicitly.");
            // Only two intervals are accepted, one minute or one week (604800 seconds); any other
            // value, such as 3600, throws.
            if (healthyIntervalSeconds != 60 &&
                healthyIntervalSeconds != 604800)
                throw new ArgumentOutOfRangeException("healthyIntervalSeconds", "Receiver accepts 60 or 604800 seconds.");

            Code = code; Name = name; Version = version; Build = build; Platform = platform;
            Port = port; ExternalWeb = externalWeb; Transport = transport;
            Credentials = credentials; CompleteSourceRoster = completeSourceRoster; Log = log;
            HealthyIntervalSeconds = healthyIntervalSeconds;
            SignedRuntime = signedRuntime;
        }
    }
}
