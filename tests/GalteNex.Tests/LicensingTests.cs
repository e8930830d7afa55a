/*
 * Tests licensing through raw TCP requests to the page and through direct calls to
 * `PririVioLicenseClient`, `PririVioLicenseRuntime`, `PririVioDiagnosticsReporter` and
 * `PackageInstance`. Tests that need their own runtime use their own package code and port (48192
 * to 48194), apart from the driver's 48191. `Send`, `Get`, `Check` and `PageAnswers` are shared
 * with the other test classes. `Store.Clear` resets the saved record so that trial state does not
 * carry from one test into the next.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GALTENEX;
using Newtonsoft.Json.Linq;
using PririVio.Licensing;
using Xunit;

namespace GalteNex.Tests
{
    /// <summary>The licensing jobs, through the running driver or the library's calls.</summary>
    public class LicensingTests
    {
        /// <summary>
        /// Only a successful TCP connect counts; no request is sent. The tests use this to prove
        /// that the page has stopped listening.
        /// </summary>
        internal static bool PageAnswers(int port = 48191)
        {
            try { using (TcpClient client = new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>Sends raw request text to the licensing page and returns the whole reply.</summary>
        internal static string Send(string request, int port = 48191)
        {
            // Reads until the page closes the connection. A 10 s read timeout surfaces as an
            // `IOException`, which is caught, so a page that keeps the connection open returns
            // whatever arrived by then.
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 10000;
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                System.IO.MemoryStream reply = new System.IO.MemoryStream();
                byte[] buffer = new byte[8192];
                int read;
                try { while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) reply.Write(buffer, 0, read); }
                catch (System.IO.IOException) { }
                return Encoding.UTF8.GetString(reply.ToArray());
            }
        }

        /// <summary>
        /// Lines in `extra` go just before the blank line that ends the headers, so each one must
        /// end in "\r\n".
        /// </summary>
        internal static string Get(string path, string host = "127.0.0.1:48191", string extra = "")
        {
            return Send("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n" + extra + "\r\n");
        }

        /// <summary>
        /// Sends a same-origin POST with an empty body. A null token leaves out the
        /// `X-PririVio-Check` header entirely, rather than sending it empty.
        /// </summary>
        internal static string Check(string token)
        {
            return Send("POST /api/license/check HTTP/1.1\r\nHost: 127.0.0.1:48191\r\nOrigin: http://127.0.0.1:48191\r\n" +
                (token == null ? string.Empty : "X-PririVio-Check: " + token + "\r\n") + "Content-Length: 0\r\n\r\n");
        }

        /// <summary>
        /// Returns everything after the first blank line, which is the reply body.
        /// </summary>
        private static string Body(string reply) { return reply.Substring(reply.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4); }
        /// <summary>
        /// Gives the base64 SHA-256 of the UTF-8 text, which is the form a Content-Security-Policy
        /// `'sha256-…'` source uses.
        /// </summary>
        private static string Sha256(string text) { using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text))); }

        [Fact]
        public void TheLicensingPageShowsTheTrialAndChecksWithItsToken()
        {
            using (DriverHost host = DriverHost.Create())
            {
                string page = Get("/Licensing");
                Assert.StartsWith("HTTP/1.1 200 OK", page);
                Assert.Contains("24-hour test allowance", page);
                Assert.Contains("value=\"" + host.Device.PririVioLicenseStatus.ProcessorMac + "\"", page);
                Assert.Contains("id=\"copy-processor-mac\"", page);
                string policy = Regex.Match(page, "Content-Security-Policy: (.*)\r\n").Groups[1].Value;
                // `Singleline` lets `.` match across line breaks. The hash is recomputed over the
                // exact text between the tags, so the policy matches only if it was computed over
                // the same bytes the page serves.
                Assert.Contains("'sha256-" + Sha256(Regex.Match(page, "<script>(.*)</script>", RegexOptions.Singleline).Groups[1].Value) + "'", policy);
                Assert.Contains("'sha256-" + Sha256(Regex.Match(page, "<style>(.*)</style>", RegexOptions.Singleline).Groups[1].Value) + "'", policy);
                // A Host of the processor's own IPv4 address with the port is accepted as well as
                // loopback.
                Assert.StartsWith("HTTP/1.1 200 OK", Get("/Licensing", PririVioLicenseClient.GetLocalIPv4Address() + ":48191"));

                // The token embedded in the served page is what authorizes a check; `Check`
                // without it was refused with 403 in `LicensingRuleTests`.
                string token = Regex.Match(page, "data-request-token=\"([^\"]+)\"").Groups[1].Value;
                string check = Check(token);
                Assert.StartsWith("HTTP/1.1 202 Accepted", check);
                Assert.Contains("test allowance", (string)JObject.Parse(Body(check))["message"]);

                Assert.True((bool)JObject.Parse(Body(Get("/api/license")))["CommissioningTrialActive"]);
                string diagnostics = Get("/api/license/diagnostics");
                Assert.Contains("Content-Disposition: attachment; filename=licensing-support.json", diagnostics);
                Assert.True((bool)JObject.Parse(Body(diagnostics))["NoCredentialValues"]);
                Assert.StartsWith("OK GALTENEX model=", Body(Get("/health")));
                Assert.Contains("Location: /Licensing", Get("/"));
                Assert.StartsWith("HTTP/1.1 200 OK", Get("/styles.css"));
                Assert.Contains("/api/license/check", Get("/license-ui.js"));
            }
        }

        /// <summary>
        /// The first start saves a trial record and a later start accepts it. After `Store.Alter`
        /// the record grants nothing and the trial counts as used up.
        /// </summary>
        [Fact]
        public void TheFirstStartSavesTheTrialALaterStartVerifiesItAndAnAlteredRecordGrantsNone()
        {
            // Clearing first makes the next `DriverHost` a true first start that must write the
            // receipt.
            Store.Clear();
            try
            {
                using (DriverHost first = DriverHost.Create()) Assert.True(first.Device.IsPririVioLicensed);
                JObject saved = JObject.Parse(System.IO.File.ReadAllText(Store.Receipt));
                Assert.Equal("GALTENEX", (string)saved["package_code"]);
                Assert.False(string.IsNullOrEmpty((string)saved["trial_started_utc"]));

                using (DriverHost later = DriverHost.Create())
                    Assert.Equal("CommissioningTrial", later.Device.PririVioLicenseStatus.Status);

                Store.Alter();
                using (DriverHost altered = DriverHost.Create())
                {
                    Assert.False(altered.Device.IsPririVioLicensed);
                    Assert.False(altered.Device.PririVioLicenseStatus.CommissioningTrialActive);
                    // The altered record still marks the trial as consumed, so changing the record
                    // cannot restart the trial.
                    Assert.True(altered.Device.PririVioLicenseStatus.CommissioningTrialConsumed);
                }
            }
            finally { Store.Clear(); }
        }

        /// <summary>
        /// `ValidatePririVioLicenseNow` reports success at once while the check goes on in the
        /// background. Once the check finishes with the cloud unreachable, the saved trial stays
        /// active and the page says so.
        /// </summary>
        [Fact]
        public void AManualCheckFindsTheCloudUnreachableAndTheTrialGoesOn()
        {
            using (DriverHost host = DriverHost.Create())
            {
                // The time is taken before the call, so only a reachability result from this check
                // can satisfy the wait, not an older one.
                DateTime before = DateTime.UtcNow;
                Assert.True(host.Device.ValidatePririVioLicenseNow().Success);
                DriverHost.WaitFor(() =>
                {
                    PririVioLicenseClient.Snapshot s = host.Device.PririVioLicenseStatus;
                    return !s.LicenseCheckInProgress && s.AwsReachabilityUtc >= before;
                }, "the check to finish", 20000);
                PririVioLicenseClient.Snapshot status = host.Device.PririVioLicenseStatus;
                Assert.Equal("Offline", status.AwsReachability);
                Assert.True(status.CommissioningTrialActive);
                Assert.Contains("AWS could not be reached; saved license state is retained", Get("/Licensing"));
            }
        }

        /// <summary>
        /// The reporter uses its own package code and port, 48192, and logs through
        /// `ConcurrentQueue.Enqueue`, so log lines are added and read safely across threads.
        /// </summary>
        [Fact]
        public void DiagnosticsRecordTheFailedSendAndBackOff()
        {
            var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
            using (PririVioLicenseClient client = new PririVioLicenseClient("GALTENEX_DIAG", "Diagnostics", "1.0"))
            using (PririVioDiagnosticsReporter reporter = new PririVioDiagnosticsReporter(client, "1.0", 48192, log.Enqueue))
            {
                reporter.SendNow();
                DriverHost.WaitFor(() => reporter.GetDebugStatus().Contains("Sending=False") &&
                    log.Any(l => l.StartsWith("PririVio telemetry failed", StringComparison.Ordinal)), "the failed send", 20000);
                string status = reporter.GetDebugStatus();
                Assert.Contains("Attempted=True Outcome=HTTPS_", status);
                // After the failure the next retry must be between 240 and 300 seconds away.
                Assert.InRange(int.Parse(Regex.Match(status, "NextRetrySeconds=([0-9]+)").Groups[1].Value), 240, 300);
                // This second send falls inside that wait, so it must not start sending:
                // `Sending=False` is checked immediately, without waiting.
                reporter.SendNow();
                Assert.Contains("Sending=False", reporter.GetDebugStatus());
            }
            Store.Clear();
        }

        /// <summary>
        /// `Acquire` normalizes the package code, so " galtenex_lib " reaches the same runtime and
        /// the same driver session. A different code or a different version on the same port is
        /// refused, and so is attaching a definition for that code. The page on 48193 keeps
        /// answering until the last handle is released.
        /// </summary>
        [Fact]
        public void OnePackageCodeSharesOneRuntimeAndMismatchesAreRefused()
        {
            PririVioLicenseRuntime first = PririVioLicenseRuntime.Acquire("GALTENEX_LIB", "Library", "1.0", 48193);
            PririVioLicenseRuntime second = PririVioLicenseRuntime.Acquire(" galtenex_lib ", "Library", "1.0", 48193);
            try
            {
                Assert.Equal(first.Snapshot.DriverSessionId, second.Snapshot.DriverSessionId);
                Assert.Throws<InvalidOperationException>(() => PririVioLicenseRuntime.Acquire("GALTENEX_OTHER", "Other", "1.0", 48193));
                Assert.Throws<InvalidOperationException>(() => PririVioLicenseRuntime.Acquire("GALTENEX_LIB", "Library", "2.0", 48193));
                var definition = new PackageDefinition("GALTENEX_LIB", "Library", "1.0", "b1", "CH", 48193, false,
                    TelemetryTransport.Compatibility, null, null);
                Assert.Throws<InvalidOperationException>(() => PririVioLicenseRuntime.Attach(definition, new PackageInstance("x1", () => null, a => true)));
                first.Dispose();
                Assert.True(PageAnswers(48193));
            }
            finally { first.Dispose(); second.Dispose(); Store.Clear(); }
            Assert.False(PageAnswers(48193), "the page still answers after the last handle was released");
        }

        [Fact]
        public void APackageInstanceDispatchesOnlyWhilePermitted()
        {
            var definition = new PackageDefinition("GALTENEX_PI", "Instances", "1.0", "b1", "CH", 48194, false,
                TelemetryTransport.Compatibility, null, null);
            // The permit lambda captures `allow`, so setting it to true in `finally` changes what
            // `refusing` answers from then on.
            bool allow = false;
            PackageInstance refusing = PririVioLicenseRuntime.Attach(definition, new PackageInstance("r1", () => null, a => allow));
            PackageInstance accepting = PririVioLicenseRuntime.Attach(definition, new PackageInstance("a1", () => null, a => true));
            try
            {
                int runs = 0;
                // `TryDispatch` runs the action only when the instance's permit returns true, and
                // reports whether it ran. `runs` ending at 1 shows the refused action never
                // executed.
                Assert.False(refusing.TryDispatch(() => runs++));
                Assert.True(accepting.TryDispatch(() => runs++));
                Assert.Equal(1, runs);
                // Disposing is itself refused while the permit is false; `finally` allows it first
                // so both instances are released.
                Assert.Throws<InvalidOperationException>(() => refusing.Dispose());
            }
            finally { allow = true; refusing.Dispose(); accepting.Dispose(); Store.Clear(); }
            // After disposal, dispatch is refused even though the permit now returns true.
            Assert.False(accepting.TryDispatch(() => { }));
        }

        /// <summary>
        /// Reads version and build identity from Device_Name.json. It then checks that telemetry
        /// can be configured only before the definition exists, and only once.
        /// </summary>
        [Fact]
        public void TelemetryIsConfiguredOnceBeforeFirstUseAndBuildMetadataComesFromTheDriverJson()
        {
            Assert.Equal("2.2.0", PririVioBuildMetadata.ReadDriverVersion("Device_Name.json"));
            Assert.Equal("GALTENEX-CH-2.2.0-1", PririVioBuildMetadata.ReadBuildIdentity("Device_Name.json"));
            Assert.Equal("2026-12-13", PririVioBuildMetadata.ReadVersionDate("2.2.0"));
            Assert.Equal("2.2.0", GalteNexInstallation.Definition.Version);
            Assert.Throws<InvalidOperationException>(() => GalteNexInstallation.ConfigureExistingTelemetry(TelemetryTransport.Compatibility));

            // A freshly loaded driver assembly has not built its definition yet.
            var context = new System.Runtime.Loader.AssemblyLoadContext("fresh", true);
            try
            {
                var assembly = context.LoadFromAssemblyPath(typeof(Device_Name).Assembly.Location);
                Type installation = assembly.GetType("GALTENEX.GalteNexInstallation");
                Type transport = assembly.GetType("PririVio.Licensing.TelemetryTransport");
                var configure = installation.GetMethod("ConfigureExistingTelemetry");
                Func<int, object, Exception> call = (mode, credentials) =>
                {
                    // Invoking by reflection wraps any exception in `TargetInvocationException`.
                    // The lambda returns the inner exception so the asserts see the real type, or
                    // null when the call succeeded.
                    try { configure.Invoke(null, new[] { Enum.ToObject(transport, mode), credentials, null }); return null; }
                    catch (System.Reflection.TargetInvocationException ex) { return ex.InnerException; }
                };
                // The provider must be a `Func` over the fresh assembly's own
                // `TelemetryCredential` type, so the delegate is built from an expression that
                // returns null and compiled at run time.
                Type credentialType = typeof(Func<>).MakeGenericType(assembly.GetType("PririVio.Licensing.PririVioDiagnosticsReporter+TelemetryCredential"));
                object provider = System.Linq.Expressions.Expression.Lambda(credentialType,
                    System.Linq.Expressions.Expression.Constant(null, credentialType.GetGenericArguments()[0])).Compile();
                // With the same provider, mode 0 is refused with `ArgumentException` and mode 1 is
                // accepted. A repeat of mode 1 is refused, so telemetry can be configured only
                // once.
                Assert.IsType<ArgumentException>(call(0, provider));
                Assert.Null(call(1, provider));
                Assert.IsType<InvalidOperationException>(call(1, provider));
            }
            finally { context.Unload(); }
        }
    }
}
