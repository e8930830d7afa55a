/*
 * Runs the processor side of a cloud control channel that delivers license activation commands and
 * revocation stops. ReceiveAutomaticEvent polls for events and dispatches stops to
 * RememberAutomaticStop and RecoverAutomaticStopRecord, commands to RememberAutomaticCommand and
 * RecoverAutomaticCommand, and bare confirmation locators to RecoverCancellationObservation.
 * Shared state lives in the _automatic JObject (cursor, grant, receipt_confirmation,
 * cancellation_observations) and is touched only under _sync. Each exchange builds its request
 * under the lock, posts outside it, then re-takes the lock to validate the reply. A record is
 * saved before it is acknowledged, and an in-memory change is rolled back when SaveAutomaticLocked
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.CompilerServices;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        /// <summary>
        /// True only when all seven binding keys are present in both objects and deep-equal; a key
        /// missing from either side gives false.
        /// </summary>
        private static bool CommandBinding(JObject a, JObject b) { return new[] { "command_id", "authorization_revision", "assignment_revision", "enrollment_id", "enrollment_generation", "authorization_origin", "policy_revision" }.All(k => a[k] != null && b[k] != null && JToken.DeepEquals(a[k], b[k])); }
        /// <summary>
        /// Checks that a receipt belongs to this request and command: the request_id is echoed,
        /// client_operation_id equals the command's command_id, local_generation equals the stored
        /// one, and the activation generation is positive.
        /// </summary>
        private bool ReceiptBinding(JObject r, JObject request) { return SameIdentity(r) && JsonBool(r, "ok", true) && JsonText(r, "request_id", (string)request["request_id"]) && JsonText(r, "completion_protocol", "receipt-v1") && JToken.DeepEquals(r["client_operation_id"], AutomaticCommand["command_id"]) && JToken.DeepEquals(r["local_generation"], _automatic["local_generation"]) && Positive(r["activation_generation"]) && JsonBool(r, "current_generation_matches", true); }

        /// <summary>
        /// Two-phase exchange: with no saved grant it sends "begin" and stores the returned receipt
        /// as the grant; with a grant it sends "ack" and stores the confirmed reply as
        /// receipt_confirmation, after which the command is finished.
        /// </summary>
        private void RecoverAutomaticCommand()
        {
            JObject request;
            JObject reply;
            lock (_sync)
            {
                // A pending stop or a storage error blocks command work, and an existing
                // receipt_confirmation means there is nothing left to do.
                if (AutomaticCommand == null || _automaticStorageError || PendingAutomaticStop != null || _automatic["receipt_confirmation"] != null) return;
                request = ControlRequest(AutomaticGrant == null ? "begin" : "ack");
                if (AutomaticGrant == null) request["confirmation_protocol"] = BoundedStopProtocol;
                // Fields are deep-cloned so later edits to the request cannot alias the stored
                // command.
                foreach (var key in new[] { "command_id", "command_token", "authorization_revision", "assignment_revision", "completion_protocol" }) request[key] = AutomaticCommand[key].DeepClone();
                request["request_id"] = _automatic["command_request_id"].DeepClone();
                request["local_generation"] = _automatic["local_generation"].DeepClone();
                // The ack also carries the saved grant's operation token and activation
                // generation, and sends receipt_persisted as true.
                if (AutomaticGrant != null) { request["operation_token"] = AutomaticGrant["operation_token"].DeepClone(); request["activation_generation"] = AutomaticGrant["activation_generation"].DeepClone(); request["receipt_persisted"] = true; }
            }
            reply = AutomaticPost(request, "/api/license/processor-command", 10000);
            var ok = false;
            lock (_sync)
            {
                var receipt = reply == null ? null : reply["receipt"] as JObject;
                // Any failed identity, binding or receipt check leaves state untouched apart from
                // a trace.
                if (reply == null || !ReplyIdentity(reply, request, true) || !CommandBinding(reply, AutomaticCommand) || !JsonText(reply, "completion_protocol", "receipt-v1") || !JsonText(reply, "event_type", "license_activate") || !JsonBool(reply, "current_assignment_matches", true) || receipt == null || !ReceiptBinding(receipt, request)) { LicenseTrace("receipt_reply_unconfirmed", null, request, null, true); return; }
                // Contact time is refreshed once the reply authenticates, even if the phase checks
                // below then reject it.
                _authenticatedContact = DateTime.UtcNow;
                if (AutomaticGrant == null)
                {
                    // The receipt is rejected when a saved stop's generation is at or above the
                    // receipt's: a stop at generation 5 blocks receipts for 4 or 5 but not 6.
                    if (!Capability(receipt["operation_token"]) || !Capability(receipt["activation_token"]) ||
                        !JsonText(receipt, "activation_status", "active") ||
                        !JsonText(receipt, "entitlement_status", "active") ||
                        !(JsonText(receipt, "status", "online") || JsonText(receipt, "status", "receipt_confirmed")) ||
                        !JsonBool(receipt, "revoked", false) ||
                        AutomaticStops.OfType<JObject>().Any(x => (long)x["event"]["activation_generation"] >= (long)receipt["activation_generation"])) return;
                    _automatic["grant"] = receipt.DeepClone();
                    // The grant keeps no license_key when it came from the legacy whitelist or the
                    // key is not in canonical display form.
                    if (JsonText(receipt, "entitlement_source", "legacy_whitelist") || !CanonicalDisplayKey(receipt["license_key"])) AutomaticGrant.Remove("license_key");
                    // ok becomes true only on a successful save in the begin phase, which triggers
                    // the immediate ack at the end of the method.
                    ok = SaveAutomaticLocked();
                    if (ok) LicenseTrace("receipt_saved_before_ack", null, receipt, null, false);
                }
                else if (JsonText(reply, "status", "confirmed") && JsonText(receipt, "status", "receipt_confirmed") && JsonText(receipt, "processor_confirmation", "receipt_confirmed") && JToken.DeepEquals(receipt["activation_generation"], AutomaticGrant["activation_generation"]))
                {
                    // Ack phase: accepted only when the reply is confirmed, the receipt reports
                    // receipt_confirmed twice, and its generation equals the grant's; license_key
                    // is dropped from the stored copy.
                    _automatic["receipt_confirmation"] = reply.DeepClone();
                    ((JObject)_automatic["receipt_confirmation"]["receipt"]).Remove("license_key");
                    // On a failed save the confirmation is removed, so the next pass sends the ack
                    // again.
                    if (SaveAutomaticLocked()) { _licenseCheckStatus = "LicenseConfirmed"; EvaluateLocked(); LicenseTrace("receipt_confirmation_saved", null, receipt, null, false); }
                    else { _automatic.Remove("receipt_confirmation"); }
                }
            }
            // The recursive call finds the grant and sends the ack; that pass never sets ok, so
            // recursion stops at one level.
            if (ok) RecoverAutomaticCommand();
            // Early returns inside the locks skip this notification.
            NotifyStateChanged();
        }
        /// <summary>
        /// Accepts a Date token holding a DateTime or DateTimeOffset, or a string that
        /// DateTimeOffset.TryParse reads with invariant culture; null and other token types give
        /// false.
        /// </summary>
        private static bool ValidCloudTimestamp(JToken token)
        {
            if (token == null)
                return false;
            if (token.Type == JTokenType.Date)
            {
                var value = ((JValue)token).Value;
                return value is DateTime || value is DateTimeOffset;
            }
            DateTimeOffset ignored;
            return token.Type == JTokenType.String &&
                DateTimeOffset.TryParse((string)token,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out ignored);
        }

        /// <summary>
        /// A cancellation is valid only for a stop using the bounded protocol and only when every
        /// stop field is present in the event and echoed unchanged. The two match flags must be
        /// booleans, but either value is accepted.
        /// </summary>
        private bool ValidAutomaticCancellation(JObject stop, JObject reply)
        {
            var ev = stop?["event"] as JObject;
            if (ev == null || reply == null || !JsonText(ev, "confirmation_protocol", BoundedStopProtocol)) return false;
            return ReplyIdentity(reply, new JObject { ["request_id"] = stop["request_id"] }, true) &&
                StopFields.All(k => ev[k] != null && JToken.DeepEquals(reply[k], ev[k])) &&
                JsonText(reply, "status", "cancelled") && JsonText(reply, "cancellation_contract", CancellationContract) && JsonBool(reply, "activation_unchanged", true) &&
                reply["current_generation_matches"] != null && reply["current_generation_matches"].Type == JTokenType.Boolean &&
                reply["current_assignment_matches"] != null && reply["current_assignment_matches"].Type == JTokenType.Boolean &&
                reply["cancelled_at"] != null && (reply["cancelled_at"].Type == JTokenType.String || reply["cancelled_at"].Type == JTokenType.Date) &&
                ValidCloudTimestamp(reply["cancelled_at"]);
        }

        /// <summary>
        /// The persistent protocol requires remaining_ms to be present and explicitly null. The
        /// bounded one requires an integer from 0 to ConfirmationTimeoutSeconds*2000; a timeout of
        /// 30 would allow up to 60000. Any other protocol fails.
        /// </summary>
        private static bool StopDeadlineValid(JObject ev)
        {
            if (JsonText(ev, "confirmation_protocol", PersistentProtocol))
                return ev["remaining_ms"] != null && ev["remaining_ms"].Type == JTokenType.Null;
            return JsonText(ev, "confirmation_protocol", BoundedStopProtocol) && ev["remaining_ms"] != null && ev["remaining_ms"].Type == JTokenType.Integer && (long)ev["remaining_ms"] >= 0 && (long)ev["remaining_ms"] <= ConfirmationTimeoutSeconds * 2000;
        }

        /// <summary>
        /// Validates a revocation event and records it as a stop before any acknowledgement.
        /// Returns true when the stop is newly saved, or when the same event_id is already saved
        /// with identical stop fields, so redelivery stays idempotent.
        /// </summary>
        private bool RememberAutomaticStop(JObject ev, JObject request)
        {
            lock (_sync)
            {
                // Shape checks come first; operation_kind must be one of four values and every
                // stop field must be present.
                if (!ReplyIdentity(ev, request, true) || !JsonText(ev, "event_type", "license_revoked") || !JsonInt(ev, "protocol_version", 1) || !StopDeadlineValid(ev) || !JsonText(ev, "stop_proof_contract", StopProofContract) || !HexId(ev["affected_session_id"]) || !HexId(ev["event_id"]) || !Positive(ev["operation_sequence"]) || !Positive(ev["activation_generation"]) || !Capability(ev["operation_token"]) || StopFields.Any(k => ev[k] == null) || !new[] { "deactivate", "release", "revoke", "delete" }.Contains((string)ev["operation_kind"])) return false;
                var saved = AutomaticStops.OfType<JObject>().FirstOrDefault(x => JToken.DeepEquals(x["event"]["event_id"], ev["event_id"]));
                if (saved != null) return StopFields.All(k => JToken.DeepEquals(saved["event"][k], ev[k]));
                // Only one stop may be pending, and its sequence must pass the cursor: with cursor
                // 7, sequence 7 is rejected and 8 accepted.
                if (PendingAutomaticStop != null || (long)ev["operation_sequence"] <= (long)_automatic["cursor"]) return false;
                // The event must carry the hash of the active activation token, taken from the
                // grant when there is one and from _state otherwise.
                var activationToken = AutomaticGrant == null ? _state.ActivationToken : (string)AutomaticGrant["activation_token"];
                if (string.IsNullOrEmpty(activationToken) || !JsonText(ev, "activation_token_hash", Hash(activationToken)) || (AutomaticGrant != null && (!JToken.DeepEquals(ev["activation_generation"], AutomaticGrant["activation_generation"]) || !JToken.DeepEquals(ev["assignment_revision"], AutomaticCommand["assignment_revision"]))))
                { _cloudRecoveryProblem = "A saved stop cannot be matched to this grant. Historical recovery is required; no acknowledgement was sent."; return false; }
                // Records the driver session in effect when the stop was applied.
                _automatic["stopped_session"] = _driverSession;
                // This proof travels later as stop_proof in the ack and must match the
                // confirmed_stop_proof the cloud returns.
                var proof = new JObject { ["contract"] = StopProofContract, ["affected_session_id"] = ev["affected_session_id"].DeepClone(), ["activation_generation"] = ev["activation_generation"].DeepClone(), ["runtime_allowed"] = false, ["stop_persisted"] = true };
                // Each stop gets a random 32-hex request id, reused by every later ack or status
                // query for it.
                AutomaticStops.Add(new JObject { ["event"] = ev.DeepClone(), ["proof"] = proof, ["request_id"] = Guid.NewGuid().ToString("N"), ["applied_session"] = _driverSession });
                // Runtime is switched off and the trial marked consumed before saving; a failed
                // save returns false, so no ack follows.
                _state.RuntimeLicensed = false;
                _state.TrialConsumed = true;
                if (!SaveAutomaticLocked()) return false;
                EvaluateLocked();
                LicenseTrace("stop_saved_before_ack", null, ev, null, false);
                return true;
            }
        }
        /// <summary>
        /// Acknowledges the pending stop rather than a given saved one.
        /// </summary>
        private void RecoverAutomaticStop() { RecoverAutomaticStopRecord(null, false); }
        /// <summary>
        /// Handles a poll reply that only locates a stop not held locally. It rebuilds the stop,
        /// asks the cloud for its status and, if it was cancelled, records the observation and
        /// advances the cursor without applying any local stop.
        /// </summary>
        private void RecoverCancellationObservation(JObject wrapper, JObject poll)
        {
            JObject syntheticStop;
            JObject request;
            lock (_sync)
            {
                var locator = wrapper["confirmation"] as JObject;
                // The wrapper must succeed, echo the poll's request_id and carry a confirmation
                // object.
                if (!JsonBool(wrapper, "ok", true) || !JsonText(wrapper, "request_id", (string)poll["request_id"]) || locator == null) return;
                // The locator is reshaped into a reply with ok and the poll's request_id so
                // ReplyIdentity can check it against the poll.
                var reply = Copy(locator);
                reply["ok"] = true;
                reply["request_id"] = poll["request_id"].DeepClone();
                // Same checks as for a delivered stop, but only the bounded protocol is allowed,
                // and events at or below the cursor or already saved are ignored.
                if (!ReplyIdentity(reply, poll, true) || !JsonText(locator, "confirmation_protocol", BoundedStopProtocol) || !JsonInt(locator, "protocol_version", 1) || !JsonText(locator, "stop_proof_contract", StopProofContract) || !HexId(locator["event_id"]) || !HexId(locator["affected_session_id"]) || !Positive(locator["operation_sequence"]) || !Positive(locator["activation_generation"]) || !Capability(locator["operation_token"]) || StopFields.Any(k => locator[k] == null) || !new[] { "deactivate", "release", "revoke", "delete" }.Contains((string)locator["operation_kind"]) || (long)locator["operation_sequence"] <= (long)_automatic["cursor"] || AutomaticStops.OfType<JObject>().Any(x => JToken.DeepEquals(x["event"]["event_id"], locator["event_id"]))) return;
                // The id is derived from the enrollment and event ids, so repeated observations of
                // one event reuse the same request id; it needs a Hash result of at least 32
                // characters.
                var observationRequestId = Hash("cancel-observation-v4|" + (string)_automatic["enrollment_id"] + "|" + (string)locator["event_id"]).Substring(0, 32);
                syntheticStop = new JObject { ["event"] = locator.DeepClone(), ["request_id"] = observationRequestId };
                request = new JObject();
                foreach (var key in StopFields) request[key] = locator[key].DeepClone();
                request["operation_token"] = locator["operation_token"].DeepClone();
                request["request_id"] = observationRequestId;
            }
            // The request is local by now, so it is finished outside the lock.
            request["action"] = "status";
            LicenseTrace("cancellation_observation_status_attempt", null, request, null, false);
            var observedReply = AutomaticPost(request, CloudStatusPath, 10000);
            lock (_sync)
            {
                if (!ValidAutomaticCancellation(syntheticStop, observedReply))
                {
                    // A confirmed reply means the stop was applied elsewhere, which this path
                    // cannot reconcile.
                    if (observedReply != null && JsonText(observedReply, "status", "confirmed")) _cloudRecoveryProblem = "The control channel returned a historical operation requiring coordinated recovery.";
                    LicenseTrace("cancellation_observation_unconfirmed", null, request, null, true);
                    return;
                }
                syntheticStop["cancellation"] = observedReply.DeepClone();
                var observations = _automatic["cancellation_observations"] as JArray;
                // The observations array is created on first use.
                if (observations == null) _automatic["cancellation_observations"] = observations = new JArray();
                observations.Add(syntheticStop);
                var oldCursor = _automatic["cursor"].DeepClone();
                // The cursor never moves back: old 12 with sequence 10 stays 12.
                _automatic["cursor"] = Math.Max((long)oldCursor, (long)request["operation_sequence"]);
                // On a failed save both the observation and the cursor are restored.
                if (!SaveAutomaticLocked())
                {
                    observations.Remove(syntheticStop);
                    _automatic["cursor"] = oldCursor;
                    return;
                }
                _authenticatedContact = DateTime.UtcNow;
                _licenseCheckStatus = "StopCancelled";
                LicenseTrace("cancellation_observation_saved", "no_local_stop_applied", request, null, false);
                EvaluateLocked();
            }
            NotifyStateChanged();
        }
        /// <summary>
        /// Re-queries the status of cancelled stops for the current grant generation that do not
        /// allow paid runtime. It runs only after the receipt is confirmed, with no pending stop
        /// and no paid license.
        /// </summary>
        private void RefreshCancelledStops(bool immediate)
        {
            JObject[] cancelled;
            lock (_sync)
            {
                if (_automaticStorageError || PendingAutomaticStop != null || AutomaticPaid || AutomaticGrant == null || _automatic["receipt_confirmation"] == null || (!immediate && GetMonotonicMilliseconds() < _cancelledStatusAt)) return;
                // The next due time is set before the queries run, so failed queries also wait
                // 60000 ms unless immediate is passed.
                _cancelledStatusAt = GetMonotonicMilliseconds() + 60000;
                cancelled = AutomaticStops.OfType<JObject>().Where(x => AutomaticStopCancelled(x) && !CancelledStopAllowsPaid(x) && JToken.DeepEquals(x["event"]["activation_generation"], AutomaticGrant["activation_generation"])).ToArray();
            }
            // Each query runs outside the lock.
            foreach (var stop in cancelled) RecoverAutomaticStopRecord(stop, true);
        }
        /// <summary>
        /// With savedStop null it acknowledges the pending stop; with statusOnly it only queries
        /// status. A valid cancellation, a confirmation (ack mode only) or a rejection each
        /// follows.
        /// </summary>
        private void RecoverAutomaticStopRecord(JObject savedStop, bool statusOnly)
        {
            JObject request;
            JObject saved;
            JObject reply;
            lock (_sync)
            {
                saved = savedStop ?? PendingAutomaticStop;
                if (saved == null || _automaticStorageError) return;
                var ev = (JObject)saved["event"];
                request = new JObject();
                foreach (var key in StopFields) request[key] = ev[key].DeepClone();
                request["operation_token"] = ev["operation_token"].DeepClone();
                request["request_id"] = saved["request_id"].DeepClone();
                request["action"] = statusOnly ? "status" : "ack";
                EvaluateLocked();
                var trial = IsCommissioningTrialActiveLocked();
                // Nothing is sent while runtime is licensed outside a commissioning trial; this
                // also applies to status queries.
                if (_state.RuntimeLicensed && !trial) return;
                if (!statusOnly)
                {
                    request["result"] = "revoked";
                    request["stop_proof"] = saved["proof"].DeepClone();
                    // Reports the live runtime state alongside the stored proof so the cloud can
                    // see that the stop took effect.
                    request["current_runtime"] = new JObject { ["session_id"] = _driverSession, ["state"] = trial ? "trial" : "stopped", ["runtime_allowed"] = _state.RuntimeLicensed };
                }
            }
            // Listeners are notified before the network call so the restricted state shows at
            // once.
            NotifyStateChanged();
            if (!statusOnly)
            {
                // An ack goes out only when RuntimeRestrictionConfirmed returns true.
                if (!RuntimeRestrictionConfirmed()) return;
            }
            LicenseTrace(statusOnly ? "stop_cancellation_status_attempt" : "stop_ack_attempt", null, request, null, false);
            reply = AutomaticPost(request, statusOnly ? CloudStatusPath : CloudAckPath, 10000);
            lock (_sync)
            {
                if (ValidAutomaticCancellation(saved, reply))
                {
                    var old = saved["cancellation"] as JObject;
                    // A second cancellation with a different cancelled_at is refused and the first
                    // one kept.
                    if (old != null && !JToken.DeepEquals(old["cancelled_at"], reply["cancelled_at"])) { LicenseTrace("stop_cancellation_conflict", null, request, null, true); return; }
                    saved["cancellation"] = reply.DeepClone();
                    var oldCursor = _automatic["cursor"].DeepClone();
                    _automatic["cursor"] = Math.Max((long)oldCursor, (long)request["operation_sequence"]);
                    // On a failed save the previous cancellation, or its absence, and the cursor
                    // are restored.
                    if (!SaveAutomaticLocked()) { if (old == null) saved.Remove("cancellation"); else saved["cancellation"] = old; _automatic["cursor"] = oldCursor; return; }
                    _authenticatedContact = DateTime.UtcNow;
                    _licenseCheckStatus = "StopCancelled";
                    LicenseTrace("stop_cancellation_saved", CancelledStopAllowsPaid(saved) ? "matching_paid_authority_retained" : "paid_authority_not_current", request, null, false);
                    EvaluateLocked();
                }
                else if (statusOnly || saved["cancellation"] != null)
                {
                    // Status queries and already-cancelled stops never take the confirmation
                    // branch.
                    LicenseTrace("stop_cancellation_status_unconfirmed", null, request, null, true);
                    return;
                }
                else if (reply != null && ReplyIdentity(reply, request, true) && StopFields.All(k => JToken.DeepEquals(reply[k], request[k])) && JsonText(reply, "status", "confirmed") && PririVioStopProof.Matches(reply["confirmed_stop_proof"], saved["proof"]) && JsonBool(reply, "current_runtime_authorized", false) && reply["stop_confirmed_at"] != null && (reply["stop_confirmed_at"].Type == JTokenType.String || reply["stop_confirmed_at"].Type == JTokenType.Date) && ValidCloudTimestamp(reply["stop_confirmed_at"]))
                {
                    // A confirmation needs the echoed stop fields, a matching stop proof,
                    // current_runtime_authorized false and a readable stop_confirmed_at.
                    saved["confirmation"] = reply.DeepClone();
                    var oldCursor = _automatic["cursor"].DeepClone();
                    // The cursor takes this stop's sequence, which RememberAutomaticStop accepted
                    // only when it was above the cursor.
                    _automatic["cursor"] = request["operation_sequence"].DeepClone();
                    // On a failed save the confirmation is removed and the cursor restored, so the
                    // ack is retried.
                    if (!SaveAutomaticLocked()) { saved.Remove("confirmation"); _automatic["cursor"] = oldCursor; return; }
                    _authenticatedContact = DateTime.UtcNow;
                    _licenseCheckStatus = "StopConfirmed";
                    LicenseTrace("stop_confirmation_saved", null, request, null, false);
                    EvaluateLocked();
                }
                else
                {
                    LicenseTrace("stop_confirmation_unconfirmed", null, request, null, true);
                    return;
                }
            }
            NotifyStateChanged();
        }
        /// <summary>
        /// Runs one pass of the event loop and returns the delay in milliseconds before the next
        /// pass. TryEnter makes an overlapping caller return 1000 at once instead of running a
        /// second pass.
        /// </summary>
        private int ReceiveAutomaticEvent(bool recoveryOnly = false)
        {
            if (!Monitor.TryEnter(_automaticWork)) return 1000;
            try
            {
                lock (_sync)
                {
                    // Disposal, a storage error, missing enrollment or pending historical recovery
                    // pauses the loop for 60000 ms.
                    if (_disposed || _automaticStorageError || !AutomaticEnrolled || HistoricalPending) return 60000;
                }
                // While marked offline, a connectivity probe must succeed before any control
                // traffic is sent.
                if (_awsReachability == "Offline")
                {
                    var probe = ProbeLicenseConnectivity();
                    RecordReachability(probe);
                    if (!probe) return 60000;
                }
                // A pending stop takes precedence over polling and is retried every 5000 ms.
                if (PendingAutomaticStop != null) { RecoverAutomaticStop(); return 5000; }
                if (recoveryOnly)
                {
                    // In recovery-only mode only an unfinished command exchange is retried; no
                    // poll is made.
                    if (AutomaticCommand != null && _automatic["receipt_confirmation"] == null) RecoverAutomaticCommand();
                    return 30000;
                }
                RefreshCancelledStops(false);
                JObject request;
                lock (_sync)
                {
                    request = ControlRequest("poll");
                    // The long poll asks the server to wait 25 s and reports the cursor; the post
                    // limit of 35000 leaves room beyond that wait.
                    request["wait_seconds"] = 25;
                    request["last_resolved_operation_sequence"] = _automatic["cursor"].DeepClone();
                }
                var wrapper = AutomaticPost(request, CloudEventsPath, 35000);
                // A failed or empty post backs off for 30000 ms.
                if (wrapper == null) return 30000;
                if (JsonBool(wrapper, "idle", true))
                {
                    // Idle polls are used to retry an unconfirmed command.
                    if (AutomaticCommand != null && _automatic["receipt_confirmation"] == null) RecoverAutomaticCommand();
                    return 1000;
                }
                if (JsonText(wrapper, "event_type", "license_revoked"))
                {
                    LicenseTrace("stop_received", null, wrapper, null, false);
                    if (RememberAutomaticStop(wrapper, request)) RecoverAutomaticStop(); else LicenseTrace("stop_rejected_or_unresolved", null, wrapper, null, true);
                }
                else if (JsonText(wrapper, "event_type", "license_activate"))
                {
                    LicenseTrace("command_received", null, wrapper, null, false);
                    if (RememberAutomaticCommand(wrapper, request)) RecoverAutomaticCommand(); else LicenseTrace("command_rejected_or_unresolved", null, wrapper, null, true);
                }
                else if (wrapper["confirmation"] is JObject) RecoverCancellationObservation(wrapper, request);
                else lock (_sync) _cloudRecoveryProblem = "The control channel returned a historical operation requiring coordinated recovery.";
                // Any other reply records a recovery problem; every handled reply polls again
                // after 1000 ms.
                return 1000;
            }
            finally { Monitor.Exit(_automaticWork); NotifyStateChanged(); }
        }
    }
}
