/*
 * Decides whether the driver may run, runs scheduled and manual license checks, renews or
 * deactivates against the licensing service over HTTP, and schedules cloud-recovery retries.
 * Shared state lives in _state and _control and is guarded by _sync, and methods ending in Locked
 * expect the caller to hold it. Network calls are made outside the lock. Their results are applied
 * only if _credentialRevision still equals the revision captured before the call, so a local stop
 * started meanwhile supersedes the reply. Each control-record change is appended to a ".control"
 * file with a hash, then read back and compared before it counts as saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        /// <summary>
        /// Returns true when the automatic-license record alone has set _state, and false to let
        /// the caller evaluate by other means. The order of checks matters: a storage error wins
        /// even with no record, then identity, then the stopped-session mark. A paid record is
        /// still honoured even if the session is marked stopped, because that check requires
        /// !AutomaticPaid.
        /// </summary>
        private bool EvaluateAutomaticLocked()
        {
            // Forces the unlicensed recovery state whenever automatic storage failed, before
            // _automatic is even examined.
            if (_automaticStorageError) { _state.RuntimeLicensed = false; _state.TrialConsumed = true; _state.Status = "StorageRecoveryRequired"; _state.Message = _cloudRecoveryProblem; return true; }
            if (_automatic == null) return false;
            if (!BoundIdentityMatchesCurrent()) { _state.RuntimeLicensed = false; _state.Status = "IdentityMismatch"; _state.Message = "The saved license does not match this processor identity."; return true; }
            var pendingStop = AutomaticStops.LastOrDefault() as JObject;
            // Copies the entitlement status from the newest stop's confirmation, or "unknown" if
            // it has none, but only while payment is unconfirmed.
            if (pendingStop != null && !AutomaticPaid) _state.EntitlementStatus = (string)pendingStop["confirmation"]?["operation_entitlement_status"] ?? "unknown";
            // Applies when JsonText reports this instance's _driverSession against the record's
            // stopped_session field. Status is ConfirmationPending while a stop is outstanding,
            // and Stopped otherwise.
            if (JsonText(_automatic, "stopped_session", _driverSession) && !AutomaticPaid) { _state.RuntimeLicensed = false; _state.TrialConsumed = true; _state.Status = PendingAutomaticStop != null ? "ConfirmationPending" : "Stopped"; _state.ActivationStatus = "revoked"; _state.Message = "This session is stopped. The saved removal is confirmed only when matching AWS proof is received."; return true; }
            if (AutomaticPaid) { _state.RuntimeLicensed = true; _state.TrialConsumed = true; _state.Revoked = false; _state.Status = "Licensed"; _state.ActivationStatus = "active"; _state.EntitlementStatus = "active"; _state.Message = "Your license is active. Licensed operation continues if the AWS connection is offline."; return true; }
            // Pending stops or a pending command mean paid licensing is unsettled. An active
            // commissioning trial may keep the driver running; otherwise it is blocked.
            if (AutomaticStops.Count > 0 || AutomaticCommand != null)
            {
                if (IsCommissioningTrialActiveLocked()) ApplyCommissioningTrialLocked();
                else { _state.RuntimeLicensed = false; _state.Status = PendingAutomaticStop != null ? "ConfirmationPending" : "TrialExpired"; _state.Message = "Paid licensing is not confirmed. Automatic license checks continue."; }
                // The command counts as awaiting receipt until the record holds a
                // receipt_confirmation; after that, and in the stops-only case, the status is
                // reported as revoked.
                _state.ActivationStatus = AutomaticCommand != null && _automatic["receipt_confirmation"] == null ? "awaiting_receipt" : "revoked";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates the scheduler at most once per client, under _sync, but calls Start only after
        /// the lock is released; the scheduler's callbacks take _sync themselves.
        /// </summary>
        private void StartLicenseChecks()
        {
            PririVioLicenseCheckScheduler checks;
            lock (_sync)
            {
                // After disposal no scheduler is created or started.
                if (_disposed) return;
                // Supplies the scheduler with the paid-license gate, the reachability probe, the
                // check body, the reachability recorder and the monotonic clock.
                if (_licenseChecks == null) _licenseChecks = new PririVioLicenseCheckScheduler(HasRunningPaidLicense, ProbeLicenseConnectivity, PerformLicenseCheck, RecordReachability, GetMonotonicMilliseconds, true);
                checks = _licenseChecks;
            }
            checks.Start();
        }

        public OperationResult CheckLicense()
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                // Marks the next PerformLicenseCheck run so that its reason is traced as "manual"
                // rather than reconnect or hourly.
                _manualCheck = true;
            }
            LicenseTrace("check_requested", "manual", null, null, false);
            StartLicenseChecks();
            // RequestNow's result only selects the message; both outcomes are returned as success.
            return OperationResult.Ok(_licenseChecks.RequestNow()
                ? "Checking AWS for existing license changes. This does not request deactivation or restart the test allowance."
                : "A license check is already running. The test allowance is unchanged.");
        }

        /// <summary>
        /// Gate used by the scheduler. The identity must match, and either a paid automatic record
        /// exists or a usable cached activation exists while the control mode is neither stopped
        /// nor awaiting deactivation.
        /// </summary>
        private bool HasRunningPaidLicense()
        {
            lock (_sync)
            {
                return !_disposed && BoundIdentityMatchesCurrent() && (AutomaticPaid || (!Stopped && !AwaitingDeactivation && HasUsableCachedActivationLocked()));
            }
        }

        private void RecordReachability(bool online)
        {
            lock (_sync)
            {
                if (_disposed) return;
                // Set only on an Offline→Online transition, so the first successful probe from
                // "Unknown" does not count as a reconnect. Example: Offline then online=true makes
                // the next check's reason "reconnect".
                _reconnected = online && _awsReachability == "Offline";
                _awsReachability = online ? "Online" : "Offline";
                _reachabilityUtc = DateTime.UtcNow;
                if (!online) _licenseCheckStatus = "WaitingForConnection";
            }
            LicenseTrace("connectivity_probe", online ? "reachable" : "unreachable", null, null, true);
            NotifyStateChanged();
        }

        /// <summary>
        /// Runs one license check: it labels the reason, runs the automatic check, optionally
        /// receives a cloud event, and finally throws while AWS is offline so the scheduler's
        /// caller sees a failed run.
        /// </summary>
        private void PerformLicenseCheck()
        {
            string reason;
            lock (_sync)
            {
                if (_disposed) return;
                // Precedence is manual, then reconnect, then hourly. Both flags are cleared here
                // so each request is consumed by exactly one run.
                reason = _manualCheck ? "manual" : (_reconnected ? "reconnect" : "hourly");
                _manualCheck = false;
                _reconnected = false;
                _licenseCheckUtc = DateTime.UtcNow;
            }
            LicenseTrace("check_start", reason, null, null, false);
            try
            {
                // _automaticWork serialises the automatic check and cloud-event receipt across
                // overlapping runs, separately from _sync, which is taken only briefly inside.
                lock (_automaticWork)
                {
                    // Captured before CheckAutomatic so the next step can tell whether this check
                    // just turned a non-running license into a running one.
                    var wasRunning = HasRunningPaidLicense();
                    CheckAutomatic(reason);
                    bool receive;
                    lock (_sync)
                    {
                        // A cloud event is received only while AWS is not known offline and no
                        // hint or cloud recovery is pending. It is skipped when the license was
                        // not running before this check but is running after it.
                        receive = !_disposed && _awsReachability != "Offline" && !CanRecoverHint && !HasPendingCloudRecoveryLocked() && (!HintRecoveryConfirmed || AutomaticEnrolled) && (wasRunning || !HasRunningPaidLicense());
                    }
                    if (receive) ReceiveCloudEvent(false);
                }
            }
            finally
            {
                LicenseTrace("check_finished", reason, null, null, false);
                NotifyStateChanged();
            }
            lock (_sync)
            {
                // The exception is raised after the finally block has already traced and notified,
                // so listeners see the finished state.
                if (_awsReachability == "Offline") throw new IOException("AWS connectivity retry required.");
            }
        }

        /// <summary>
        /// Tells whether cloud recovery work is outstanding, which drives the recovery timer.
        /// Before start, after disposal, on a storage error or with a mismatched identity it always
        /// answers false.
        /// </summary>
        private bool HasPendingCloudRecoveryLocked()
        {
            if (_disposed || !_started || _automaticStorageError || !BoundIdentityMatchesCurrent()) return false;
            if (CanRecoverHint) return true;
            if (HintRecoveryConfirmed && !AutomaticEnrolled) return false;
            // For an enrolled automatic record with no historical pending item, only an
            // unconfirmed stop or a command lacking receipt confirmation counts as pending.
            if (AutomaticEnrolled && !HistoricalPending) return PendingAutomaticStop != null || (AutomaticCommand != null && _automatic["receipt_confirmation"] == null);
            // Otherwise the control record decides: a bounded pending outcome, a pending
            // revocation, a bounded cloud cancellation, or a cloud event id not yet acknowledged.
            return BoundedPending || _control.CloudRevocationPending || (_control.CloudBounded && _control.Mode == "cloud_cancelled") || (!string.IsNullOrEmpty(_control.CloudEventId) && !_control.CloudAcknowledged);
        }

        private void UpdateCloudRecoverySchedule()
        {
            lock (_sync)
            {
                if (!HasPendingCloudRecoveryLocked()) { StopCloudRecoveryTimerLocked(); return; }
                // _cloudRecoveryDue < 0 means nothing is scheduled, so an existing schedule or a
                // running recovery is never shortened here.
                if (!_cloudRecoveryInProgress && _cloudRecoveryDue < 0) ScheduleCloudRecoveryLocked(1000);
            }
        }

        /// <summary>
        /// Arms a one-shot timer no sooner than 1 s and no sooner than the later of the automatic
        /// and hint retry times. Example: now=50,000, delay=1000, retryAt=80,000 gives due=30,000
        /// ms and _cloudRecoveryDue=80,000.
        /// </summary>
        private void ScheduleCloudRecoveryLocked(int delay)
        {
            if (_disposed) return;
            long now = GetMonotonicMilliseconds();
            long retryAt = Math.Max(_automaticRetryAt, _hintRetryAt);
            long due = Math.Max(1000L, Math.Max(delay, retryAt - now));
            // Clamps to int.MaxValue because Timer.Change takes an int. A retry time already in
            // the past falls back to the 1 s floor.
            int dueMs = (int)Math.Min(int.MaxValue, due);
            _cloudRecoveryDue = now + dueMs;
            // Created lazily with both periods Infinite, so it fires only when Change arms it, and
            // only once per arming.
            if (_cloudEventsTimer == null) _cloudEventsTimer = new Timer(CloudEventsCallback, null, Timeout.Infinite, Timeout.Infinite);
            _cloudEventsTimer.Change(dueMs, Timeout.Infinite);
        }

        private void StopCloudRecoveryTimerLocked()
        {
            // Resets to -1 so UpdateCloudRecoverySchedule treats recovery as unscheduled and may
            // arm a new timer later.
            _cloudRecoveryDue = -1;
            _cloudEventsTimer?.Dispose();
            _cloudEventsTimer = null;
        }

        /// <summary>
        /// Reports reachability with a HEAD request using 2.5 s timeouts and no redirects; any 2xx
        /// or 3xx status counts as reachable.
        /// </summary>
        private bool ProbeLicenseConnectivity()
        {
            try
            {
                // This assignment changes the TLS setting for the whole process, not just this
                // request.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create("https://activation-service.example/");
                request.Method = "HEAD";
                request.Timeout = 2500; request.ReadWriteTimeout = 2500;
                request.AllowAutoRedirect = false; request.KeepAlive = false;
                request.UserAgent = "PririVio-Connectivity/1";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // HttpWebRequest throws a WebException for 4xx and 5xx responses, so those
                    // reach the catch and count as unreachable.
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 400;
                }
            }
            catch { return false; }
        }

        private bool BoundedPending { get { return _control.CloudBounded && _control.CloudOutcome == "pending"; } }
        public event Action<Snapshot> StateChanged;
        private bool RuntimeRestrictionConfirmed()
        {
            // A missing callback, or one that throws, counts as unconfirmed.
            try { return !_disposed && ConfirmRuntimeRestriction != null && ConfirmRuntimeRestriction(); }
            catch { return false; }
        }
        public event Action<string> Diagnostic;

        private bool AwaitingDeactivation { get { return _control.Mode == "deactivation_requested" || _control.Mode == "deactivation_unconfirmed"; } }
        /// <summary>
        /// Every mode other than "active" and the two deactivation modes counts as stopped,
        /// including the activation modes.
        /// </summary>
        private bool Stopped { get { return _control.Mode != "active" && !AwaitingDeactivation; } }
        private bool CanListenWithReceipt
        {
            get
            {
                // A receipt is usable only with a key, a token and a past success, when not
                // revoked. The activation modes are allowed even though Stopped is true for them.
                return !_state.Revoked &&
                       HasKeyLocked() &&
                       !string.IsNullOrEmpty(_state.ActivationToken) &&
                       _state.LastSuccessUtc.HasValue &&
                       (!Stopped || _control.Mode == "activation_required" || _control.Mode == "activation_requested" || _control.Mode == "activation_unconfirmed");
            }
        }
        /// <summary>
        /// Renewal applies only to manually keyed licenses: any automatic enrollment, stop, pending
        /// revocation or pending deactivation blocks it.
        /// </summary>
        private bool CanRenew { get { return !AutomaticEnrolled && !Stopped && !_control.CloudRevocationPending && !AwaitingDeactivation && CanListenWithReceipt; } }

        private readonly object _automaticWork = new object();
        /// <summary>
        /// A fresh id for each client instance, compared against the automatic record's
        /// stopped_session.
        /// </summary>
        private readonly string _driverSession = Guid.NewGuid().ToString("N");
        /// <summary>
        /// -1 means no recovery timer is scheduled; otherwise it holds the monotonic due time in
        /// ms.
        /// </summary>
        private long _cloudRecoveryDue = -1;
        private string _licenseCheckStatus = "NotChecked";
        private string _awsReachability = "Unknown";
        private readonly object _sync = new object();
        private ControlRecord _control = new ControlRecord();
        private long _lastCloudGeneration = -1;
        private string _hintStatus = "none";

        private readonly Queue<string> _runtimeTrace = new Queue<string>();
        private readonly Dictionary<string, long> _traceThrottle = new Dictionary<string, long>();

        /// <summary>
        /// The package code must be non-empty after normalisation. A blank name falls back to the
        /// code and a blank version to "unknown".
        /// </summary>
        public PririVioLicenseClient(string packageCode, string packageName, string driverVersion)
        {
            _packageCode = NormalizePackageCode(packageCode);
            if (_packageCode.Length == 0)
            {
                throw new ArgumentException("A package code is required.", "packageCode");
            }

            _packageName = string.IsNullOrWhiteSpace(packageName) ? _packageCode : packageName.Trim();
            _driverVersion = string.IsNullOrWhiteSpace(driverVersion) ? "unknown" : driverVersion.Trim();
            _state = NewState();
            // The validation and trusted-time countdowns start at long.MaxValue, while the
            // paid-persist countdown starts at one full PaidCounterPersistPeriod.
            _validationRemainingMs = long.MaxValue;
            _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
            _trustedTimeRemainingMs = long.MaxValue;
        }

        public string PackageCode { get { return _packageCode; } }
        public string PackageName { get { return _packageName; } }
        public string DriverVersion { get { return _driverVersion; } }
        public string EndpointUrl { get { return "https://activation-service.example/api/license/processor-validate"; } }

        public bool CanRun
        {
            get
            {
                lock (_sync)
                {
                    // Each read starts the client if needed and re-evaluates state under _sync, so
                    // this property has side effects and may block on the lock.
                    EnsureStartedLocked();
                    EvaluateLocked();
                    return _state.RuntimeLicensed;
                }
            }
        }

        public bool ShouldBlockCommands
        {
            get { return !CanRun; }
        }

        public void Start()
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                // Advances the counters while still holding the lock. Notification and scheduler
                // start happen after release.
                AdvanceCountersLocked();
            }
            NotifyStateChanged();
            StartLicenseChecks();
        }

        public OperationResult ValidateNow()
        {
            return ValidateCore(false, -1);
        }

        /// <summary>
        /// Sends one activation (deliberate) or renewal request. An activation must name the
        /// current credential revision and sends no token; a renewal requires CanRenew.
        /// </summary>
        private OperationResult ValidateCore(bool deliberate, long expectedGeneration)
        {
            ValidateRequest request;
            long myRevision;
            lock (_sync)
            {
                ThrowIfDisposed();
                EnsureStartedLocked();
                // A pending cloud revocation takes precedence over every other check.
                if (_control.CloudRevocationPending) return CloudPendingResultLocked();
                if (deliberate ? expectedGeneration != _credentialRevision : !CanRenew) return _state.Revoked ? LicenseStateFailure("The current license status could not be confirmed.", null) : OperationResult.Fail("Automatic renewal is stopped. Check license will reconcile eligibility through the agreed AWS flow.");
                // Only one validation may run per revision; after a local change bumps the
                // revision, a new one may start alongside the stale one.
                if (_validationInProgress && _validationOwner == _credentialRevision) return OperationResult.Fail("License validation is already running.");
                if (!HasKeyLocked()) return OperationResult.Fail("No saved paid receipt is available; use automatic license discovery.");
                // On an identity change no request is sent: the client enters recovery_required
                // and the stop is persisted before returning.
                if (!BoundIdentityMatchesCurrent())
                {
                    BeginStopLocked("recovery_required");
                    PersistControlLocked();
                    TrySaveLockedNoThrow();
                    NotifyAfterUnlock();
                    return Trace(OperationResult.Fail("Processor identity changed or is unavailable. No renewal was sent."), Guid.NewGuid().ToString("N"), "renew", !string.IsNullOrEmpty(_state.ActivationToken), null, "identity_unavailable_or_changed");
                }

                // Records this call as owner so that only it clears _validationInProgress in the
                // finally block.
                _validationInProgress = true;
                myRevision = _credentialRevision;
                _validationOwner = myRevision;
                _state.LastCheckUtc = DateTime.UtcNow;
                _state.Status = "Checking";
                _state.ConnectivityStatus = "Checking";
                _state.Message = "Contacting the PririVio licensing service.";

                request = new ValidateRequest
                {
                    MacAddress = _fingerprint.MacAddress,
                    LicenseKey = _state.LicenseKey,
                    PackageCode = _packageCode,
                    FingerprintVersion = FingerprintVersion,
                    ProcessorFingerprint = _fingerprint.Hash,
                    ProcessorModel = _fingerprint.ProcessorModel,
                    ProcessorSerial = _fingerprint.ProcessorSerial,
                    DriverVersion = _driverVersion,
                    ActivationToken = deliberate ? null : _state.ActivationToken
                };
            }
            NotifyStateChanged();

            var requestId = Guid.NewGuid().ToString("N");
            var mode = deliberate ? "activate" : "renew";
            try
            {
                var usesToken = request.ActivationToken != null;
                // Posted outside _sync so a slow service does not block CanRun or other readers.
                var http = PostWithDnsFallback(JsonConvert.SerializeObject(request), EndpointPath, 10000);
                ValidateResponse response = null;
                if (!string.IsNullOrWhiteSpace(http.Body))
                {
                    try
                    {
                        response = JsonConvert.DeserializeObject<ValidateResponse>(http.Body);
                        // On a 2xx reply the raw JSON is checked again with JsonBool and JsonInt;
                        // if any check fails the parsed response is dropped and passed on as null.
                        if (http.StatusCode >= 200 && http.StatusCode < 300)
                        {
                            var raw = JObject.Parse(http.Body);
                            if (!JsonBool(raw, "ok", true) || !JsonBool(raw, "revoked", false) || !JsonInt(raw, "fingerprint_version", FingerprintVersion)) response = null;
                        }
                    }
                    catch { }
                }
                // myRevision lets ApplyServerResponse recognise a reply overtaken by a local
                // change.
                var applied = ApplyServerResponse(http.StatusCode, response, myRevision);
                NotifyStateChanged();
                // The trace tag maps the failure kind: null response → malformed, 404 → identity
                // or key mismatch, 409 → conflict, 410 → revoked.
                return Trace(applied, requestId, mode, usesToken, http.StatusCode, applied.Success ? "accepted" : response == null ? "malformed_response" : http.StatusCode == 404 ? "identity_or_key_mismatch" : http.StatusCode == 409 ? "activation_conflict" : http.StatusCode == 410 ? "revoked" : "rejected_response");
            }
            catch (Exception)
            {
                lock (_sync)
                {
                    // A stale failure leaves _state untouched so it cannot overwrite a newer local
                    // stop.
                    if (_disposed || myRevision != _credentialRevision) return OperationResult.Fail("Validation superseded by a local change.");
                    _state.LastCheckUtc = DateTime.UtcNow;
                    _state.ConnectivityStatus = "Offline";
                    _state.Status = "ServiceUnavailable";
                    _state.Message = "The processor cannot reach the PririVio cloud. Activation and completed deactivation require online cloud access.";
                    // Reschedules validation after TemporaryFailureRetry instead of leaving it at
                    // long.MaxValue.
                    _validationRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    EvaluateLocked();
                }
                NotifyStateChanged();
                return Trace(OperationResult.Fail(GetSnapshot().Message), requestId, mode, request.ActivationToken != null, null, "transport_failure");
            }
            finally
            {
                lock (_sync)
                {
                    // Only the owning revision clears the flag. Any finished attempt moves
                    // activation_requested to activation_unconfirmed.
                    if (_validationOwner == myRevision)
                    {
                        _validationInProgress = false;
                        if (_control.Mode == "activation_requested")
                        {
                            _control.Mode = "activation_unconfirmed";
                            PersistControlLocked();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An explicit retry needs an outstanding deactivation, no request in flight for this
        /// revision, no cleanup or revocation pending, any cloud event acknowledged, and a key,
        /// token and matching identity.
        /// </summary>
        private bool CanRetryDeactivationLocked()
        {
            return AwaitingDeactivation && !_deactivationInProgress && (!_validationInProgress || _validationOwner != _credentialRevision) && !_control.CleanupPending && !_control.CloudRevocationPending && (string.IsNullOrEmpty(_control.CloudEventId) || _control.CloudAcknowledged) && HasKeyLocked() && !string.IsNullOrEmpty(_state.ActivationToken) && BoundIdentityMatchesCurrent();
        }

        /// <summary>
        /// Bumping _credentialRevision makes in-flight requests from the previous revision discard
        /// their replies. The new control record keeps only CloudSequenceSeen.
        /// </summary>
        private void BeginStopLocked(string mode)
        {
            _credentialRevision++;
            _deactivationInProgress = false;
            _state.OperationGeneration = _credentialRevision;
            _control = new ControlRecord { Generation = _credentialRevision, Mode = mode, CloudSequenceSeen = _control.CloudSequenceSeen };
            _state.RuntimeLicensed = false;
            _state.TrialConsumed = true;
            _validationRemainingMs = long.MaxValue;
        }

        /// <summary>
        /// Drops the token together with all lease and grace times and counters, so
        /// CanListenWithReceipt becomes false.
        /// </summary>
        private void ClearReceiptLocked()
        {
            _state.ActivationToken = string.Empty;
            _state.LastSuccessUtc = _state.GraceExpiresUtc = _state.LeaseExpiresUtc = _state.IssuedUtc = null;
            _state.LeaseRemainingMs = _state.GraceRemainingMs = 0;
            _state.TrustedLeaseRemainingMs = _state.TrustedGraceRemainingMs = 0;
        }

        private OperationResult RetryDeactivation()
        {
            return RetryDeactivationCore(false);
        }

        /// <summary>
        /// Sends one deactivation request. Automatic retries stop after 5 attempts and wait for
        /// RetryUtc; explicit retries use CanRetryDeactivationLocked instead.
        /// </summary>
        private OperationResult RetryDeactivationCore(bool explicitRetry)
        {
            ValidateRequest request;
            long myRevision;
            lock (_sync)
            {
                if (_disposed || (_control.Mode != "pending" && _control.Mode != "deactivation_requested" && (!explicitRetry || _control.Mode != "deactivation_unconfirmed")) || _control.CloudRevocationPending || _deactivationInProgress || (explicitRetry ? !CanRetryDeactivationLocked() : _control.Attempts >= 5 || DateTime.UtcNow < _control.RetryUtc))
                {
                    return OperationResult.Fail(PendingMessage);
                }
                myRevision = _credentialRevision;
                if (!BoundIdentityMatchesCurrent())
                {
                    _control.Mode = "conflict";
                    PersistControlLocked();
                    EvaluateLocked();
                    NotifyAfterUnlock();
                    // Reports identity_unavailable_or_changed and sends nothing to the cloud.
                    return Trace(OperationResult.Fail("Local operation stopped. Processor identity changed or is unavailable; cloud deactivation was not sent."), Guid.NewGuid().ToString("N"), "deactivate", !string.IsNullOrEmpty(_state.ActivationToken), null, "identity_unavailable_or_changed");
                }
                if (!HasKeyLocked() || string.IsNullOrEmpty(_state.ActivationToken))
                {
                    _control.Mode = "recovery_required";
                    PersistControlLocked();
                    EvaluateLocked();
                    return OperationResult.Fail(_state.Message);
                }
                _control.Attempts = Math.Min(5, _control.Attempts + 1);
                // Backoff is 5·2^(n−1) minutes: attempt 1 waits 5, 2 waits 10, 3 waits 20, 4 waits
                // 40 and 5 waits 80.
                _control.RetryUtc = DateTime.UtcNow.AddMinutes(Math.Min(1440, 5 * Math.Pow(2, _control.Attempts - 1)));
                // The attempt count and retry time are saved before sending, so a crash cannot
                // repeat attempts early. Outside deactivation modes a save failure also stops
                // operation.
                if (!TryPersistControlLocked(!AwaitingDeactivation))
                {
                    return OperationResult.Fail("Deactivation was not sent: its retry record could not be saved. Cloud confirmation is still required.");
                }
                _deactivationInProgress = true;
                _state.ConnectivityStatus = "Checking";
                request = new ValidateRequest
                {
                    PackageCode = _packageCode,
                    MacAddress = _fingerprint.MacAddress,
                    LicenseKey = _state.LicenseKey,
                    ActivationToken = _state.ActivationToken,
                    FingerprintVersion = FingerprintVersion,
                    ProcessorSerial = _fingerprint.ProcessorSerial,
                    ProcessorModel = _fingerprint.ProcessorModel,
                    ProcessorFingerprint = _fingerprint.Hash,
                    DriverVersion = _driverVersion
                };
            }
            var requestId = Guid.NewGuid().ToString("N");
            HttpResult http = null;
            // A transport failure leaves http null, which later counts as offline and retryable.
            try { http = PostWithDnsFallback(JsonConvert.SerializeObject(request), DeactivationPath, 10000); }
            catch { }

            OperationResult result;
            string status;
            lock (_sync)
            {
                // The reply is ignored if a local change bumped the revision while the request was
                // out.
                if (_disposed || myRevision != _credentialRevision) return Trace(OperationResult.Fail("The saved deactivation belongs to an older local generation."), requestId, "deactivate", true, http?.StatusCode, "superseded");
                _deactivationInProgress = false;
                _state.ConnectivityStatus = http == null ? "Offline" : "Online";
                ValidateResponse response = null;
                try { if (http != null) response = JsonConvert.DeserializeObject<ValidateResponse>(http.Body); } catch { }
                // A cloud-pending reply is recorded as pending revocation instead of being treated
                // as success or failure.
                if (IsCloudPendingResponse(http?.StatusCode ?? 0, response)) return Trace(RecordCloudPendingLocked(response.Confirmation), requestId, "deactivate", true, http.StatusCode, "revocation_pending");
                if (ValidDeactivationAcknowledgement(http, out var revokedAcknowledgementValid))
                {
                    _control.CleanupPending = true;
                    _control.StopEntitlement = response.EntitlementStatus;
                    _control.Mode = revokedAcknowledgementValid ? "revoked" : "offline";
                    _state.RuntimeLicensed = false;
                    _state.TrialConsumed = true;
                    // The mode is persisted before FinishLocalStopLocked, so a cleanup flag is on
                    // disk before the receipt is wiped.
                    var saved = PersistControlLocked() && FinishLocalStopLocked();
                    EvaluateLocked();
                    result = saved ? OperationResult.Ok("Deactivated — confirmation complete.") : OperationResult.Fail("PririVio acknowledged the stop. Local storage recovery is required before completion can be confirmed.");
                    status = saved ? "acknowledged" : "storage_failure";
                }
                else
                {
                    // Retryable cases: no response, 408, 425, 429 or any 5xx. Other statuses move
                    // the mode to deactivation_unconfirmed, or to conflict outside deactivation.
                    var retryable = http == null || http.StatusCode == 408 || http.StatusCode == 425 || http.StatusCode == 429 || http.StatusCode >= 500;
                    if (!retryable) _control.Mode = AwaitingDeactivation ? "deactivation_unconfirmed" : "conflict";
                    // Retry-After only lengthens the wait, capped at 604800 s. Example: a 120 s
                    // header with RetryUtc 300 s away keeps 300 s.
                    if (http != null && http.RetryAfterSeconds > 0) _control.RetryUtc = DateTime.UtcNow.AddSeconds(Math.Min(604800, Math.Max(http.RetryAfterSeconds, (_control.RetryUtc - DateTime.UtcNow).TotalSeconds)));
                    TryPersistControlLocked(!AwaitingDeactivation);
                    EvaluateLocked();
                    result = OperationResult.Fail(_state.Message);
                    status = retryable ? "transient_failure" : "invalid_acknowledgement";
                }
            }
            NotifyStateChanged();
            return Trace(result, requestId, "deactivate", true, http?.StatusCode, status);
        }

        /// <summary>
        /// Completes a stop after acknowledgement. cleanup_required is persisted first so an
        /// interrupted cleanup stays visible. Then the receipt and key are wiped and saved, and
        /// then the final mode is persisted. Returns false if any save fails.
        /// </summary>
        private bool FinishLocalStopLocked()
        {
            if (!_control.CleanupPending) return true;
            _state.RuntimeLicensed = false;
            _state.TrialConsumed = true;
            _state.OperationGeneration = _control.Generation;
            // The service's released or revoked entitlement marks the license revoked; anything
            // else ends as offline.
            var revoked = _control.StopEntitlement == "released" || _control.StopEntitlement == "revoked";
            _control.Mode = "cleanup_required";
            if (!PersistControlLocked()) return false;
            ClearReceiptLocked();
            _state.LicenseKey = string.Empty; _state.Revoked = revoked; _state.EntitlementStatus = _control.StopEntitlement ?? "unknown"; _state.ActivationStatus = revoked ? "revoked" : "offline"; string detail;
            // Both saves must succeed, and the second runs only if the first did.
            if (!TrySaveLocked(out detail) || !TrySaveLocked(out detail)) return false;
            _control.Mode = revoked ? "revoked" : "offline";
            _control.CleanupPending = false;
            if (PersistControlLocked()) return true;
            // Restores the flag in memory when the final write fails, so the cleanup is retried.
            _control.CleanupPending = true;
            return false;
        }

        /// <summary>
        /// Accepts only a 200 reply whose body has boolean ok (true), revoked and already_inactive,
        /// and whose package code and normalised MAC match this client.
        /// </summary>
        private bool ValidDeactivationAcknowledgement(HttpResult http, out bool revoked)
        {
            revoked = false;
            if (http == null || http.StatusCode != 200) return false;
            try
            {
                var j = JObject.Parse(http.Body);
                if (j["ok"]?.Type != JTokenType.Boolean || !(bool)j["ok"] || j["revoked"]?.Type != JTokenType.Boolean || j["already_inactive"]?.Type != JTokenType.Boolean || (string)j["package_code"] != _packageCode || NormalizeMac((string)j["mac_address"]) != _fingerprint.MacAddress) return false;
                revoked = (bool)j["revoked"];
                // A revoked acknowledgement needs revoked statuses and a released or revoked
                // entitlement. Otherwise all three must report offline/offline/active.
                if (revoked) return (string)j["status"] == "revoked" && (string)j["activation_status"] == "revoked" && ((string)j["entitlement_status"] == "released" || (string)j["entitlement_status"] == "revoked");
                return (string)j["status"] == "offline" && (string)j["activation_status"] == "offline" && (string)j["entitlement_status"] == "active";
            }
            catch { return false; }
        }

        private string ControlPath { get { return GetStorePath() + ".control"; } }
        private bool PersistControlLocked() { return TryPersistControlLocked(true); }
        /// <summary>
        /// Appends the record with a hash over JSON, package code and a fixed suffix, then reads it
        /// back. It succeeds only if ReadControl's re-serialised result equals the written JSON.
        /// </summary>
        private bool TryPersistControlLocked(bool stopOnFailure)
        {
            try
            {
                EnsureStorageDirectory();
                var json = JsonConvert.SerializeObject(_control);
                using (var f = new Crestron.SimplSharp.CrestronIO.StreamWriter(ControlPath, true, Encoding.UTF8)) f.WriteLine(json + "|" + Hash(json + "|" + _packageCode + "|PRIRIVIO_LICENSE_STORE_V1"));
                if (JsonConvert.SerializeObject(ReadControl()) != json) throw new IOException();
                return true;
            }
            catch { if (stopOnFailure) { _control.Mode = "storage_error"; _state.RuntimeLicensed = false; } return false; }
        }
    }
}
