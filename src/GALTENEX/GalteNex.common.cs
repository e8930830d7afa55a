/*
 * Holds a one-time telemetry policy for this assembly and lazily builds the licensing package
 * definition from it. ConfigureExistingTelemetry must run before anything first reads Definition.
 * Both share the Sync lock, and once either has stored state the policy is frozen, so the
 * definition always matches the transport, credential provider and journal in effect when it was
 * built. Without configuration, the Compatibility default with no providers is used.
 */
using System;
using PririVio.Licensing;

namespace GALTENEX
{
    public static class GalteNexInstallation
    {
        private static readonly object Sync = new object();
        private static TelemetryTransport _transport = TelemetryTransport.Compatibility;
        private static PackageDefinition _definition;
        private static bool _configured;
        private static Func<PririVioDiagnosticsReporter.TelemetryCredential> _credentials;
        private static ISignedRuntimeTelemetry _journal;

        public static void ConfigureExistingTelemetry(TelemetryTransport mode,
            Func<PririVioDiagnosticsReporter.TelemetryCredential> credentials = null,
            ISignedRuntimeTelemetry durableJournal = null)
        {
            // Rejects values cast from integers that name no TelemetryTransport member, before any
            // state is touched.
            if (!Enum.IsDefined(typeof(TelemetryTransport), mode)) throw new ArgumentOutOfRangeException("mode");
            lock (Sync)
            {
                // A second call, or a call after Definition was first read, throws, so stored
                // policy and built definition cannot disagree.
                if (_configured || _definition != null)
                    throw new InvalidOperationException(
                        "Installation telemetry policy is already fixed for this loaded assembly.");
                if (mode == TelemetryTransport.Compatibility && (credentials != null || durableJournal != null))
                    throw new ArgumentException(
                        "Signed providers cannot be used with compatibility transport.");
                _transport = mode;
                _credentials = credentials;
                _journal = durableJournal;
                _configured = true;
            }
        }
        internal static PackageDefinition Definition
        {
            get
            {
                lock (Sync)
                {
                    // Built once, on first read, from the policy current at that moment. 48191 is
                    // also the port in the installer's licensing URL.
                    if (_definition == null)
                        _definition = new PackageDefinition("GALTENEX",
                            "GalteNex MyAir & MyAir+",
                            PririVioBuildMetadata.ReadDriverVersion("Device_Name.json"),
                            PririVioBuildMetadata.ReadBuildIdentity("Device_Name.json"),
                            "CH", 48191, false, _transport, delegate { return null; },
                            Device_Name.LogDebug, _credentials, 604800, _journal);
                    return _definition;
                }
            }
        }
    }
}
