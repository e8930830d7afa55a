/*
 * Sends best-effort diagnostics reports by HTTPS POST on a timer. The JSON body comes either from
 * a license client snapshot plus registered metadata callbacks, or from an injected exchange
 * object. A System.Threading.Timer ticks TimerCallback, which checks the shared schedule
 * (_nextSend, _sending, _failures) under _sync and hands the send itself to a thread-pool work
 * item running SendCore. SendCore size-checks the body, adds HMAC-SHA256 headers when the
 * authenticated endpoint is selected, and validates a bounded acknowledgement. Complete then sets
 * the next deadline from exponential backoff, a heartbeat or a cadence interval. Timer-driven
 * sends begin only after Start, and Dispose unsubscribes and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    /// <summary>
    /// At most one send is in flight at a time, guarded by _sending, and every mutable scheduling
    /// field is read and written under _sync.
    /// </summary>
    public sealed class PririVioDiagnosticsReporter : IDisposable
    {
        public const string DiagnosticsEndpointUrl = "https://telemetry.licensing-service.example/post-instance-diagnostics";
        public const string AuthenticatedEndpointUrl = "https://telemetry.licensing-service.example/third-party/crestron/v2/diagnostics";
        private const long HeartbeatMs = 21600000; // 6 hours
        /// <summary>
        /// Floor between attempts: license-change, manual and runtime-change triggers never
        /// schedule sooner than this after _lastAttempt, and it is the post-success delay when an
        /// exchange is present.
        /// </summary>
        private const long MinimumSendMs = 60000; // one minute

        /// <summary>
        /// Metadata returned by a registered provider callback; BuildPayload omits or defaults
        /// members that are null, blank or out of range.
        /// </summary>
        public sealed class DiagnosticsData
        {
            public string Platform { get; set; }
            public string Status { get; set; }
            public string CrestronHomeVersion { get; set; }
            public string ProcessorFirmware { get; set; }
            public string Location { get; set; }
            public int? RuntimeErrorCount { get; set; }
            public ProcessorRuntimeData ProcessorRuntime { get; set; }
            public HomeData Home { get; set; }
        }

        public sealed class ProcessorRuntimeData
        {
            public string Status { get; set; }
            public int? TotalDevices { get; set; }
            public int? ThreadsRunning { get; set; }
            public int? MemoryInUsePercent { get; set; }
            public double? RamTotal { get; set; }
            public double? RamInUse { get; set; }
        }

        public sealed class HomeData
        {
            public string SystemGuid { get; set; }
            public string SystemName { get; set; }
            public string ProjectFileVersion { get; set; }
        }
        /// <summary>
        /// BuildAuthentication requires an id of 12 to 80 letters, digits, '_' or '-', and a secret
        /// of exactly 64 lowercase hex characters.
        /// </summary>
        public sealed class TelemetryCredential
        {
            public string CredentialId { get; set; }
            public string ClientSecret { get; set; }
        }

        /// <summary>
        /// Picked only by the internal constructor; SignedV2 selects the authenticated endpoint
        /// from the start.
        /// </summary>
        internal enum ExchangeTransport { SignedV2, LegacyUnsigned }

        private readonly PririVioLicenseClient _client;
        /// <summary>
        /// When non-null, this replaces payload building, credential lookup and acknowledgement
        /// checks, and switches the poll period to one second.
        /// </summary>
        private readonly IDiagnosticsExchange _exchange;
        /// <summary>
        /// The same object as _exchange when it also implements IDiagnosticsCadence, otherwise
        /// null; it drives early refresh and the post-success interval.
        /// </summary>
        private readonly IDiagnosticsCadence _cadence;
        private readonly string _driverVersion;
        private readonly int _webPort;
        private readonly Action<string> _log;
        private readonly object _sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Keyed by the id RegisterProvider returns, so RemoveProvider can drop a metadata callback
        /// and its credential callback together.
        /// </summary>
        private readonly Dictionary<Guid, Func<DiagnosticsData>> _providers = new Dictionary<Guid, Func<DiagnosticsData>>();
        private readonly Dictionary<Guid, Func<TelemetryCredential>> _credentials = new Dictionary<Guid, Func<TelemetryCredential>>();
        private bool _authenticatedMode;
        private Timer _timer;
        private bool _started;
        private bool _disposed;
        private bool _sending;
        private int _failures;
        /// <summary>
        /// Measured on _clock, so the first send is due no earlier than 15 seconds after
        /// construction.
        /// </summary>
        private long _nextSend = 15000;
        /// <summary>
        /// Starting one minute below zero makes Max(Now, _lastAttempt + MinimumSendMs) equal Now
        /// before any attempt, since -60000 + 60000 = 0.
        /// </summary>
        private long _lastAttempt = -MinimumSendMs;
        /// <summary>
        /// Bumped by each trigger; Complete compares it with the version captured at send time to
        /// spot changes that arrived during a send.
        /// </summary>
        private int _changeVersion;
        private string _decision = string.Empty;
        private string _reason = "load";
        private DateTime? _lastSuccessUtc;
        private string _lastOutcome = "Not attempted";
        /// <summary>
        /// Monotonic milliseconds from a Stopwatch, so scheduling does not follow wall-clock
        /// changes.
        /// </summary>
        private long Now { get { return _clock.ElapsedMilliseconds; } }
        /// <summary>
        /// NextRetrySeconds rounds up: 1500 ms left gives (1500 + 999) / 1000 = 2, and a past-due
        /// deadline clamps to 0. Attempted turns true once _lastAttempt is set from Now, because
        /// its initial value is negative.
        /// </summary>
        internal string GetDebugStatus()
        {
            lock (_sync)
            {
                return "Attempted=" + (_lastAttempt >= 0).ToString()
                    + " Outcome=" + _lastOutcome
                    + " Sending=" + _sending.ToString()
                    + " NextRetrySeconds=" + Math.Max(0L, (_nextSend - Now + 999L) / 1000L).ToString()
                    + " LastAcceptedUtc=" + (_lastSuccessUtc.HasValue ? _lastSuccessUtc.Value.ToString("O") : "none");
            }
        }
        private void SetOutcome(string value) { lock (_sync) { _lastOutcome = value; } }

        /// <summary>
        /// Without an exchange, reports go to the unsigned endpoint until a credential provider is
        /// registered. A blank driverVersion becomes "unknown".
        /// </summary>
        public PririVioDiagnosticsReporter(
            PririVioLicenseClient client,
            string driverVersion,
            int webPort,
            Action<string> log)
        {
            _client = client ?? throw new ArgumentNullException("client");
            _driverVersion = string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim();
            _webPort = webPort;
            _log = log;
        }

        /// <summary>
        /// No license client is used here, so snapshots are null and the payload, credential and
        /// acknowledgement all come from the exchange.
        /// </summary>
        internal PririVioDiagnosticsReporter(IDiagnosticsExchange exchange, Action<string> log, ExchangeTransport transport = ExchangeTransport.SignedV2)
        {
            _exchange = exchange ?? throw new ArgumentNullException("exchange");
            _log = log;
            _authenticatedMode = transport == ExchangeTransport.SignedV2;
            _cadence = exchange as IDiagnosticsCadence;
        }

        public bool Enabled { get { return true; } }
        public string EndpointUrl { get { lock (_sync) { return _authenticatedMode ? AuthenticatedEndpointUrl : DiagnosticsEndpointUrl; } } }
        public DateTime? LastSuccessUtc { get { lock (_sync) { return _lastSuccessUtc; } } }

        /// <summary>
        /// Always returns a fresh id, even when disposed or when both callbacks are null and
        /// nothing is stored. A credential callback switches to authenticated mode, and
        /// RemoveProvider does not switch it back.
        /// </summary>
        internal Guid RegisterProvider(Func<DiagnosticsData> provider, Func<TelemetryCredential> credentialProvider = null)
        {
            lock (_sync)
            {
                Guid id = Guid.NewGuid();
                if (!_disposed && provider != null) _providers[id] = provider;
                if (!_disposed && credentialProvider != null) { _credentials[id] = credentialProvider; _authenticatedMode = true; }
                return id;
            }
        }

        internal void RemoveProvider(Guid id) { lock (_sync) { _providers.Remove(id); _credentials.Remove(id); } }

        /// <summary>
        /// Runs only once. The first tick comes at 15 seconds, then one tick per PollPeriod; each
        /// tick only checks the deadline.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_disposed || _started) return;
                _started = true;
                if (_client != null) _client.StateChanged += OnStateChanged;
                _timer = new Timer(TimerCallback, null, 15000, PollPeriod(_exchange != null));
            }
        }

        /// <summary>
        /// Fingerprints five snapshot fields so that only a real license decision change bumps the
        /// version. While backing off after failures, the deadline is left alone. Example: last
        /// attempt at 100000, now 120000, deadline 21700000 gives Min(21700000, Max(120000,
        /// 160000)) = 160000.
        /// </summary>
        private void OnStateChanged(PririVioLicenseClient.Snapshot s)
        {
            if (s == null) return;
            string decision =
                s.RuntimeLicensed + "|" + s.Revoked + "|" + s.EntitlementStatus + "|" +
                s.ActivationStatus + "|" + s.CommissioningTrialActive;
            lock (_sync)
            {
                if (_disposed || decision == _decision) return;
                _decision = decision;
                _changeVersion++;
                _reason = "license_change";
                if (_failures == 0)
                    _nextSend = Math.Min(_nextSend, Math.Max(Now, _lastAttempt + MinimumSendMs));
            }
        }

        /// <summary>
        /// Sets the deadline outright rather than taking a minimum, then runs TimerCallback on the
        /// caller's thread. Within a minute of the last attempt nothing is sent now and the timer
        /// picks it up later. During backoff the deadline is not touched.
        /// </summary>
        public void SendNow()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _reason = "manual";
                _changeVersion++;
                if (_failures == 0) _nextSend = Math.Max(Now, _lastAttempt + MinimumSendMs);
            }
            TimerCallback(null);
        }

        internal void RefreshCadenceDeadline()
        {
            // Only a validated remote interval participates in early cadence refresh. Legacy
            // integrations keep their original push-only six-hour heartbeat.
            lock (_sync)
            {
                // Early refresh needs an idle reporter, no pending failures, at least one accepted
                // report and a cadence interval longer than one minute.
                if (_disposed || _sending || _failures != 0 || !_lastSuccessUtc.HasValue
                    || _cadence == null || _cadence.AcceptedIntervalMilliseconds <= MinimumSendMs) return;
                // An exception from HasReportableChanges is swallowed and execution continues, so
                // the deadline still moves forward.
                try { if (!_cadence.HasReportableChanges()) return; } catch { }
                _nextSend = Math.Min(_nextSend, Math.Max(Now, _lastAttempt + MinimumSendMs));
                _reason = "runtime_change";
            }
        }

        private void TimerCallback(object ignored)
        {
            // Reason and version are captured under the lock so the worker reports the trigger
            // that was pending when the attempt began.
            string reason; int version;
            RefreshCadenceDeadline();
            lock (_sync)
            {
                // A tick that finds a send in flight or the deadline not reached does nothing.
                if (_disposed || _sending || Now < _nextSend) return;
                _sending = true; _lastAttempt = Now;
                reason = _reason; version = _changeVersion;
            }
            // If queueing returns false or throws, Complete(false) clears _sending and schedules a
            // backoff, so the reporter cannot stay stuck in sending.
            try
            {
                // Never perform TLS on a timer or SimplSharp callback thread.
                if (!ThreadPool.QueueUserWorkItem(delegate { SendCore(reason, version); }))
                    Complete(false, version);
            }
            catch { Complete(false, version); }
        }

        /// <summary>
        /// Copies the callbacks under the lock and calls them outside it, so slow or re-entrant
        /// callbacks never hold _sync. The first non-null result wins, in dictionary enumeration
        /// order; with none, an empty DiagnosticsData is returned.
        /// </summary>
        private DiagnosticsData ReadMetadata()
        {
            List<Func<DiagnosticsData>> providers;
            lock (_sync) providers = new List<Func<DiagnosticsData>>(_providers.Values);
            foreach (Func<DiagnosticsData> provider in providers)
            {
                try { DiagnosticsData data = provider(); if (data != null) return data; }
                catch { SafeLog("PririVio diagnostics metadata callback failed; trying another active instance."); }
            }
            return new DiagnosticsData();
        }

        // Diagnostic is deliberately best-effort: it never gates connection, poll, or activation.
        private void SendCore(string reason, int version)
        {
            // success and resetApplied go to Complete in the finally block; phase labels where a
            // local exception happened.
            bool success = false;
            bool resetApplied = false;
            string phase = "Prepare";
            try
            {
                // Returning here still runs the finally block, and Complete clears _sending then
                // exits because the reporter is disposed.
                lock (_sync) { if (_disposed) return; }
                // Only the public constructor has a client, and only then is BuildPayload used, so
                // the snapshot it reads is non-null.
                PririVioLicenseClient.Snapshot snapshot = _client != null ? _client.GetSnapshot() : null;

                JObject payload = _exchange != null ? _exchange.Prepare() : BuildPayload(snapshot, ReadMetadata(), reason);
                byte[] body = Encoding.UTF8.GetBytes(
                    payload.ToString(Newtonsoft.Json.Formatting.None));
                // Over 32 KiB the send fails as InvalidData in the Prepare phase and enters
                // backoff.
                if (body.Length > 32 * 1024) throw new InvalidDataException("Telemetry is too large.");

                lock (_sync) { if (_disposed) return; }
                // Adds TLS 1.2 to the process-wide protocol set without removing others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Read once, so the signing decision and the request target use the same endpoint.
                string endpoint = EndpointUrl;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
                var authHeaders = new Dictionary<string, string>();
                if (endpoint == AuthenticatedEndpointUrl)
                {
                    phase = "Signing";
                    TelemetryCredential cr = _exchange != null ? _exchange.Credential() : ReadCredential();
                    // Whole Unix seconds in UTC, signed and sent as X-UH-Timestamp.
                    long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    // Guid "N" format gives 32 hex digits, which passes the nonce rule of 16 to
                    // 128 characters, and a new one is used for each attempt.
                    foreach (KeyValuePair<string, string> h in BuildAuthentication(cr, body, ts, Guid.NewGuid().ToString("N")))
                    { req.Headers[h.Key] = h.Value; authHeaders[h.Key] = h.Value; }
                }
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Accept = "application/json";
                req.UserAgent = "PririVio-Diagnostics/2";
                // Both timeouts are 7 seconds; redirects are refused, so the signed body goes only
                // to the chosen endpoint.
                req.Timeout = req.ReadWriteTimeout = 7000;
                req.AllowAutoRedirect = false;
                req.KeepAlive = false;
                req.ContentLength = body.Length;
                phase = "HTTPS";
                using (Stream stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // One character more than the 4096 limit: filling the buffer shows the
                    // response was too long, and it is rejected instead of being parsed truncated.
                    char[] buffer = new char[4097];
                    int count = 0, read;
                    while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0)
                        count += read;
                    if (count > 4096) throw new InvalidDataException("Unexpected telemetry response.");
                    JObject ack = JObject.Parse(new string(buffer, 0, count));
                    phase = "Acknowledgement";
                    // Throws before this point leave success false and take the catch blocks
                    // below.
                    success = AcceptDelivery((int)response.StatusCode, ack, snapshot);
                }
                SetOutcome(success ? "Accepted" : "AcknowledgementNotMatched");
                if (success) SafeLog("[DIAGNOSTICS][SEND][OK] Package=[" + (string)payload["package_code"] +
                    "], Reason=[" + reason + "], Endpoint=[" + endpoint + "].");
                else SafeLog("PririVio telemetry response did not match the pending acknowledgement; bounded retry scheduled.");
            }
            catch (WebException wex)
            {
                // "none" covers failures with no HTTP response, such as timeouts or connection
                // errors.
                string code = wex.Response is HttpWebResponse
                    ? ((int)((HttpWebResponse)wex.Response).StatusCode).ToString() : "none";
                // Only a 409 in signed exchange mode is read, under the same 4096-character bound.
                // It counts as a recovery boundary when the exchange accepts it without marking
                // the delivery accepted; Complete then clears failures and retries after one
                // minute.
                if (_authenticatedMode && _exchange != null)
                {
                    HttpWebResponse conflict = wex.Response as HttpWebResponse;
                    if (conflict != null && conflict.StatusCode == HttpStatusCode.Conflict)
                        try
                        {
                            using (StreamReader reader = new StreamReader(conflict.GetResponseStream()))
                            {
                                char[] buffer = new char[4097];
                                int count = 0, read;
                                while (count < buffer.Length && (read = reader.Read(buffer, count, buffer.Length - count)) > 0) count += read;
                                if (count <= 4096) resetApplied = _exchange.Accept((int)conflict.StatusCode, JObject.Parse(new string(buffer, 0, count))) && !_exchange.LastDeliveryAccepted;
                            }
                        }
                        catch { }
                }
                // Closing the error response releases its connection whatever branch ran above.
                if (wex.Response != null) wex.Response.Close();
                SetOutcome(resetApplied ? "RecoveryBoundaryProcessed" : "HTTPS_" + wex.Status.ToString() + "_HTTP" + code);
                SafeLog(resetApplied ? "Diagnostic recovery boundary processed; awaiting accepted follow-up report."
                    : "PririVio telemetry failed (" + wex.Status.ToString() + ", HTTP=" + code + "); bounded retry scheduled.");
            }
            catch (Exception ex)
            {
                // File-not-found and directory-not-found are tested before IOException because
                // both derive from it. Example: a credential lookup with no provider gives
                // "Signing_LocalFailure".
                string outcome = ex is FileNotFoundException || ex is DirectoryNotFoundException ? "MissingFile"
                    : ex is InvalidDataException ? "InvalidData" : ex is IOException ? "StorageUnavailable" : "LocalFailure";
                SetOutcome(phase + "_" + outcome);
                SafeLog("PririVio telemetry not acknowledged (Stage=" + phase + ", Outcome=" + outcome + "); bounded retry scheduled.");
            }
            finally { Complete(success, version, resetApplied); }
        }

        /// <summary>
        /// Takes _sync so a concurrent Dispose cannot race the check. In legacy mode it needs HTTP
        /// 200 or 201, status "ok", and package code and MAC echoing the snapshot regardless of
        /// case.
        /// </summary>
        private bool AcceptDelivery(int status, JObject ack, PririVioLicenseClient.Snapshot snapshot)
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_exchange != null) return _exchange.Accept(status, ack) && _exchange.LastDeliveryAccepted;
                return (status == 200 || status == 201) && ack != null && (string)ack["status"] == "ok"
                   && string.Equals((string)ack["package_code"], snapshot.PackageCode, StringComparison.OrdinalIgnoreCase)
                   && string.Equals((string)ack["mac_address"], snapshot.ProcessorMac, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Same copy-then-call pattern as ReadMetadata; callback exceptions are skipped, and when
        /// none yields a credential SendCore fails in the Signing phase.
        /// </summary>
        private TelemetryCredential ReadCredential()
        {
            List<Func<TelemetryCredential>> providers;
            lock (_sync) providers = new List<Func<TelemetryCredential>>(_credentials.Values);
            foreach (Func<TelemetryCredential> provider in providers)
                try { TelemetryCredential value = provider(); if (value != null) return value; }
                catch { }
            throw new InvalidOperationException("Authenticated telemetry credential is unavailable.");
        }

        /// <summary>
        /// Signs eight newline-joined fields: scheme, version, method, fixed path, credential id,
        /// timestamp, nonce and body hash. The secret's ASCII text is the HMAC key as is, not
        /// hex-decoded. Invalid input throws before any hashing.
        /// </summary>
        internal static Dictionary<string, string> BuildAuthentication(TelemetryCredential credential, byte[] body, long timestamp, string nonce)
        {
            if (credential == null || !Regex.IsMatch(credential.CredentialId ?? "", @"\A[A-Za-z0-9_-]{12,80}\z")
                || !Regex.IsMatch(credential.ClientSecret ?? "", @"\A[0-9a-f]{64}\z")
                || !Regex.IsMatch(nonce ?? "", @"\A[A-Za-z0-9_-]{16,128}\z"))
                throw new InvalidOperationException("Invalid provisioned telemetry credential or nonce.");
            string hash;
            // The hash covers the exact bytes written to the request stream, so the body cannot
            // change after signing.
            using (SHA256 sha = SHA256.Create()) hash = Hex(sha.ComputeHash(body));
            const string P = "/third-party/crestron/v2/diagnostics";
            string ts = timestamp.ToString(CultureInfo.InvariantCulture);
            string canonical = string.Join("\n", new[] { "UH-HMAC-SHA256", "1", "POST", P, credential.CredentialId, ts, nonce, hash });
            string sig;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.ASCII.GetBytes(credential.ClientSecret)))
                sig = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            return new Dictionary<string, string>
            {
                { "X-UH-Auth-Version", "1" },
                { "X-UH-Credential-Id", credential.CredentialId },
                { "X-UH-Timestamp", ts },
                { "X-UH-Nonce", nonce },
                { "X-UH-Content-SHA256", hash },
                { "X-UH-Signature", sig }
            };
        }

        /// <summary>
        /// Lowercase, two digits per byte: a 32-byte SHA-256 result gives 64 characters.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The tick rate only sets how soon a due deadline is noticed: one second with an exchange,
        /// one minute otherwise.
        /// </summary>
        internal static int PollPeriod(bool orderedExchange)
        {
            if (!orderedExchange) return 60000;
            return 1000;
        }
        /// <summary>
        /// Backoff is 300000 * 2^(f-1) ms with f clamped to 1..5, capped at one hour: 5, 10, 20, 40
        /// minutes, then 80 capped to 60. A success or recovery boundary gives six hours without an
        /// exchange and one minute with one.
        /// </summary>
        internal static long NextDelay(bool success, bool resetApplied, bool orderedExchange, int failures)
        {
            if (!success && !resetApplied)
                return Math.Min(3600000L, 300000L * (1L << (Math.Max(1, Math.Min(5, failures)) - 1)));
            if (!orderedExchange) return HeartbeatMs;
            return MinimumSendMs;
        }
        private void Complete(bool success, int version, bool resetApplied = false)
        {
            lock (_sync)
            {
                _sending = false;
                if (_disposed) return;
                // A failure count of 5 keeps the backoff at its one-hour cap.
                _failures = success || resetApplied ? 0 : Math.Min(5, _failures + 1);
                long delay = NextDelay(success, resetApplied, _exchange != null, _failures);
                if (success)
                {
                    _lastSuccessUtc = DateTime.UtcNow;
                    // The accepted cadence interval overrides the heartbeat but is clamped between
                    // one minute and seven days.
                    if (_cadence != null) delay = Math.Max(MinimumSendMs, Math.Min(604800000L, _cadence.AcceptedIntervalMilliseconds));
                    // A trigger during the send means the sent report may be stale, so another
                    // follows in one minute with the pending reason kept; otherwise the next
                    // report is a heartbeat.
                    if (_changeVersion != version) delay = MinimumSendMs;
                    else _reason = "heartbeat";
                }
                // Measured from completion, not from the attempt, so a slow request pushes the
                // next send back.
                _nextSend = Now + delay;
            }
        }

        /// <summary>
        /// licensedFinal needs no revocation, no commissioning trial, and "active" entitlement and
        /// activation, case-insensitively. license_mode is checked in order: revoked, trial,
        /// lease_expired, offline_grace, then licensed or unlicensed. Example: all active but
        /// RuntimeLicensed false gives "lease_expired".
        /// </summary>
        internal JObject BuildPayload(PririVioLicenseClient.Snapshot s, DiagnosticsData data, string reason)
        {
            bool licensedFinal = !s.Revoked && !s.CommissioningTrialActive &&
                string.Equals(s.EntitlementStatus, "active", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.ActivationStatus, "active", StringComparison.OrdinalIgnoreCase);
            JObject payload = new JObject
            {
                ["schema_version"] = 2,
                ["event_type"] = "pririvio_driver_diagnostics",
                ["reason"] = reason,
                ["platform"] = Limit(data.Platform, 32) ?? "CH",
                ["driver_id"] = s.PackageCode,
                ["driver_instance"] = 0,
                ["driver_version"] = Limit(_driverVersion, 64),
                ["mac_address"] = s.ProcessorMac,
                ["model"] = s.ProcessorModel,
                ["package_code"] = s.PackageCode,
                ["package_name"] = Limit(s.PackageName, 120),
                ["status"] = Limit(data.Status, 64) ?? "Unknown",
                ["licensed"] = licensedFinal,
                ["runtime_allowed"] = s.RuntimeLicensed,
                ["license_mode"] = s.Revoked ? "revoked" : s.CommissioningTrialActive ? "commissioning_trial"
                    : (!s.RuntimeLicensed && licensedFinal) ? "lease_expired" : s.Status == "OfflineGrace" ? "offline_grace"
                    : (licensedFinal ? "licensed" : "unlicensed"),
                ["license_status"] = s.Status,
                ["commissioning_trial_active"] = s.CommissioningTrialActive,
                ["entitlement_status"] = s.EntitlementStatus,
                ["activation_status"] = s.ActivationStatus,
                ["web_port"] = _webPort,
                ["license_feature_enabled"] = true,
                ["license_grace_remaining_minutes"] = s.GraceRemainingMinutes,
                ["license_grandfathered"] = string.Equals(s.LicenseKind, "Grandfather", StringComparison.Ordinal)
            };
            // A blank or "UNKNOWN" model is dropped instead of being reported.
            if (string.IsNullOrWhiteSpace(s.ProcessorModel) || s.ProcessorModel == "UNKNOWN")
                payload.Remove("model");
            if (s.LastCheckUtc.HasValue)
                payload["license_last_check_utc"] = s.LastCheckUtc.Value.ToUniversalTime().ToString("O");

            AddText(payload, "crestron_home_version", data.CrestronHomeVersion, 64);
            AddText(payload, "processor_firmware", data.ProcessorFirmware, 64);
            string location = data.Location;
            // With no provider location, the processor time zone name is used; if that throws,
            // location is left out.
            if (string.IsNullOrWhiteSpace(location))
                try { location = CrestronEnvironment.GetTimeZone().Name; } catch { }
            AddText(payload, "location", location, 100);
            if (data.ProcessorRuntime != null)
            {
                ProcessorRuntimeData r = data.ProcessorRuntime;
                JObject runtime = new JObject();
                AddText(runtime, "status", r.Status, 64);
                AddNumber(runtime, "total_devices", r.TotalDevices, 0, int.MaxValue);
                AddNumber(runtime, "threads_running", r.ThreadsRunning, 0, int.MaxValue);
                AddNumber(runtime, "memory_in_use_percent", r.MemoryInUsePercent, 0, 100);
                AddMeasurement(runtime, "ram_total", r.RamTotal);
                AddMeasurement(runtime, "ram_in_use", r.RamInUse);
                // processor_runtime is added only when at least one field passed validation.
                if (runtime.Count > 0) payload["processor_runtime"] = runtime;
            }
            // Home details are sent only with a non-blank SystemGuid; the name and project version
            // alone are not reported.
            if (data.Home != null && !string.IsNullOrWhiteSpace(data.Home.SystemGuid))
            {
                JObject home = new JObject();
                AddText(home, "system_guid", data.Home.SystemGuid, 128);
                AddText(home, "system_name", data.Home.SystemName, 255);
                AddText(home, "project_file_version", data.Home.ProjectFileVersion, 64);
                payload["home"] = home;
            }
            // Negative counts are omitted; zero is sent with runtime_has_errors false.
            if (data.RuntimeErrorCount.HasValue && data.RuntimeErrorCount.Value >= 0)
            {
                payload["runtime_error_count"] = data.RuntimeErrorCount.Value;
                payload["runtime_has_errors"] = data.RuntimeErrorCount.Value > 0;
            }
            return payload;
        }

        /// <summary>
        /// Blank input gives null, so callers can default or skip the key. NUL characters are
        /// removed and the text is trimmed, then cut to max UTF-16 characters.
        /// </summary>
        private static string Limit(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Replace("\0", string.Empty).Trim();
            return value.Length <= max ? value : value.Substring(0, max);
        }
        private static void AddText(JObject obj, string key, string value, int max)
        {
            value = Limit(value, max);
            if (value != null) obj[key] = value;
        }
        /// <summary>
        /// Bounds are inclusive, so memory_in_use_percent accepts 0 through 100.
        /// </summary>
        private static void AddNumber(JObject obj, string key, int? value, int min, int max)
        {
            if (value.HasValue && value.Value >= min && value.Value <= max) obj[key] = value.Value;
        }
        /// <summary>
        /// Negative, NaN and infinite values are dropped, as Json.NET would otherwise write NaN or
        /// Infinity tokens.
        /// </summary>
        private static void AddMeasurement(JObject obj, string key, double? value)
        {
            if (value.HasValue && value.Value >= 0 && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value))
                obj[key] = value.Value;
        }
        /// <summary>
        /// Logger exceptions are swallowed so logging never turns a send into a failure.
        /// </summary>
        private void SafeLog(string message) { try { if (_log != null) _log(message); } catch { } }
        /// <summary>
        /// Runs only once. A send already in flight still reaches Complete, which clears _sending
        /// but schedules nothing. Later registrations are ignored because of _disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                if (_client != null) _client.StateChanged -= OnStateChanged;
                if (_timer != null) _timer.Dispose();
                _timer = null;
                _providers.Clear();
                _credentials.Clear();
            }
        }
    }
}
