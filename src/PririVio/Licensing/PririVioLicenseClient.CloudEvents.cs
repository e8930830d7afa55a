/*
 * Works out the licence state and carries cloud-driven revocations and bounded confirmations
 * through to a final outcome. Two timer callbacks drive it: the monitor re-evaluates state under
 * `_sync`, and the recovery callback calls `ReceiveCloudEvent`, which picks hint recovery, the
 * listen path or the automatic path. The listen path either applies an immediate revocation or
 * binds a bounded confirmation, which `ReconcileCloudConfirmation` then polls until it is
 * cancelled or confirmed. `_control`, `_state` and `_credentialRevision` are shared. The revision
 * is read before each unlocked HTTP call and checked again afterwards, so results from older
 * credentials are dropped. Each network method returns the delay, in milliseconds, before the next
 * attempt.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
		/// <summary>
		/// Returns the stored activation status when automatic enrollment is healthy or nothing is
		/// stopped. Otherwise it maps the control mode to a reported status. For example, stopped
		/// with mode "conflict" gives "deactivation_pending", and stopped with "recovery_required"
		/// falls through to "stopped".
		/// </summary>
		private string EffectiveActivationStatus()
		{
			if (AutomaticEnrolled &&
				!HistoricalPending &&
				!_automaticStorageError &&
				BoundIdentityMatchesCurrent())
			{
				return _state.ActivationStatus;
			}
			if (!Stopped) return _state.ActivationStatus;
			if (_control.Mode == "offline" || _control.Mode == "cleanup_required") return "offline";
			return _control.Mode == "revoked"
				? "revoked"
				: (_control.Mode == "pending" || _control.Mode == "conflict"
				? "deactivation_pending"
				: "stopped");
		}

		/// <summary>
		/// Recomputes RuntimeLicensed, Status and Message from the control mode and the state. The
		/// first matching branch wins, in this order: automatic, active trial over a stop, cloud
		/// confirmation, stopped, revoked, awaiting deactivation, paid, trial, expired. The caller
		/// must hold `_sync`.
		/// </summary>
		private void EvaluateLocked()
		{
			// Counters are advanced first so that trial elapsed time and the remaining budgets are
			// current before any branch reads them.
			AdvanceCountersLocked();
			if (EvaluateAutomaticLocked()) return;
			// An active commissioning trial outranks a stop or a revocation, so operation
			// continues until the trial runs out.
			if (IsCommissioningTrialActiveLocked() &&
				(Stopped || _state.Revoked))
			{
				ApplyCommissioningTrialLocked();
				return;
			}
			// While a bounded cloud confirmation is outstanding, the runtime stays unlicensed even
			// though the outcome is not yet known.
			if (_control.Mode == "cloud_provisional" ||
				_control.Mode == "cloud_cancelled")
			{
				_state.RuntimeLicensed = false;
				_state.Status = "ConfirmationPending";
				// "TimedOut" comes from `ConfirmationStateLocked` once the confirmation budget has
				// counted down to zero.
				_state.Message = ConfirmationStateLocked() == "TimedOut"
					? "Confirmation timed out. The final result could not be confirmed. Reconnect to PririVio to check its status."
					: "Waiting for cloud confirmation. The saved stop remains in force for this session; AWS confirmation is still required.";
				return;
			}
			if (Stopped)
			{
				_state.RuntimeLicensed = false;
				// A stop consumes the trial, so a later evaluation cannot fall back into the
				// commissioning trial branch.
				_state.TrialConsumed = true;
				_state.Status = _control.Mode == "offline" ? "Deactivated" :
					(_control.Mode == "revoked" ? "Revoked" : "Stopped");
				// The message depends on the mode. For "pending", Attempts of 5 or more adds the
				// retry-limit note; for example, 4 still says a retry is scheduled. For "revoked",
				// the acknowledgement note is added only when a cloud event id was recorded.
				_state.Message = _control.Mode == "pending"
					? PendingMessage +
						(_control.Attempts >= 5
							? " Retry limit reached; operator recovery required."
							: " Retry is scheduled.")
					: _control.Mode == "offline"
					? "Offline / Deactivated. Purchased license and assignment retained. AWS discovery will determine eligibility."
					: _control.Mode == "revoked"
					? "This activation is stopped. Check PririVio for the current license assignment." +
						(string.IsNullOrEmpty(_control.CloudEventId)
							? ""
							: _control.CloudAcknowledged
							? " Cloud confirmation sent."
							: " Cloud confirmation pending.")
					: _control.Mode == "recovery_required"
					? "Local operation stopped. Saved credentials cannot authenticate the previous clear operation. The saved operation requires authenticated recovery before automatic licensing can continue."
					: _control.Mode == "conflict"
					? "Deactivation is not confirmed by PririVio. Online cloud access is required to complete it. Server acknowledgement could not be verified. The saved operation must be reconciled with AWS."
					: _control.Mode == "storage_error"
					? "Local operation stopped. Licensing storage must be recovered; server acknowledgement is not established."
					: _control.Mode == "cleanup_required"
					? "Cloud deactivation acknowledged. Local operation is stopped; credential cleanup needs storage recovery."
					: _control.Mode == "activation_requested"
					? "Activating — waiting for PririVio."
					: _control.Mode == "activation_unconfirmed"
					? "Activation outcome could not be confirmed. Check PririVio before explicitly trying again; no activation will be retried automatically."
					: "Paid licensing is stopped. Assignment is managed in PririVio.";
				return;
			}
			// A revocation without a stop leaves the message as it was and only clears the licence
			// flag.
			if (_state.Revoked)
			{
				_state.RuntimeLicensed = false;
				_state.Status = "Revoked";
				return;
			}
			// Computed once and used by both the awaiting-deactivation branch and the licensed
			// branch below.
			bool paidEligible = HasUsableCachedActivationLocked();
			if (AwaitingDeactivation)
			{
				// While a deactivation request is outstanding, licensing keeps running if the
				// cached activation is still usable.
				_state.RuntimeLicensed = paidEligible;
				_state.Status = _control.Mode == "deactivation_requested" ? "DeactivationPending" : "DeactivationUnconfirmed";
				_state.Message = PendingMessage + (paidEligible
					? " Licensed operation continues. The key has not been removed."
					: " No valid running activation is available. The key has not been removed.") +
					(_control.Mode == "deactivation_unconfirmed"
						? " The server response could not be verified; check PririVio or contact support."
						: _control.Attempts >= 5 ? " Retry limit reached; operator recovery required." : " Retry is scheduled.");
				return;
			}
			if (paidEligible)
			{
				_state.TrialConsumed = true;
				_state.RuntimeLicensed = true;
				_state.Status = _control.CloudRevocationPending ? "CloudActionPending" : "Licensed";
				_state.Message = _control.CloudRevocationPending
					? CloudPendingResultLocked().Message
					: "Your saved paid license is active. Automatic cloud polling is stopped; use the processor license button to check AWS for an existing change.";
				return;
			}
			if (IsCommissioningTrialActiveLocked())
			{
				ApplyCommissioningTrialLocked();
				return;
			}
			_state.RuntimeLicensed = false;
			// The trial is marked consumed once elapsed time reaches the limit. The save does not
			// throw, so a storage failure cannot break evaluation.
			if (!_state.TrialConsumed &&
				_state.TrialElapsedMs >= CommissioningTrialMilliseconds)
			{
				_state.TrialConsumed = true;
				TrySaveLockedNoThrow();
			}
			// Status is overwritten only when it is blank, "Unknown" or a leftover
			// "CommissioningTrial", so a more specific status from validation is kept.
			if (string.IsNullOrWhiteSpace(_state.Status) || _state.Status == "Unknown" || _state.Status == "CommissioningTrial")
				_state.Status = HasKeyLocked()
					? "AwaitingValidation"
					: "TrialExpired";
			if (string.IsNullOrWhiteSpace(_state.Message) || _state.Status == "TrialExpired")
				_state.Message = HasKeyLocked()
					? "The commissioning trial has ended. Automatic license checking continues with PririVio."
					: "The 24-hour test allowance has ended. Automatic license checks continue; assign a license in PririVio.";
		}

		/// <summary>
		/// Timer callback. Under the lock it finishes any pending local cleanup and re-evaluates.
		/// Counters are saved on every tick during the trial, but for a paid licence only once
		/// `_paidPersistRemainingMs` has run out, after which it resets to
		/// `PaidCounterPersistPeriod`. Notification and the deactivation retry run outside the
		/// lock. Exceptions are swallowed so the timer keeps firing.
		/// </summary>
		private void MonitorCallback(object ignored) { try { lock (_sync) { if (_disposed) return; EnsureStartedLocked(); if (_control.CleanupPending) FinishLocalStopLocked(); AdvanceCountersLocked(); EvaluateLocked(); if (IsCommissioningTrialActiveLocked()) { TrySaveLockedNoThrow(); } else if (HasUsableCachedActivationLocked() && _paidPersistRemainingMs <= 0) { TrySaveLockedNoThrow(); _paidPersistRemainingMs = (long)PaidCounterPersistPeriod.TotalMilliseconds; } } NotifyStateChanged(); RetryDeactivation(); } catch { } }

        /// <summary>
        /// Recovery timer callback. It does work only once the due time has passed and no other
        /// recovery round is running, and it reschedules itself from the delay the round returns.
        /// </summary>
        private void CloudEventsCallback(object ignored)
        {
            lock (_sync)
            {
                // A negative `_cloudRecoveryDue` means no recovery is scheduled.
                if (_disposed || _cloudRecoveryInProgress ||
                    _cloudRecoveryDue < 0 ||
                    GetMonotonicMilliseconds() < _cloudRecoveryDue) return;
                if (!HasPendingCloudRecoveryLocked())
                {
                    StopCloudRecoveryTimerLocked();
                    return;
                }
                // Clearing the due time and setting the in-progress flag together under the lock
                // makes overlapping timer ticks leave at the check above.
                _cloudRecoveryDue = -1;
                _cloudRecoveryInProgress = true;
            }
            int sleep = 30000;
            bool automaticHeld = false;
            try
            {
                // A non-blocking attempt, so the timer thread never waits on automatic work; when
                // it is busy the round is retried after 1 second.
                automaticHeld = Monitor.TryEnter(_automaticWork);
                if (!automaticHeld) sleep = 1000;
                else
                {
                    // Pending state is checked again after taking `_automaticWork` because
                    // automatic work may have resolved it. Returning here still runs finally,
                    // which then stops the timer.
                    lock (_sync)
                        if (!HasPendingCloudRecoveryLocked()) return;
                    sleep = ReceiveCloudEvent(true);
                }
            }
            catch { sleep = CloudEventBackoff(null); }
            finally
            {
                // `_automaticWork` is released before `_sync` is taken, so the two locks are never
                // held together here.
                if (automaticHeld) Monitor.Exit(_automaticWork);
                lock (_sync)
                {
                    _cloudRecoveryInProgress = false;
                    // Rescheduled with the round's delay: 30 seconds by default, 1 second when
                    // busy, or the backoff after an exception.
                    if (HasPendingCloudRecoveryLocked()) ScheduleCloudRecoveryLocked(sleep);
                    else StopCloudRecoveryTimerLocked();
                }
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Chooses one receive path and returns its delay. With recoveryOnly set and nothing
        /// pending, it returns 60 seconds without any network call.
        /// </summary>
        private int ReceiveCloudEvent(bool recoveryOnly = false)
        {
            RefreshHintFence();
            lock (_sync)
                if (_disposed || (recoveryOnly && !HasPendingCloudRecoveryLocked())) return 60000;
            // Hint recovery takes priority and needs `_automaticWork`. Once recovery is confirmed,
            // an immediate licence check is requested. The next delay is 60 seconds when
            // reachability is "Offline", otherwise 30.
            if (CanRecoverHint)
            {
                if (!Monitor.TryEnter(_automaticWork)) return 1000;
                try
                {
                    RecoverUnboundHint();
                    if (HintRecoveryConfirmed)
                    {
                        var checks = _licenseChecks;
                        if (checks != null) checks.RequestNow();
                    }
                }
                finally { Monitor.Exit(_automaticWork); }
                return _awsReachability == "Offline" ? 60000 : 30000;
            }
            if (HintRecoveryConfirmed && !AutomaticEnrolled) return 60000;
            // The listen path serves clients that are not enrolled or that have historical pending
            // work. Everyone else uses the automatic event path.
            if (!AutomaticEnrolled || HistoricalPending)
                return ReceiveCloudEventCore(false);
            return ReceiveAutomaticEvent(recoveryOnly);
        }

        /// <summary>
        /// One long-poll round on the events endpoint. With immediate set, wait_ms drops to 0 and
        /// the HTTP timeout to 2000 ms instead of 35000. When an operation is already outstanding,
        /// no poll is made and the round is routed to reconcile, discover or acknowledge instead.
        /// </summary>
        private int ReceiveCloudEventCore(bool immediate)
        {
            Stopwatch timer = Stopwatch.StartNew();
            JObject request;
            long revision; string activeToken;
            lock (_sync)
            {
                if (_disposed || _cloudEventsInProgress) return 60000;
                EnsureStartedLocked();
                // No new event request is made while a bounded confirmation is pending, a bounded
                // cancellation is unfinished, a revocation is pending without an event id, or an
                // event is unacknowledged. A null request routes to the follow-up call below.
                if (BoundedPending ||
                    (_control.CloudBounded && _control.Mode == "cloud_cancelled") ||
                    (!CanReceiveCloudEvent() && _control.CloudRevocationPending &&
                    string.IsNullOrEmpty(_control.CloudEventId)) ||
                    (!string.IsNullOrEmpty(_control.CloudEventId) &&
                    !_control.CloudAcknowledged)) request = null;
                else
                {
                    if (!CanReceiveCloudEvent() || !BoundIdentityMatchesCurrent()) return 60000;
                    request = JObject.FromObject(new
                    {
                    protocol_version = 1,
                    confirmation_protocol = ConfirmationProtocol,
                    request_id = Guid.NewGuid().ToString("N"),
                    wait_ms = immediate ? 0 : 25,
                    package_code = _packageCode,
                    mac_address = _fingerprint.MacAddress,
                    fingerprint_version = 1,
                    fingerprint = _fingerprint.Hash,
                    processor_serial = _fingerprint.ProcessorSerial,
                    processor_hardware_id = _fingerprint.ProcessorModel,
                    driver_version = _driverVersion,
                    license_key = _state.LicenseKey,
                    listen_token = CloudListenToken()
                    });
                }
                // The revision and listen token are captured so that responses arriving after a
                // credential change are discarded below.
                revision = _credentialRevision; activeToken = CloudListenToken();
                // Blocks overlapping rounds. The flag is cleared in finally, and the early return
                // above leaves before it is set.
                _cloudEventsInProgress = true;
            }
            try
            {
                // A bounded operation is reconciled, a pending revocation with no event id is
                // looked up, and an unacknowledged event is acknowledged.
                if (request == null) return _control.CloudBounded
                        ? ReconcileCloudConfirmation()
                        : string.IsNullOrEmpty(_control.CloudEventId)
                        ? DiscoverCloudConfirmation()
                        : AcknowledgeCloudEvent();
                HttpResult response = PostCloudRequest(request, CloudEventsPath,
                    immediate ? 2000 : 35000, revision, "events", activeToken);
                lock (_sync)
                {
                    // Stale results, from a changed revision or token, get a quick 1-second retry
                    // rather than a backoff.
                    if (_disposed || revision != _credentialRevision ||
                        !CanReceiveCloudEvent() || activeToken != CloudListenToken())
                        return 1000;
                    // 204 means no event arrived in the window. Rounds are spaced about 26 seconds
                    // apart: a poll taking 20000 ms waits 6000, and one taking 30000 waits
                    // max(1000, -4000) = 1000.
                    if (response.StatusCode == 204)
                    {
                        _cloudEventFailures = 0;
                        return (int)Math.Max(1000L,
                            26000L - timer.ElapsedMilliseconds);
                    }
                }
                JObject payload = null;
                // An unparsable body leaves payload null, which fails every check below.
                try { payload = JObject.Parse(response.Body); } catch { }
                // A 200 carrying a confirmation object and echoing our request_id starts a bounded
                // confirmation, which is reconciled at once.
                if (response.StatusCode == 200 && payload != null &&
                    JsonBool(payload, "ok", true) &&
                    payload["confirmation"] is JObject &&
                    JsonText(payload, "request_id", (string)request["request_id"]))
                {
                    lock (_sync)
                    {
                        if (_disposed || revision != _credentialRevision ||
                            !BoundIdentityMatchesCurrent() ||
                            !BindConfirmationLocked((JObject)payload["confirmation"]))
                            return CloudEventBackoff(response);
                    }
                    return ReconcileCloudConfirmation();
                }
                // Otherwise the body must be a valid event. Once any sequence has been seen, it
                // must also carry the matching confirmation protocol.
                if (response.StatusCode != 200 || !ValidCloudEvent(payload, request) ||
                    (_control.CloudSequenceSeen > 0 &&
                    !JsonText(payload, "confirmation_protocol", ConfirmationProtocol)))
                    return CloudEventBackoff(response);
                lock (_sync)
                {
                    if (_disposed || revision != _credentialRevision ||
                        !CanReceiveCloudEvent() || activeToken != CloudListenToken() ||
                        !BoundIdentityMatchesCurrent()) return 1000;
                    // Events with a confirmation protocol are bound as bounded operations and
                    // stopped provisionally while budget remains. Events without one are applied
                    // as an immediate revocation.
                    if (payload["confirmation_protocol"] != null)
                    {
                        if (!JsonText(payload, "confirmation_protocol", ConfirmationProtocol) || !BindConfirmationLocked(payload))
                            return CloudEventBackoff(response);
                        if (ConfirmationRemainingLocked() > 0 && !ProvisionalCloudStopLocked())
                            return 1000;
                    }
                    else
                    {
                        // Immediate revocation records the event id, the ack token (protected for
                        // its purpose and this MAC) and this device's identity, clears the
                        // receipt, then persists both the control record and the state.
                        BeginStopLocked("revoked");
                        _control.CloudEventId = (string)payload["event_id"];
                        _control.CloudAckProtected = ProtectV3((string)payload["ack_token"], "cloud-event-ack", _fingerprint.MacAddress);
                        _control.CloudEventMac = _fingerprint.MacAddress;
                        _control.CloudEventFingerprint = _fingerprint.Hash;
                        _state.Revoked = true; _state.RevokedUtc = DateTime.UtcNow;
                        _state.EntitlementStatus = "unknown";
                        _state.ActivationStatus = "revoked"; ClearReceiptLocked();
                        bool cacheSaved = PersistControlLocked();
                        string cacheProblem;
                        bool stopSaved = TrySaveLocked(out cacheProblem);
                        EvaluateLocked();
                        // If either save failed, the round backs off, and listeners are notified
                        // only after the lock is released.
                        if (!cacheSaved || !stopSaved)
                        {
                            NotifyAfterUnlock();
                            return CloudEventBackoff(null);
                        }
                    }
                }
                // Bounded operations continue to reconciliation. A legacy revocation is traced and
                // then acknowledged to the server.
                if (_control.CloudBounded)
                {
                    NotifyStateChanged();
                    return ReconcileCloudConfirmation();
                }
                NotifyStateChanged();
                Trace(OperationResult.Ok("Cloud revocation applied."),
                    (string)payload["event_id"], "cloud_revoke", true, 200,
                    "runtime_permission_disabled");
                return AcknowledgeCloudEvent();
            }
            catch
            {
                // On an exception during a bounded operation, the retry is 1 second while budget
                // remains, otherwise 30 seconds. Any other case falls through to the backoff after
                // finally.
                lock (_sync)
                    if (BoundedPending)
                        return ConfirmationRemainingLocked() > 0
                            ? 1000 : 30000;
            }
            finally
            {
                lock (_sync)
                    _cloudEventsInProgress = false;
            }
            return CloudEventBackoff(null);
        }

        /// <summary>
        /// Monotonic countdown: each call subtracts the time since the previous call, clamped at
        /// zero. A zero tick only records the time. For example, 8000 remaining, tick 1000 and now
        /// 4500 gives 4500. A backward step counts as zero.
        /// </summary>
        private long ConfirmationRemainingLocked()
        {
            long now = GetMonotonicMilliseconds();
            if (_confirmationTickMs != 0)
                _confirmationRemainingMs = Math.Max(0,
                    _confirmationRemainingMs -
                    Math.Max(0, now - _confirmationTickMs));
            _confirmationTickMs = now;
            return _confirmationRemainingMs;
        }

        /// <summary>
        /// Maps the bounded outcome and acknowledgement to a display state. "RecoveryRequired"
        /// means a cancellation whose completion is not yet persisted. Calling this also advances
        /// the confirmation countdown.
        /// </summary>
        private string ConfirmationStateLocked()
        {
            if (_control.CloudBounded &&
                _control.CloudOutcome == "cancelled")
                return _control.Mode == "cloud_cancelled"
                    ? "RecoveryRequired" : "Cancelled";
            if (_control.CloudBounded &&
                _control.CloudOutcome == "confirmed")
                return _control.CloudAcknowledged
                    ? "Confirmed" : "CompletionRecoveryRequired";
            if (_control.CloudRevocationPending ||
                (!string.IsNullOrEmpty(_control.CloudEventId) &&
                !_control.CloudAcknowledged))
                return ConfirmationRemainingLocked() <= 0
                    ? "TimedOut" : "Pending";
            return "None";
        }

        /// <summary>
        /// A payload matches only if its protocol versions, package code, MAC and processor
        /// fingerprint all equal this device's values. Null never matches.
        /// </summary>
        private bool ConfirmationIdentity(JObject j)
        {
            return j != null && JsonInt(j, "protocol_version", 1) &&
                JsonText(j, "confirmation_protocol", ConfirmationProtocol) &&
                JsonText(j, "package_code", _packageCode) &&
                JsonText(j, "mac_address", _fingerprint.MacAddress) &&
                JsonInt(j, "fingerprint_version", 1) &&
                JsonText(j, "processor_fingerprint", _fingerprint.Hash);
        }

		/// <summary>
		/// Validates a server confirmation and, when accepted, replaces the control record with a
		/// new bounded pending operation, then persists it. The return value is true only when both
		/// control and state are saved.
		/// </summary>
		private bool BindConfirmationLocked(JObject j)
        {
            Guid eventId;
            // Requires a 32-hex "N" GUID event_id, a positive integer operation_sequence,
            // remaining_ms from 0 to 10000, and an operation_token of 32 to 256 characters.
            if (!BoundIdentityMatchesCurrent() ||
                !ConfirmationIdentity(j) ||
                j["event_id"] == null || j["event_id"].Type != JTokenType.String ||
                !Guid.TryParseExact((string)j["event_id"], "N", out eventId) ||
                j["operation_sequence"] == null || j["operation_sequence"].Type != JTokenType.Integer ||
                (long)j["operation_sequence"] <= 0 ||
                j["remaining_ms"] == null || j["remaining_ms"].Type != JTokenType.Integer ||
                (long)j["remaining_ms"] < 0 || (long)j["remaining_ms"] > 10000 ||
                j["operation_token"] == null || j["operation_token"].Type != JTokenType.String ||
                ((string)j["operation_token"]).Length < 32 ||
                ((string)j["operation_token"]).Length > 256) return false;
			long sequence = (long)j["operation_sequence"];
			// A repeat of the already bound event is accepted only while it is still pending with
			// the same sequence, and no new record is built.
			if (_control.CloudBounded &&
				_control.CloudEventId == (string)j["event_id"])
				return BoundedPending && sequence == _control.CloudSequence;
			// Sequences must rise strictly: with 7 seen, sequence 7 is rejected. No new binding
			// starts while another bounded or unacknowledged event is outstanding.
			if (sequence <= _control.CloudSequenceSeen || BoundedPending ||
				(!string.IsNullOrEmpty(_control.CloudEventId) &&
				!_control.CloudAcknowledged)) return false;
			AdvanceCountersLocked();
			// Records "active" as the prior mode when running licensed, and allows resuming only
			// in that case, so a later cancellation knows what to restore.
			bool active = !Stopped && HasUsableCachedActivationLocked();
			string priorMode = active ? "active" : _control.Mode;
			long priorRevision = _state.OperationGeneration;
			// Bumping the revision makes every in-flight request that captured the old value
			// discard its response.
			_credentialRevision++;
			// Only the listen protection carries over from the old record; all other fields start
			// fresh for this operation.
			_control = new ControlRecord
			{
				Generation = _credentialRevision,
				RequestReceiptGeneration = priorRevision,
				Mode = priorMode,
				CloudPriorMode = priorMode,
				CloudResumeAllowed = active,
				CloudReceiptHash = Hash(_state.ActivationToken ?? ""),
				CloudBounded = true,
				CloudOutcome = "pending",
				CloudSequence = sequence,
				CloudSequenceSeen = sequence,
				CloudListenProtected = _control.CloudListenProtected,
				CloudEventId = (string)j["event_id"],
				CloudEventMac = _fingerprint.MacAddress,
				CloudEventFingerprint = _fingerprint.Hash,
				CloudRevocationPending = true,
				CloudStatusProtected = ProtectV3((string)j["operation_token"],
					"cloud-confirmation", _fingerprint.MacAddress)
			};
			_state.OperationGeneration = _credentialRevision;
			_deactivationInProgress = false;
			// The budget starts from the server's remaining_ms, counted from now. Validation is
			// pushed to long.MaxValue so it does not run while the operation is pending.
			_confirmationRemainingMs = (long)j["remaining_ms"];
			_confirmationTickMs = GetMonotonicMilliseconds();
			_validationRemainingMs = long.MaxValue;
			string ignored;
			return PersistControlLocked() && TrySaveLocked(out ignored);
		}

        /// <summary>
        /// Disables the runtime locally while a confirmation is pending. It refuses once the budget
        /// has run out or storage is in error, and returns true only after both stores are saved
        /// and state is re-evaluated.
        /// </summary>
        private bool ProvisionalCloudStopLocked()
        {
			if (!BoundedPending || !BoundIdentityMatchesCurrent() ||
				ConfirmationRemainingLocked() <= 0 ||
				 _control.Mode == "storage_error") return false;
			_control.Mode = "cloud_provisional";
			_state.TrialConsumed = true;
			_state.RuntimeLicensed = false;
			string ignored;
			if (!PersistControlLocked() || !TrySaveLocked(out ignored)) return false;
			EvaluateLocked();
			return true;
        }

        /// <summary>
        /// Completes a cancelled outcome. State is saved first, then the mode becomes
        /// "activation_required" and is marked acknowledged. If the control save fails, memory
        /// rolls back to "cloud_cancelled" so the next reconcile retries.
        /// </summary>
        private bool FinishCloudCancellationLocked()
        {
			if (_control.CloudOutcome != "cancelled" || !BoundIdentityMatchesCurrent())
			    return false;
			AdvanceCountersLocked();
			_state.OperationGeneration = _control.Generation;
			string ignored;
			if (!TrySaveLocked(out ignored)) { _control.Mode = "cloud_cancelled"; return false; }
			_control.Mode = "activation_required";
			_control.CloudRevocationPending = false;
			_control.CloudAcknowledged = true;
			if (!PersistControlLocked())
			{
				_control.Mode = "cloud_cancelled";
				_control.CloudRevocationPending = true;
				_control.CloudAcknowledged = false;
				return false;
			}
			_validationRemainingMs = long.MaxValue;
			return true;
        }
        /// <summary>
        /// Applies a confirmed revocation. The trial is consumed only if it was not active, so an
        /// active trial keeps running. The acknowledgement flags flip only after state is saved,
        /// and roll back if the control save fails so that reconciliation repeats the completion.
        /// </summary>
        private bool FinishCloudCompletionLocked()
        {
            bool trialWasActive = IsCommissioningTrialActiveLocked();
            _control.Mode = "revoked";
            _control.CloudRevocationPending = true;
            _control.CloudAcknowledged = false;
			_state.OperationGeneration = _control.Generation;
			_state.Revoked = true;
			_state.RevokedUtc = DateTime.UtcNow;
			_state.TrialConsumed = !trialWasActive;
			_state.EntitlementStatus = "unknown";
			_state.ActivationStatus = "revoked";
			ClearReceiptLocked();
			_state.RuntimeLicensed = false;
			string problem;
			if (!TrySaveLocked(out problem) || !TrySaveLocked(out problem))
				return false;
			_control.CloudRevocationPending = false;
			_control.CloudAcknowledged = true;
			if (PersistControlLocked()) return true;
			_control.CloudRevocationPending = true;
			_control.CloudAcknowledged = false;
			return false;
        }

        /// <summary>
        /// Asks the status endpoint, with a 2-second timeout, for the confirmation tied to this key
        /// when no event id is known. A successful bind moves straight on to reconciliation; every
        /// failure waits 30 seconds.
        /// </summary>
        private int DiscoverCloudConfirmation()
        {
            JObject request;
            long revision;
            lock (_sync)
            {
                if (!HasKeyLocked() || !BoundIdentityMatchesCurrent()) return 30000;
                revision = _credentialRevision;
                request = JObject.FromObject(new
                {
                    protocol_version = 1,
                    confirmation_protocol = ConfirmationProtocol,
                    request_id = Guid.NewGuid().ToString("N"),
                    action = "discover",
                    package_code = _packageCode,
                    mac_address = _fingerprint.MacAddress,
                    fingerprint_version = 1,
                    fingerprint = _fingerprint.Hash,
                    license_key = _state.LicenseKey
                });
            }
            HttpResult response = PostCloudRequest(request, CloudStatusPath,
                2000, revision, "discover", null);
            JObject payload = null;
            try { payload = JObject.Parse(response.Body); } catch { }
            lock (_sync)
            {
                // For a current revision, a 401 or 404 records a recovery problem for display. It
                // is cleared again after a successful bind.
                if (!_disposed && revision == _credentialRevision)
                    if (response.StatusCode == 401 ||
                        response.StatusCode == 404)
                        _cloudRecoveryProblem =
                            "PririVio could not authenticate a matching saved operation. The previous request remains unresolved; contact support to reconcile the processor and cloud records. No cancellation or reset has been assumed.";
                if (_disposed || revision != _credentialRevision ||
                    response.StatusCode != 200 || payload == null ||
                    !JsonBool(payload, "ok", true) ||
                    !JsonText(payload, "request_id", (string)request["request_id"]) ||
                    !(payload["confirmation"] is JObject) ||
                    !BindConfirmationLocked((JObject)payload["confirmation"]))
                    return 30000;
                _cloudRecoveryProblem = null;
            }
            return ReconcileCloudConfirmation();
        }

        /// <summary>
        /// One status or acknowledgement round for the bounded operation. Outcomes that are already
        /// recorded but unfinished are completed first, without a network call.
        /// </summary>
        private int ReconcileCloudConfirmation()
        {
            JObject request;
            long revision; bool provisional; int wait;
            lock (_sync)
            {
                if (_disposed || !BoundIdentityMatchesCurrent()) return 30000;
				if (_control.CloudOutcome == "confirmed" &&
					!_control.CloudAcknowledged)
				{
					FinishCloudCompletionLocked(); EvaluateLocked(); NotifyAfterUnlock();
					return 30000;
				}
                if (_control.CloudOutcome == "cancelled" &&
                    _control.Mode == "cloud_cancelled")
                {
                    FinishCloudCancellationLocked(); EvaluateLocked(); NotifyAfterUnlock(); return 30000;
                }
                // Only pending operations bound to the current MAC and fingerprint are polled.
                if (!BoundedPending || _control.CloudEventMac != _fingerprint.MacAddress ||
                    _control.CloudEventFingerprint != _fingerprint.Hash) return 30000;
                long remaining = ConfirmationRemainingLocked();
                // In the provisional case (local stop saved, budget left, no active trial), an ack
                // is sent; otherwise a status query. The wait is the remaining budget clamped to
                // 1–2000 ms: 700 gives 700, 5000 gives 2000.
                provisional = _control.Mode == "cloud_provisional" && remaining > 0 &&
                    !IsCommissioningTrialActiveLocked();
                string saveProblem;
                // The stop is saved again before stop_persisted is claimed to the server.
                if (provisional && (!PersistControlLocked() || !TrySaveLocked(out saveProblem)))
                    return 1000;
                revision = _credentialRevision;
                wait = provisional ? (int)Math.Max(1, Math.Min(2000, remaining)) : 2000;
                request = JObject.FromObject(new
                {
                    protocol_version = 1,
                    confirmation_protocol = ConfirmationProtocol,
                    request_id = Guid.NewGuid().ToString("N"),
                    action = provisional ? "ack" : "status",
                    event_id = _control.CloudEventId,
                    operation_sequence = _control.CloudSequence,
                    operation_token = UnprotectV3(_control.CloudStatusProtected,
                        "cloud-confirmation", _fingerprint.MacAddress),
                    package_code = _packageCode,
                    mac_address = _fingerprint.MacAddress,
                    fingerprint_version = 1,
                    fingerprint = _fingerprint.Hash
                });
                if (provisional)
                {
                    request["runtime_allowed"] = false;
                    request["stop_persisted"] = true;
                    request["result"] = "revoked";
                }
            }
            if (provisional)
            {
                // Listeners are notified so the runtime applies the restriction. The ack is sent
                // only once `RuntimeRestrictionConfirmed` reports it.
                NotifyStateChanged();
                if (!RuntimeRestrictionConfirmed()) return 30000;
            }
            HttpResult response = PostCloudRequest(request,
                provisional ? CloudAckPath : CloudStatusPath, wait, revision,
                provisional ? "ack" : "status", null);
            JObject payload = null; try { payload = JObject.Parse(response.Body); } catch { }
            lock (_sync)
            {
                if (!_disposed && revision == _credentialRevision)
                    if (response.StatusCode == 401 ||
                        response.StatusCode == 404)
                        _cloudRecoveryProblem =
                            "PririVio could not authenticate a matching saved operation. The previous request remains unresolved; contact support to reconcile the processor and cloud records. No cancellation or reset has been assumed.";
                // Any stale or mismatched response retries in 1 second while budget remains,
                // otherwise in 30.
                if (_disposed || revision != _credentialRevision ||
                    !BoundedPending || !BoundIdentityMatchesCurrent() ||
                    response.StatusCode != 200 ||
                    !ConfirmationIdentity(payload) || !JsonBool(payload, "ok", true) ||
                    !JsonText(payload, "request_id", (string)request["request_id"]) ||
                    !JsonText(payload, "event_id", _control.CloudEventId) ||
                    payload["operation_sequence"] == null ||
                    payload["operation_sequence"].Type != JTokenType.Integer ||
                    (long)payload["operation_sequence"] != _control.CloudSequence)
                    return ConfirmationRemainingLocked() > 0 ? 1000 : 30000;
                _state.ConnectivityStatus = "Online";
                _cloudRecoveryProblem = null;
                // A cancellation counts only if the server also reports the activation unchanged.
                // The outcome is saved before completing, and reverts to "pending" with a 1-second
                // retry if saving fails.
                if (JsonText(payload, "status", "cancelled"))
                {
                    if (!JsonBool(payload, "activation_unchanged", true))
                        return 30000;
                    _control.CloudOutcome = "cancelled";
                    _control.Mode = "cloud_cancelled";
                    if (!PersistControlLocked())
                    {
                        _control.CloudOutcome = "pending";
                        return 1000;
                    }
                    FinishCloudCancellationLocked();
                }
                else if (JsonText(payload, "status", "confirmed"))
                {
                    _control.CloudOutcome = "confirmed";
                    _control.Mode = "revoked";
                    if (!PersistControlLocked())
                    {
                        _control.CloudOutcome = "pending";
                        return 1000;
                    }
                    FinishCloudCompletionLocked();
                }
                else if (JsonText(payload, "status", "pending"))
                {
                    if (payload["remaining_ms"] == null ||
                        payload["remaining_ms"].Type != JTokenType.Integer ||
                        (long)payload["remaining_ms"] < 0 ||
                        (long)payload["remaining_ms"] > 10000)
                        return 30000;
                    // The budget can only shrink: it takes the smaller of the local and server
                    // values.
                    _confirmationRemainingMs = Math.Min(
                        ConfirmationRemainingLocked(),
                        (long)payload["remaining_ms"]);
                    // A pending reply may carry an event. It must match the listen token,
                    // protocol, event id and sequence before the provisional stop is applied.
                    var evented = payload["event"] as JObject;
                    if (evented != null && ConfirmationRemainingLocked() > 0)
                    {
                        var eventRequest = JObject.FromObject(new
                        {
                            request_id = (string)request["request_id"],
                            mac_address = _fingerprint.MacAddress,
                            fingerprint = _fingerprint.Hash,
                            listen_token = CloudListenToken()
                        });
                        if (!string.IsNullOrEmpty(CloudListenToken()) &&
                            ValidCloudEvent(evented, eventRequest) &&
                            JsonText(evented, "confirmation_protocol", ConfirmationProtocol) &&
                            JsonText(evented, "event_id", _control.CloudEventId) &&
                            evented["operation_sequence"] != null &&
                            evented["operation_sequence"].Type == JTokenType.Integer &&
                            (long)evented["operation_sequence"] == _control.CloudSequence)
                            ProvisionalCloudStopLocked();
                    }
                    EvaluateLocked(); NotifyAfterUnlock();
                    return ConfirmationRemainingLocked() > 0 ? 1000 : 30000;
                }
                else return 30000;
                // After a cancelled or confirmed outcome, state is re-evaluated and the next round
                // follows in 1 second.
                EvaluateLocked();
                NotifyAfterUnlock();
                return 1000;
            }
        }

    }
}
