/*
 * Reads and verifies the control record that tracks activation, deactivation and cloud
 * confirmation, reconciles it with the saved runtime state at startup, and turns licensing-service
 * validation responses into state changes. EnsureStartedLocked runs once: it captures the
 * processor fingerprint, loads or creates runtime state, then loads the automatic record, control
 * record and hint recovery, decides whether a commissioning trial is allowed, and starts the
 * monitor timer. ApplyServerResponse sorts each HTTP status and body into one of these outcomes:
 * temporary failure, cloud pending, revoked, rejected, invalid success or licensed. Each outcome
 * updates and saves state, then notifies. GetSnapshot and ApplyServerResponse take the _sync lock
 * before calling the Locked helpers shown here. The generation counters in _state, _control and
 * _credentialRevision tie those steps together.
 */
using System;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InvalidDataException = System.IO.InvalidDataException;

namespace PririVio.Licensing {
    public sealed partial class PririVioLicenseClient : IDisposable {
        #region Receipt and lifecycle control

        /// <summary>
        /// Returns null when no control file exists. Otherwise it reads one character at a time.
        /// Each '\n' ends a line, and the text before it, without a trailing '\r', becomes the
        /// envelope, so only the last newline-terminated line counts. The envelope is JSON, then
        /// '|', then a hash over that JSON, the package code and a fixed suffix. A record with a
        /// bad hash, or one saved for a different package code, throws InvalidDataException instead
        /// of loading.
        /// </summary>
        private ControlRecord ReadControl() {
            if (!File.Exists(ControlPath)) return null;
            string envelope = null;
            StringBuilder extra = new StringBuilder();
            using (StreamReader reader = new StreamReader(ControlPath, Encoding.UTF8, true)) {
                int value;
                // Read returns -1 at end of stream, which ends the loop.
                while ((value = reader.Read()) >= 0) {
                    if (value == (int)'\n') {
                        // Each completed line overwrites the previous envelope; the buffer is
                        // reset so the next line starts empty.
                        envelope = extra.ToString().TrimEnd('\r');
                        extra.Length = 0;
                    }
                    else {
                        extra.Append((char)value);
                        // The 4096-character cap applies per line, because the buffer is cleared
                        // at every newline.
                        if (extra.Length > 4096) throw new InvalidDataException();
                    }
                }
            }
            // The file must end with a newline. With no newline at all, envelope stays null. With
            // text after the last newline, the buffer is not empty. Either case is rejected.
            if (envelope == null || extra.Length != 0) throw new InvalidDataException();
            int split = envelope.LastIndexOf('|');
            // The last '|' is used as the split, so '|' characters inside the JSON are fine. When
            // split is -1, the check short-circuits before Substring can be called with a bad
            // index.
            if (split < 0 || envelope.Substring(split + 1) != Hash(envelope.Substring(0, split) + "|" + _packageCode + "|PRIRIVIO_LICENSE_STORE_V1")) throw new InvalidDataException();
            ControlRecord document = JsonConvert.DeserializeObject<ControlRecord>(envelope.Substring(0, split));
            // Generation and Attempts must not be negative. A JSON literal "null" deserializes to
            // null and is rejected here.
            if (document == null || document.Generation < 0L || document.Attempts < 0) throw new InvalidDataException();
            return document;
        }

        /// <summary>
        /// Any exception from reading or from the checks below falls to the catch block, which puts
        /// the control record into storage_error. The existing flag says whether state files were
        /// present before startup. The early returns inside the try also skip the revocation
        /// handling after it.
        /// </summary>
        private void LoadControlLocked(bool existing) {
            try {
                _control = ReadControl() ?? new ControlRecord();
                // Takes the higher of the two generations. For example, receipt generation 5 and
                // control generation 7 give 7. ApplyServerResponse discards any response whose
                // revision differs from this value.
                _credentialRevision = Math.Max(_state.OperationGeneration, _control.Generation);
                // A cloud-bounded record is accepted only if its generation equals the receipt's,
                // or its RequestReceiptGeneration matches the receipt's. Anything else throws and
                // becomes storage_error. On success the receipt adopts the control generation, the
                // confirmation timer is cleared, and a recorded cancellation or confirmation is
                // finished.
                if (_control.CloudBounded) {
                    if (_control.Generation != _state.OperationGeneration && !(_control.RequestReceiptGeneration == _state.OperationGeneration))
                        throw new InvalidDataException();
                    _state.OperationGeneration = _control.Generation;
                    _confirmationRemainingMs = 0L;
                    if (_control.CloudOutcome == "cancelled" && _control.Mode == "cloud_cancelled")
                        FinishCloudCancellationLocked();
                    else if (_control.CloudOutcome == "confirmed")
                        FinishCloudCompletionLocked();
                    // This return also skips the revoked and CloudEventId handling that follows
                    // the try block.
                    return;
                }
                // A generation mismatch is accepted only when a deactivation, activation request
                // or cleanup was recorded against the current receipt generation and the control
                // record is ahead. For example, receipt 3, control 4 and RequestReceiptGeneration
                // 3 make the receipt adopt 4. A control record behind the receipt, such as control
                // 2 with receipt 3, always ends in recovery_required.
                if (_control.Generation != _state.OperationGeneration) {
                    if ((AwaitingDeactivation || _control.Mode == "activation_requested" || _control.CleanupPending) &&
                        _control.RequestReceiptGeneration == _state.OperationGeneration && _control.Generation > _state.OperationGeneration) {
                        _state.OperationGeneration = _control.Generation;
                    }
                    else {
                        _control.Mode = "recovery_required";
                    }
                }
                // Cleanup left from an interrupted stop is finished now and returns, so the mode
                // checks below do not run.
                if (_control.CleanupPending) {
                    FinishLocalStopLocked();
                    return;
                }
                // An activation request still open at restart is recorded as unconfirmed.
                // LocalOperationLocked then reports ActivationUnconfirmed instead of Activating.
                if (_control.Mode == "activation_requested") {
                    _control.Mode = "activation_unconfirmed";
                    PersistControlLocked();
                }
                // For an existing install with no automatic record and no key, an "active" mode is
                // downgraded when the trial is consumed or the state came from schema version
                // below 4.
                if (existing && _automatic == null && !HasKeyLocked() && (_state.TrialConsumed || _state.SourceSchemaVersion < 4) && _control.Mode == "active") {
                    _control.Mode = "recovery_required";
                }
            }
            catch {
                // The fallback pins the control generation and the credential revision to the
                // receipt's generation, so later revision checks still line up.
                _control = new ControlRecord { Generation = _state.OperationGeneration, Mode = "storage_error" };
                _credentialRevision = _state.OperationGeneration;
            }
            // A revoked receipt overrides whatever mode was loaded or derived above.
            if (_state.Revoked) _control.Mode = "revoked";
            // A saved cloud event id forces the whole revoked state: the receipt adopts the
            // control generation, the trial is consumed and the receipt is cleared.
            if (!String.IsNullOrEmpty(_control.CloudEventId)) {
                _control.Mode = "revoked";
                _state.OperationGeneration = _control.Generation;
                _state.Revoked = true;
                _state.TrialConsumed = true;
                _state.EntitlementStatus = "unknown";
                _state.ActivationStatus = "revoked";
                ClearReceiptLocked();
            }
        }

        /// <summary>
        /// Stamps the correlation id, upstream status and category onto the result, and returns
        /// that same object so callers can write return Trace(...). The diagnostic line records
        /// whether a token is present, not the token itself. Exceptions from the Diagnostic handler
        /// are swallowed, so logging cannot fail the operation.
        /// </summary>
        private OperationResult Trace(OperationResult result, string id, string operation, bool tokenPresent, int? upstream, string category) {
            result.CorrelationId = id;
            result.UpstreamStatusCode = upstream;
            result.ErrorCategory = category;
            string text = "licensing correlation=" + id + " operation=" + operation + " package=" + _packageCode +
                " identity_valid=" + BoundIdentityMatchesCurrent().ToString() + " token_present=" + tokenPresent.ToString() +
                " upstream_status=" + (upstream.HasValue ? upstream.Value.ToString() : "none") + " category=" + category;
            try { if (Diagnostic != null) Diagnostic(text); } catch { }
            return result;
        }
        #endregion

        /// <summary>
        /// Starts the client lazily if needed and re-evaluates state before copying anything, so
        /// the snapshot reflects the current counters. Many cloud fields take their value from the
        /// automatic-enrollment data (LastAutomaticOperation, PendingAutomaticStop, _automatic)
        /// when it is present, and fall back to the control record otherwise.
        /// </summary>
        public Snapshot GetSnapshot() {
            lock (_sync) {
                EnsureStartedLocked();
                EvaluateLocked();
                Snapshot x = new Snapshot();
                x.PackageCode = _packageCode;
                x.PackageName = _packageName;
                x.DriverVersion = _driverVersion;
                x.BuildId = DriverBuildIdentity ?? InstalledBuildId;
                x.LocalLicenseLabel = LocalLicenseLabelLocked();
                x.AutomaticLicenseDeliveryReady = true;
                x.RequiredDiscoveryContract = RequiredDiscoveryContract;
                // Reports Grandfather when JsonText matches entitlement_source against
                // legacy_whitelist on the automatic grant, Normal for any other grant, and Unknown
                // when there is no grant.
                x.LicenseKind = AutomaticGrant == null ? "Unknown" : JsonText(AutomaticGrant, "entitlement_source", "legacy_whitelist") ? "Grandfather" : "Normal";
                x.DriverSessionId = _driverSession;
                x.SharedContractSha256 = SharedContractSha256;
                x.AuthenticatedAwsContactUtc = _authenticatedContact;
                // Online means the last authenticated contact was at most 90 seconds ago. For
                // example, 60 seconds gives true and 91 seconds gives false.
                x.AuthenticatedAwsOnline = _authenticatedContact.HasValue && (DateTime.UtcNow - _authenticatedContact.Value).TotalSeconds <= 90d;
                x.LicenseCheckStatus = _licenseCheckStatus;
                x.LicenseCheckUtc = _licenseCheckUtc;
                x.AwsReachability = _awsReachability;
                x.AwsReachabilityUtc = _reachabilityUtc;
                x.LicenseCheckInProgress = (_licenseChecks != null && _licenseChecks.Busy) || _cloudRecoveryInProgress;
                // -1 means no automatic check is scheduled.
                x.NextAutomaticCheckMinutes = _licenseChecks == null || _licenseChecks.RemainingMilliseconds < 0 ? -1 : RemainingMinutesFromMilliseconds(_licenseChecks.RemainingMilliseconds);
                x.CloudRecoveryProblem = _cloudRecoveryProblem;
                x.CloudSavedEventId = PendingAutomaticStop != null ? (string)PendingAutomaticStop["event"]["event_id"] : _control.CloudEventId;
                x.CloudSavedOperationSequence = LastAutomaticOperation != null ? (long?)LastAutomaticOperation["event"]["operation_sequence"] : _control.CloudBounded ? _control.CloudSequence : null;
                x.CloudSequenceSeen = AutomaticEnrolled ? (long)_automatic["cursor"] : _control.CloudSequenceSeen;
                x.LocalGeneration = _credentialRevision;
                x.SavedReceiptGeneration = _state.OperationGeneration;
                x.SavedControlGeneration = _control.Generation;
                x.OriginalReceiptGeneration = _control.RequestReceiptGeneration;
                x.CloudProtocol = LastAutomaticOperation != null ? (string)LastAutomaticOperation["event"]["confirmation_protocol"] : _control.CloudBounded ? ConfirmationProtocol : String.IsNullOrEmpty(_control.CloudEventId) ? null : "legacy-v1";
                x.CloudOutcome = LastAutomaticOperation != null ? PendingAutomaticStop != null ? "pending" : AutomaticStopCancelled(LastAutomaticOperation) ? "cancelled" : "confirmed" : _control.CloudOutcome;
                x.CloudAcknowledged = LastAutomaticOperation != null ? PendingAutomaticStop == null && !_automaticStorageError : _control.CloudAcknowledged;
                x.CloudHasOperationCapability = PendingAutomaticStop != null || !String.IsNullOrEmpty(_control.CloudStatusProtected);
                x.CloudHasAcknowledgementCapability = PendingAutomaticStop != null || !String.IsNullOrEmpty(_control.CloudAckProtected);
                x.CloudHasSavedActivationCredential = !String.IsNullOrEmpty(_state.ActivationToken) || !String.IsNullOrEmpty(_control.CloudListenProtected);
                // The last-cloud-attempt fields are shown only when they were recorded for the
                // current credential revision, so details from an earlier generation disappear
                // after a local change.
                x.LastCloudAction = _lastCloudGeneration == _credentialRevision ? _lastCloudAction : null;
                x.LastCloudRequestId = _lastCloudGeneration == _credentialRevision ? _lastCloudRequestId : null;
                x.LastCloudHttpStatusCode = _lastCloudGeneration == _credentialRevision ? _lastCloudHttpStatusCode : null;
                x.LastCloudAttemptUtc = _lastCloudGeneration == _credentialRevision ? _lastCloudAttemptUtc : null;
                x.LastCloudAttemptCategory = _lastCloudGeneration == _credentialRevision ? _lastCloudAttemptCategory : null;
                x.LocalOperation = AutomaticEnrolled ? (PendingAutomaticStop != null ? "CloudStopPending" : AutomaticCommand != null && _automatic["receipt_confirmation"] == null ? "AutomaticLicensePending" : _state.Status) : LocalOperationLocked();
                // Validation counts as pending only when it belongs to the current credential
                // revision.
                x.LocalOperationPending = PendingAutomaticStop != null || (AutomaticCommand != null && _automatic["receipt_confirmation"] == null) || (_validationInProgress && _validationOwner == _credentialRevision) || AwaitingDeactivation || _control.CleanupPending;
                x.CanRetryDeactivation = CanRetryDeactivationLocked();
                x.DeactivationAllowed = !Stopped && !AwaitingDeactivation && !_validationInProgress && !_control.CloudRevocationPending && !_state.Revoked && HasKeyLocked() && !String.IsNullOrEmpty(_state.ActivationToken);
                x.Status = _state.Status;
                x.ConnectivityStatus = _state.ConnectivityStatus;
                x.Message = _state.Message;
                x.ProcessorMac = _fingerprint.MacAddress;
                x.ProcessorModel = _fingerprint.ProcessorModel;
                x.ProcessorSerial = _fingerprint.ProcessorSerial;
                x.ProcessorFingerprint = ShortHash(_fingerprint.Hash);
                x.MaskedLicenseKey = MaskKey(_state.LicenseKey);
                x.KeyConfigured = AutomaticGrant != null || HasKeyLocked();
                x.RenewalAllowed = CanRenew;
                // NextCheckInMinutes is always -1 in this snapshot.
                x.NextCheckInMinutes = -1;
                x.CloudActionPending = PendingAutomaticStop != null || (_control.CloudRevocationPending && !HintRecoveryConfirmed) || (!String.IsNullOrEmpty(_control.CloudEventId) && !_control.CloudAcknowledged);
                x.CloudConfirmationState = PendingAutomaticStop != null ? "Pending" : LastAutomaticOperation != null ? (AutomaticStopCancelled(LastAutomaticOperation) ? "Cancelled" : "Confirmed") : HintRecoveryConfirmed ? "HistoricalHintRecovered" : ConfirmationStateLocked();
                x.HintRecoveryId = _hintRecovery == null ? null : (string)_hintRecovery["recovery_id"];
                x.HintRecoveryStatus = _hintStorageError ? "storage_recovery_required" : _hintStatus;
                // Rounds milliseconds up to whole seconds. For example, 0 gives 0, 1 gives 1, 1000
                // gives 1 and 1001 gives 2.
                x.CloudConfirmationSeconds = (int)((ConfirmationRemainingLocked() + 999L) / 1000L);
                x.RuntimeLicensed = _state.RuntimeLicensed;
                x.CommissioningTrialActive = IsCommissioningTrialActiveLocked();
                x.CommissioningTrialStartedUtc = _state.TrialStartedUtc;
                x.CommissioningTrialExpiresUtc = _state.TrialExpiresUtc;
                x.CommissioningTrialRemainingMinutes = RemainingMinutesFromMilliseconds(CommissioningTrialMilliseconds - _state.TrialElapsedMs);
                // Rounds down to whole minutes. For example, 119,999 ms gives 1.
                x.CommissioningTrialElapsedMinutes = (int)Math.Floor(_state.TrialElapsedMs / 60000.0);
                x.CommissioningTrialConsumed = _state.TrialConsumed;
                // Clock rollback is always reported as false here.
                x.CommissioningTrialClockRollbackDetected = false;
                x.Revoked = _state.Revoked;
                // Cloud-bounded records use the confirmation state machine. Otherwise the result
                // depends on the saved event id: None without one, then Confirmed or Pending
                // depending on acknowledgement.
                x.CloudRevocationConfirmation = _control.CloudBounded ? ConfirmationStateLocked() : String.IsNullOrEmpty(_control.CloudEventId) ? "None" : _control.CloudAcknowledged ? "Confirmed" : "Pending";
                x.EntitlementStatus = _state.EntitlementStatus;
                x.ActivationStatus = EffectiveActivationStatus();
                x.LeaseExpiresUtc = _state.LeaseExpiresUtc;
                x.GraceExpiresUtc = _state.GraceExpiresUtc;
                x.LeaseRemainingMinutes = RemainingMinutesFromMilliseconds(_state.LeaseRemainingMs);
                x.GraceRemainingMinutes = RemainingMinutesFromMilliseconds(_state.GraceRemainingMs);
                x.ClockAuthority = _state.TrustedServerUtc.HasValue ? "Trusted server UTC + persistent uptime counter" : "Persistent processor-uptime counter";
                x.TrustedServerUtc = _state.TrustedServerUtc;
                x.LastCheckUtc = _state.LastCheckUtc;
                x.LastSuccessUtc = _state.LastSuccessUtc;
                x.EndpointUrl = EndpointUrl;
                x.AccountUrl = AccountUrl;
                return x;
            }
        }

        /// <summary>
        /// The first matching condition wins, so the order sets priority. Cleanup outranks an
        /// active deactivation, and both outrank any activation mode.
        /// </summary>
        private string LocalOperationLocked() {
            if (_control.CleanupPending) return "DeactivationStorageRecovery";
            if (AwaitingDeactivation) return "Deactivating";
            if (_validationInProgress && _control.Mode == "activation_requested") return "Activating";
            if (_control.Mode == "activation_requested" || _control.Mode == "activation_unconfirmed") return "ActivationUnconfirmed";
            if (_control.Mode == "offline") return "Deactivated";
            if (!Stopped && HasUsableCachedActivationLocked()) return "Active";
            return "NotActivated";
        }

        /// <summary>
        /// The revision argument is compared with the current _credentialRevision. A mismatch, or
        /// disposal, discards the response without touching state. The branches run in a fixed
        /// order: temporary failure, cloud pending, confirmed revocation, other failure, invalid
        /// success, and finally success.
        /// </summary>
        private OperationResult ApplyServerResponse(int statusCode, ValidateResponse response, long revision) {
            lock (_sync) {
                if (_disposed || revision != _credentialRevision) return OperationResult.Fail("Validation superseded by a local change.");
                AdvanceCountersLocked();
                _state.LastCheckUtc = DateTime.UtcNow;
                // Connectivity is marked Online for every status, because a response did arrive.
                _state.ConnectivityStatus = "Online";
                // Redirects, 408, 425, 429 and all 5xx statuses are treated as temporary. The
                // lease is left untouched, and validation retries after TemporaryFailureRetry.
                if ((statusCode >= 300 && statusCode < 400) || statusCode == 408 || statusCode == 425 || statusCode == 429 || statusCode >= 500) {
                    _state.Status = "ServiceUnavailable";
                    _state.Message = "The licensing service is temporarily unavailable. An existing paid activation continues running; check-in will retry automatically.";
                    _validationRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    EvaluateLocked(); NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }
                if (IsCloudPendingResponse(statusCode, response)) return RecordCloudPendingLocked(response.Confirmation);

                // A 410 counts as revocation only when the body says revoked and the package, MAC
                // and status all match this processor. Any other 410 falls through to the generic
                // failure branch.
                if (statusCode == 410 && response != null && response.Revoked &&
                    String.Equals(response.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(NormalizeMac(response.MacAddress), _fingerprint.MacAddress, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(response.Status, "revoked", StringComparison.OrdinalIgnoreCase)) {
                    // The token is captured before the stop clears it. It is then stored,
                    // protected, in the control record as CloudListenProtected, which GetSnapshot
                    // reports as a saved activation credential.
                    string oldToken = _state.ActivationToken;
                    BeginStopLocked("revoked");
                    _control.CloudListenProtected = ProtectV3(oldToken, "cloud-event-listen", _fingerprint.MacAddress);
                    PersistControlLocked();
                    ClearReceiptLocked();
                    _state.Revoked = true;
                    // Uses the revocation time first, then the issue time, then the local clock.
                    _state.RevokedUtc = response.RevokedAt ?? response.IssuedAt ?? DateTime.UtcNow;
                    _state.TrialConsumed = true;
                    _state.ActivationToken = String.Empty;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    // Only active, released or revoked are copied from the response; any other
                    // value is stored as unknown.
                    _state.EntitlementStatus = response.EntitlementStatus == "active" || response.EntitlementStatus == "released" || response.EntitlementStatus == "revoked" ? response.EntitlementStatus : "unknown";
                    _state.ActivationStatus = "revoked";
                    _state.Status = "Revoked";
                    _state.Message = "This license was released or revoked in PririVio.";
                    // Int64.MaxValue means no further scheduled validation.
                    _validationRemainingMs = Int64.MaxValue;
                    _state.RuntimeLicensed = false;
                    TrySaveLockedNoThrow(); NotifyAfterUnlock();
                    return LicenseStateFailure(_state.Message, response);
                }

                if (statusCode < 200 || statusCode >= 300 || response == null || !response.Ok) {
                    BeginStopLocked("activation_required");
                    PersistControlLocked();
                    _state.LeaseRemainingMs = _state.GraceRemainingMs = 0L;
                    // A 409 with activation_inactive marks the activation offline; every other
                    // rejection marks it invalid.
                    _state.ActivationStatus = statusCode == 409 && response != null && response.Status == "activation_inactive" ? "offline" : "invalid";
                    _state.Message = statusCode == 404 ? "License details do not match." : "Activation rejected. Deliberate recovery is required.";
                    TrySaveLockedNoThrow(); NotifyAfterUnlock();
                    // Returns a LicenseStateFailure when the response carries license-state
                    // details, and a plain failure otherwise.
                    return statusCode == 409 || statusCode == 410 || (response != null && (response.Revoked || response.Status == "activation_inactive" || !String.IsNullOrEmpty(response.EntitlementStatus))) ? LicenseStateFailure(_state.Message, response) : OperationResult.Fail(_state.Message);
                }

                if (!ValidateSuccessfulResponseLocked(response)) {
                    BeginStopLocked("activation_required");
                    PersistControlLocked();
                    _state.ActivationToken = String.Empty;
                    _state.IssuedUtc = null; _state.LeaseExpiresUtc = null; _state.GraceExpiresUtc = null; _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L; _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "invalid"; _state.ActivationStatus = "invalid"; _state.Status = "InvalidResponse";
                    _state.Message = "The licensing service returned an invalid package, processor identity, token, or lease.";
                    _validationRemainingMs = (long)RejectedRetry.TotalMilliseconds;
                    TrySaveLockedNoThrow(); EvaluateLocked(); NotifyAfterUnlock();
                    return OperationResult.Fail("The licensing service returned an invalid package, processor identity, token, or lease.");
                }

                // These .Value reads are reached only after ValidateSuccessfulResponseLocked has
                // confirmed that all three timestamps are present.
                DateTime issued = response.IssuedAt.Value.ToUniversalTime();
                DateTime lease = response.LeaseExpiresAt.Value.ToUniversalTime();
                DateTime grace = response.GraceExpiresAt.Value.ToUniversalTime();

                ApplyTrustedServerTimeLocked(issued);
                _state.Revoked = false;
                _state.RevokedUtc = null;
                _state.TrialConsumed = true;
                _state.ActivationToken = response.ActivationToken;
                _state.EntitlementStatus = response.EntitlementStatus;
                _state.ActivationStatus = response.ActivationStatus;
                _state.IssuedUtc = issued;
                _state.LeaseExpiresUtc = lease;
                _state.GraceExpiresUtc = grace;
                _state.LastSuccessUtc = issued;
                // Remaining lease and grace are measured between server timestamps, not against
                // the local clock. The monotonic counter then counts them down from the tick taken
                // next.
                _state.LeaseRemainingMs = DurationMilliseconds(issued, lease);
                _state.GraceRemainingMs = DurationMilliseconds(issued, grace);
                _state.CounterLastTickMs = GetMonotonicMilliseconds();
                SetTrustedAnchorLocked(issued);
                _state.Status = "Licensed";
                _state.Message = _packageName + " license validated. Automatic cloud check-ins continue; an overdue check-in does not stop this paid activation.";
                _validationRemainingMs = (long)NormalValidationPeriod.TotalMilliseconds;
                _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
                _trustedTimeRemainingMs = (long)TrustedTimeSyncPeriod.TotalMilliseconds;
                EvaluateLocked();
                string storageError;
                // If the new receipt cannot be saved, the in-memory credential is rolled back and
                // runtime licensing is turned off. The processor does not keep running on an
                // activation it could not store, and the control record is left unchanged.
                if (!TrySaveLocked(out storageError)) {
                    _state.ActivationToken = String.Empty;
                    _state.IssuedUtc = null;
                    _state.LeaseExpiresUtc = null;
                    _state.GraceExpiresUtc = null;
                    _state.LastSuccessUtc = null;
                    _state.LeaseRemainingMs = 0L;
                    _state.GraceRemainingMs = 0L;
                    _state.EntitlementStatus = "not_activated";
                    _state.ActivationStatus = "not_activated";
                    _state.Status = "StorageError";
                    _state.Message = "AWS accepted activation, but this processor could not save it. " + storageError;
                    _state.RuntimeLicensed = false;
                    NotifyAfterUnlock();
                    return OperationResult.Fail(_state.Message);
                }
                // The control record is marked active only after the receipt is saved, and it is
                // stamped with the current credential revision so the next startup sees matching
                // generations.
                _control.Mode = "active";
                _control.Generation = _credentialRevision;
                if (!PersistControlLocked()) return OperationResult.Fail("Activation stopped: receipt control could not be persisted.");
                EvaluateLocked();
                UpdateCloudRecoverySchedule();
                NotifyAfterUnlock();
                return OperationResult.Ok(_state.Message);
            }
        }

        /// <summary>
        /// A response counts as cloud pending only if all of these hold: status 409, not Ok, not
        /// revoked, status revocation_pending, and EventAckRequired is a JSON boolean true. A
        /// string "true" does not qualify. Package code and MAC may be absent; if present, they
        /// must match exactly.
        /// </summary>
        private bool IsCloudPendingResponse(int status, ValidateResponse response) {
            return status == 409 && response != null && !response.Ok && !response.Revoked && response.Status == "revocation_pending" &&
                response.EventAckRequired != null && response.EventAckRequired.Type == JTokenType.Boolean && (bool)response.EventAckRequired &&
                (String.IsNullOrEmpty(response.PackageCode) || response.PackageCode == _packageCode) &&
                (String.IsNullOrEmpty(response.MacAddress) || NormalizeMac(response.MacAddress) == _fingerprint.MacAddress);
        }

        /// <summary>
        /// A timed-out confirmation gets its own message. Otherwise the message depends on whether
        /// any receipt, event id or protected listen credential exists here to retry the
        /// confirmation.
        /// </summary>
        private OperationResult CloudPendingResultLocked() {
            if (ConfirmationStateLocked() == "TimedOut") return new OperationResult { Success = false, CloudActionPending = true, ConfirmationTimedOut = true, Message = "The confirmation window has ended. The final result could not be confirmed. Keep this processor online while PririVio checks whether the request completed or was cancelled." };
            bool recover = CanListenWithReceipt || !String.IsNullOrEmpty(_control.CloudEventId) || !String.IsNullOrEmpty(_control.CloudListenProtected);
            return new OperationResult { Success = false, CloudActionPending = true, Message = "PririVio is waiting for this processor to confirm a release or removal. Activation is unavailable until that action completes. " + (recover ? "Keep the processor online; confirmation will retry automatically." : "The original activation credentials are unavailable here. Contact PririVio Support to investigate the pending action.") };
        }

        /// <summary>
        /// The 10,000 ms confirmation window starts only when neither pending flag is already set,
        /// so repeated pending responses do not restart it. Scheduled validation is then stopped
        /// with Int64.MaxValue.
        /// </summary>
        private OperationResult RecordCloudPendingLocked(JObject confirmation = null) {
            if (confirmation != null) BindConfirmationLocked(confirmation);
            if (!_control.CloudRevocationPending && !BoundedPending) {
                _confirmationRemainingMs = 10000L;
                _confirmationTickMs = GetMonotonicMilliseconds();
            }
            _control.CloudRevocationPending = true;
            TryPersistControlLocked(false);
            _validationRemainingMs = Int64.MaxValue;
            UpdateCloudRecoverySchedule();
            EvaluateLocked(); NotifyAfterUnlock();
            return CloudPendingResultLocked();
        }

        /// <summary>
        /// The cloud license state defaults to unknown. It is replaced only when the package and
        /// MAC match this processor and the trimmed, lower-cased entitlement is active, released or
        /// revoked. For example, " Active " becomes active.
        /// </summary>
        private OperationResult LicenseStateFailure(string message, ValidateResponse response) {
            OperationResult result = OperationResult.Fail(message);
            result.CurrentCloudLicenseState = "unknown";
            if (response != null && String.Equals(response.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase) && NormalizeMac(response.MacAddress) == _fingerprint.MacAddress) {
                string status = (response.EntitlementStatus ?? "").Trim().ToLowerInvariant();
                if (status == "active" || status == "released" || status == "revoked") result.CurrentCloudLicenseState = status;
            }
            return result;
        }

        private bool ValidateSuccessfulResponseLocked(ValidateResponse response) {
            if (response == null || response.Revoked) return false;
            if (response.Status != "online") return false;
            if (!String.Equals(response.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase)) return false;
            if (!String.Equals(NormalizeMac(response.MacAddress), _fingerprint.MacAddress, StringComparison.OrdinalIgnoreCase)) return false;
            if (response.FingerprintVersion != 1) return false;
            if (!String.Equals(response.ProcessorFingerprint, _fingerprint.Hash, StringComparison.OrdinalIgnoreCase)) return false;
            if (!String.Equals(response.EntitlementStatus, "active", StringComparison.OrdinalIgnoreCase)) return false;
            if (!String.Equals(response.ActivationStatus, "active", StringComparison.OrdinalIgnoreCase)) return false;
            if (String.IsNullOrWhiteSpace(response.ActivationToken)) return false;
            if (!response.IssuedAt.HasValue || !response.LeaseExpiresAt.HasValue || !response.GraceExpiresAt.HasValue) return false;
            DateTime issued = response.IssuedAt.Value.ToUniversalTime();
            DateTime lease = response.LeaseExpiresAt.Value.ToUniversalTime();
            DateTime grace = response.GraceExpiresAt.Value.ToUniversalTime();
            // The lease must end after issue, grace must not end before the lease, the lease may
            // span at most 365 days, grace may extend at most 720 hours past the lease, and the
            // token may be at most 1024 characters. For example, a lease ending 400 days after
            // issue is rejected.
            if (lease <= issued || grace < lease || (lease - issued).TotalDays > 365d || (grace - lease).TotalHours > 720d || response.ActivationToken.Length > 1024) return false;
            return true;
        }

        /// <summary>
        /// Runs its full body only once; later calls return after the disposal check.
        /// </summary>
        private void EnsureStartedLocked() {
            ThrowIfDisposed();
            if (_started) return;
            _fingerprint = CaptureFingerprint();
            // Existence is checked before loading, so a file that is present but unreadable still
            // counts as existing state.
            bool existingStateFiles = File.Exists(GetStorePath()) || File.Exists(GetBackupPath()) || File.Exists(GetLegacyStorePath()) || File.Exists(GetLegacyBackupPath()) || HasAnyLegacyStateFiles();
            RuntimeState loaded = TryLoadState();
            if (loaded == null) {
                _state = NewState();
                // Existing state that could not be loaded never grants a fresh trial; the trial is
                // marked fully consumed instead.
                if (existingStateFiles) {
                    _state.TrialConsumed = true;
                    _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                    _state.RuntimeLicensed = false;
                    _state.Status = "LocalStateInvalid";
                    _state.Message = "Existing PririVio licensing state could not be verified. Online validation or service is required; no new commissioning trial was granted.";
                }
                else {
                    // A fresh install gets a trial only if it can be saved. If the save fails, the
                    // trial is consumed and licensing is blocked.
                    InitializeCommissioningTrialLocked();
                    string ignored;
                    if (!TrySaveLocked(out ignored)) {
                        _state.TrialConsumed = true;
                        _state.TrialElapsedMs = CommissioningTrialMilliseconds;
                        _state.RuntimeLicensed = false;
                        _state.Status = "StorageError";
                        _state.Message = "The 24-hour commissioning trial could not be persisted. Licensing is blocked until processor storage is available. " + Safe(ignored);
                    }
                }
            }
            else {
                _state = loaded;
                MigrateLoadedStateLocked();
                // Migrated state is saved straight away; a save failure here does not throw.
                TrySaveLockedNoThrow();
            }

            // Order matters: LoadControlLocked reads _state and the automatic data, so both must
            // be loaded before it.
            LoadAutomaticLocked();
            LoadControlLocked(existingStateFiles);
            LoadHintRecoveryLocked();
            AdvanceCountersLocked();
            // The first matching condition decides. A trial is granted only in the last branch,
            // and only when its save succeeds; every other path marks the trial consumed.
            bool trialAllowed = false;
            if (existingStateFiles && loaded == null) trialAllowed = false;
            else if (_control.Mode == "storage_error") trialAllowed = false;
            else if (!BoundIdentityMatchesCurrent()) trialAllowed = false;
            else if (AutomaticPaid || (!Stopped && HasUsableCachedActivationLocked())) trialAllowed = false;
            else { InitializeCommissioningTrialLocked(); string ignored; trialAllowed = TrySaveLocked(out ignored); }
            if (!trialAllowed) _state.TrialConsumed = true;
            EvaluateLocked();
            // At startup no validation or trusted-time sync is scheduled. The monitor timer fires
            // first after MonitorPeriod and then repeats every MonitorPeriod.
            _validationRemainingMs = Int64.MaxValue;
            _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds;
            _trustedTimeRemainingMs = Int64.MaxValue;
            _timer = new Timer(MonitorCallback, null, MonitorPeriod, MonitorPeriod);
            _started = true;
        }
    }
}
