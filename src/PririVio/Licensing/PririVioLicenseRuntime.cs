/*
 * Shares one license client, diagnostics reporter, optional diagnostics exchange and optional
 * built-in web server per package code across all owners in the process. These are kept in a
 * static, reference-counted map guarded by one static lock. Each Acquire checks the caller's
 * settings against any existing entry, starts the client, registers a diagnostics provider, tries
 * the web server and returns a separate handle. Each handle's Dispose removes its own listeners
 * and provider; the last one tears the shared parts down. A failed web start is retried every 30
 * seconds, up to 20 consecutive failures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CLicClient = PririVio.Licensing.PririVioLicenseClient;
using CLicServer = PririVio.Licensing.PririVioLicenseWebServer;

namespace PririVio.Licensing
{
    /// <summary>Package-agnostic licensing runtime. Supply a real package identity, driver version and free web port.</summary>
    public sealed class PririVioLicenseRuntime : IDisposable
    {
        /// <summary>
        /// One entry per package code, shared by every handle acquired for it. Its fields are
        /// changed only while Sync is held, though handle properties read them without the lock.
        /// </summary>
        private sealed class SharedPackage
        {
            public string Key;
            public PackageDefinition Definition;
            public PackageDiagnosticsExchange Exchange;
            public CLicClient Client;
            public CLicServer Web;
            public PririVioDiagnosticsReporter Diagnostics;
            public string WebError;
            public int WebPort;
            /// <summary>
            /// Number of live handles; the Dispose that brings it to zero tears the entry down.
            /// </summary>
            public int References;
            public bool ExternalWeb;
            /// <summary>
            /// Consecutive failed web starts, reset to zero only by a successful start.
            /// </summary>
            public int WebStartAttempts;
            public Timer WebRetryTimer;
            public Action<string> Log;
        }

        private const int MaxWebStartAttempts = 20;
        private static readonly object Sync = new object();
        /// <summary>
        /// Acquire trims and upper-cases keys before use, and the comparer also ignores case.
        /// </summary>
        private static readonly Dictionary<string, SharedPackage> Packages =
            new Dictionary<string, SharedPackage>(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan WebRetryPeriod = TimeSpan.FromSeconds(30);
        private readonly string _key;
        private SharedPackage _shared;
        private bool _disposed;
        private Guid _providerId;
        private PackageInstance _instance;
        /// <summary>
        /// Handlers this handle added to the shared client, kept so its Dispose removes only these
        /// and leaves other handles' handlers in place.
        /// </summary>
        private Action<CLicClient.Snapshot> _listeners;

        /// <summary>
        /// Acquires with the definition's own code, name, version, port, log and hosting mode but
        /// no diagnostics provider, then binds the instance. If binding throws, this new reference
        /// is released before the exception is rethrown.
        /// </summary>
        public static PackageInstance Attach(PackageDefinition definition, PackageInstance instance)
        {
            if (definition == null || instance == null) throw new ArgumentNullException();
            var runtime = Acquire(definition.Code, definition.Name, definition.Version, definition.Port,
                definition.Log, null, null, definition.ExternalWeb, definition, instance);
            try { instance.Attach(runtime); return instance; }
            catch { runtime.Dispose(); throw; }
        }

        private PririVioLicenseRuntime(string key, SharedPackage shared) { _key = key; _shared = shared; }

        /// <summary>
        /// Each shorter overload fills its missing parameters with null or false and ends in the
        /// full Acquire below.
        /// </summary>
        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName,
            string driverVersion, int webPort)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName,
            string driverVersion, int webPort, Action<string> log)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, log, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName,
            string driverVersion, int webPort, Action<string> log,
            Func<PririVioDiagnosticsReporter.DiagnosticsData> diagnosticsProvider)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, log, diagnosticsProvider, null);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName,
            string driverVersion, int webPort, Action<string> log,
            Func<PririVioDiagnosticsReporter.DiagnosticsData> diagnosticsProvider,
            Func<PririVioDiagnosticsReporter.TelemetryCredential> telemetryCredentialProvider)
        {
            return Acquire(packageCode, packageName, driverVersion, webPort, log, diagnosticsProvider,
                telemetryCredentialProvider, false);
        }

        public static PririVioLicenseRuntime Acquire(string packageCode, string packageName,
            string driverVersion, int webPort, Action<string> log,
            Func<PririVioDiagnosticsReporter.DiagnosticsData> diagnosticsProvider,
            Func<PririVioDiagnosticsReporter.TelemetryCredential> telemetryCredentialProvider, bool useExternalWebServer,
            PackageDefinition definition = null, PackageInstance instance = null)
        {
            // Codes are trimmed and upper-cased first, so " lamp " and "LAMP" resolve to the same
            // shared entry; a blank code throws.
            string key = (packageCode ?? string.Empty).Trim().ToUpperInvariant();
            if (key.Length == 0) throw new ArgumentException("A package code is required.", "packageCode");
            int minimumPort = useExternalWebServer ? 1 : 1024;
            if (webPort < minimumPort || webPort > 65535)
                throw new ArgumentOutOfRangeException("webPort", useExternalWebServer ? "Use an external host port between 1 and 65535." : "Use a dedicated TCP port between 1024 and 65535.");
            lock (Sync)
            {
                SharedPackage shared;
                if (!Packages.TryGetValue(key, out shared))
                {
                    // Only a new entry is checked for a port clash, and only between built-in
                    // servers. A built-in port already held by another package throws, while
                    // external-host packages neither check nor block.
                    foreach (var entry in Packages)
                        if (!useExternalWebServer && entry.Value != null && !entry.Value.ExternalWeb && entry.Value.WebPort == webPort)
                            throw new InvalidOperationException(
                                "PririVio licensing TCP port " + webPort + " is already assigned to package " +
                                entry.Key + ".");

                    CLicClient client = new CLicClient(key, packageName, driverVersion);
                    if (definition != null) client.DriverBuildIdentity = definition.Build;
                    if (log != null) client.Diagnostic += log;
                    // With a definition, telemetry goes through a diagnostics exchange over signed
                    // V2 or legacy unsigned transport, as the definition selects. Without one, the
                    // reporter works from the client, driver version and port directly.
                    PackageDiagnosticsExchange exchange = definition == null ? null : new PackageDiagnosticsExchange(definition, client);
                    PririVioDiagnosticsReporter diagnostics = exchange == null ?
                        new PririVioDiagnosticsReporter(client, driverVersion, webPort, log) :
                        new PririVioDiagnosticsReporter(exchange, log,
                            definition.Transport == TelemetryTransport.AuthenticatedV2 ?
                                PririVioDiagnosticsReporter.ExchangeTransport.SignedV2 :
                                PririVioDiagnosticsReporter.ExchangeTransport.LegacyUnsigned);
                    if (exchange != null) client.ConfirmRuntimeRestriction = exchange.ConfirmRestriction;
                    shared = new SharedPackage
                    {
                        Key = key,
                        Definition = definition,
                        Exchange = exchange,
                        Client = client,
                        Diagnostics = diagnostics,
                        WebPort = webPort,
                        ExternalWeb = useExternalWebServer,
                        Log = log,
                        References = 0,
                        WebError = string.Empty
                    };
                    // The entry is stored with zero references; the increment below counts this
                    // caller for new and existing entries alike.
                    Packages[key] = shared;
                }
                else
                {
                    // A joining owner must pass the very same definition object, or null when the
                    // entry was made without one. Its driver version is trimmed, with a blank one
                    // becoming "unknown", and then compared ordinally with the client's.
                    if (!ReferenceEquals(shared.Definition, definition))
                        throw new InvalidOperationException("Use the same immutable PackageDefinition for every owner.");
                    if (!string.Equals(shared.Client.DriverVersion,
                            string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim(), StringComparison.Ordinal))
                        throw new InvalidOperationException("Instances of one package must use the same driver version in this process.");
                    if (shared.ExternalWeb != useExternalWebServer)
                        throw new InvalidOperationException("Instances of one package must use the same web-hosting mode.");
                    if (shared.WebPort != webPort)
                        throw new InvalidOperationException(
                            "PririVio package " + key + " is already running with licensing web port " +
                            shared.WebPort + "; another instance requested port " + webPort + ".");
                    // A later owner's log is adopted only when the entry has none yet.
                    if (shared.Log == null && log != null) shared.Log = log;
                }
                if (shared.Exchange != null) shared.Exchange.Register(instance);

                // The reference is counted before Start so that the handle's Dispose on a failed
                // start balances it. If this was the only reference, that Dispose tears the new
                // entry down again.
                shared.References++;
                PririVioLicenseRuntime handle = new PririVioLicenseRuntime(key, shared);
                handle._instance = instance;
                try
                {
                    shared.Client.Start();
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }

                handle._providerId = shared.Diagnostics.RegisterProvider(diagnosticsProvider, telemetryCredentialProvider);
                shared.Diagnostics.Start();
                // Returns at once if the server is already running or the entry uses an external
                // host.
                TryStartWebLocked(shared);
                return handle;
            }
        }

        private static void TryStartWebLocked(SharedPackage shared)
        {
            if (shared == null || shared.ExternalWeb || shared.References <= 0 || shared.Web != null) return;
            // The count is reset only by a success. After 20 consecutive failures, every later
            // call returns here, and the built-in server is not tried again until the entry is
            // rebuilt after its last release.
            if (shared.WebStartAttempts >= MaxWebStartAttempts)
            {
                StopWebRetryLocked(shared);
                return;
            }

            // Counted before the attempt, so the first failure logs attempt 1.
            shared.WebStartAttempts++;
            CLicServer web = null;
            try
            {
                web = new CLicServer(shared.Client, shared.WebPort, shared.Log);
                web.Start();
                shared.Web = web;
                shared.WebError = string.Empty;
                shared.WebStartAttempts = 0;
                StopWebRetryLocked(shared);
                SafeLog(shared, "PririVio licensing web server ready on " + web.Url);
            }
            catch (Exception ex)
            {
                shared.WebError = ex.Message ?? "Unknown direct HTTP server error.";
                try { if (web != null) web.Dispose(); }
                catch { }
                shared.Web = null;
                SafeLog(shared, "PririVio licensing web server start attempt " + shared.WebStartAttempts +
                    " failed on TCP " + shared.WebPort + ": " + shared.WebError);
                // No new timer is created after the 20th failure. An existing one ticks once more,
                // and that tick reaches the limit check above, which stops it.
                if (shared.WebStartAttempts < MaxWebStartAttempts)
                    EnsureWebRetryLocked(shared);
            }
        }

        private static void EnsureWebRetryLocked(SharedPackage shared)
        {
            if (shared.WebRetryTimer != null) return;
            // First tick after 30 seconds, then every 30 seconds, with the entry as state; ticks
            // run on thread-pool threads and take Sync themselves.
            shared.WebRetryTimer = new Timer(WebRetryCallback, shared, WebRetryPeriod, WebRetryPeriod);
        }

        private static void WebRetryCallback(object state)
        {
            SharedPackage shared = state as SharedPackage;
            if (shared == null) return;
            lock (Sync)
            {
                // A tick arriving after the last release, or after a start has already succeeded,
                // only stops the timer.
                if (shared.References <= 0 || shared.Web != null)
                {
                    StopWebRetryLocked(shared);
                    return;
                }
                TryStartWebLocked(shared);
            }
        }

        private static void StopWebRetryLocked(SharedPackage shared)
        {
            if (shared == null || shared.WebRetryTimer == null) return;
            try { shared.WebRetryTimer.Dispose(); }
            catch { }
            shared.WebRetryTimer = null;
        }

        /// <summary>
        /// Exceptions from the log callback are swallowed so they cannot abort a web start or a
        /// retry tick.
        /// </summary>
        private static void SafeLog(SharedPackage shared, string message)
        {
            if (shared == null || shared.Log == null) return;
            try { shared.Log(message ?? string.Empty); }
            catch { }
        }

        /// <summary>
        /// Handle properties read _shared without the lock and fall back to empty, zero, false or
        /// null once this handle is disposed.
        /// </summary>
        public string PackageCode { get { return _shared == null ? string.Empty : _shared.Client.PackageCode; } }
        public string PackageName { get { return _shared == null ? string.Empty : _shared.Client.PackageName; } }
        public int WebPort { get { return _shared == null ? 0 : _shared.WebPort; } }

        /// <summary>
        /// Handlers are forwarded to the shared client's event and recorded in _listeners. Adding
        /// after Dispose throws; removing after Dispose does nothing.
        /// </summary>
        public event Action<CLicClient.Snapshot> StateChanged
        {
            add
            {
                lock (Sync)
                {
                    if (_disposed) throw new ObjectDisposedException("PririVioLicenseRuntime");
                    if (_shared != null)
                    {
                        _listeners += value;
                        _shared.Client.StateChanged += value;
                    }
                }
            }
            remove
            {
                lock (Sync)
                {
                    if (_shared != null)
                    {
                        _listeners -= value;
                        _shared.Client.StateChanged -= value;
                    }
                }
            }
        }
        public bool CanRun { get { return _shared != null && _shared.Client.CanRun; } }
        public bool ShouldBlockCommands { get { return !CanRun; } }
        public bool WebAvailable { get { return _shared != null && _shared.Web != null; } }
        public string WebError { get { return _shared == null ? string.Empty : _shared.WebError; } }
        /// <summary>
        /// For an external host the URL is empty. Before the built-in server runs, the URL is built
        /// from the local IPv4 address and the port: port 8080 gives a URL ending
        /// ":8080/Licensing", with placeholder text when no address is found.
        /// </summary>
        public string WebUrl
        {
            get
            {
                if (_shared == null || _shared.ExternalWeb) return string.Empty;
                if (_shared.Web != null) return _shared.Web.Url;
                string ip = CLicClient.GetLocalIPv4Address();
                return "http://" + (string.IsNullOrWhiteSpace(ip) ? "<processor-ip>" : ip) + ":" + _shared.WebPort.ToString() + "/Licensing";
            }
        }
        public bool UsesExternalWebServer { get { return _shared != null && _shared.ExternalWeb; } }
        public bool DiagnosticsEnabled { get { return _shared != null && _shared.Diagnostics != null && _shared.Diagnostics.Enabled; } }
        public string DiagnosticsEndpointUrl { get { return _shared != null && _shared.Diagnostics != null ? _shared.Diagnostics.EndpointUrl : string.Empty; } }
        /// <summary>
        /// Any exception from an immediate send is swallowed.
        /// </summary>
        public void SendDiagnosticsNow() { try { if (_shared != null && _shared.Diagnostics != null) _shared.Diagnostics.SendNow(); } catch { } }
        public CLicClient.Snapshot Snapshot { get { return _shared == null ? null : _shared.Client.GetSnapshot(); } }
        public CLicClient.OperationResult ValidateNow()
        {
            return _shared == null ? CLicClient.OperationResult.Fail("The PririVio licensing runtime is unavailable.") :
                _shared.Client.CheckLicense();
        }
        public CLicClient.OperationResult CheckLicense()
        {
            // The field is read once into a local so a concurrent Dispose cannot null it between
            // the check and the call.
            SharedPackage shared = _shared;
            return shared == null ? CLicClient.OperationResult.Fail("Licensing runtime unavailable.") : shared.Client.CheckLicense();
        }

        /// <summary>
        /// A second call returns at once. Only this handle's recorded listeners are removed from
        /// the shared client, one delegate at a time from the invocation list.
        /// </summary>
        public void Dispose()
        {
            lock (Sync)
            {
                if (_disposed) return;
                _disposed = true;
                if (_shared == null) return;
                if (_listeners != null)
                    foreach (Action<CLicClient.Snapshot> listener in _listeners.GetInvocationList())
                        _shared.Client.StateChanged -= listener;
                _listeners = null;

                _shared.Diagnostics.RemoveProvider(_providerId);
                if (_shared.Exchange != null && _instance != null) _shared.Exchange.Remove(_instance);
                _shared.References--;
                // The last release stops the retry timer, disposes the exchange, diagnostics, web
                // server and client in that order, and removes the entry so a later Acquire builds
                // a fresh one.
                if (_shared.References <= 0)
                {
                    StopWebRetryLocked(_shared);
                    if (_shared.Exchange != null) _shared.Exchange.Dispose();
                    try { if (_shared.Diagnostics != null) _shared.Diagnostics.Dispose(); } catch { }
                    try { if (_shared.Web != null) _shared.Web.Dispose(); } catch { }
                    try { if (_shared.Client != null) _shared.Client.Dispose(); } catch { }
                    Packages.Remove(_key);
                }
                _shared = null;
            }
        }
    }
}
