/*
 * Runs the processor's automatic license flow. The enrollment record (`_automatic`) is stored as
 * an encrypted, guard-hashed JSON line next to the license store. `RegisterAutomatic` creates and
 * saves that record, then confirms it with the cloud. `CheckAutomatic` posts a check, saves any
 * changed assignment, and then recovers either a pending stop or a saved activation command, stops
 * first. Record changes happen under `_sync`, and whole checks are serialized on `_automaticWork`;
 * `AutomaticPost` does its network I/O outside `_sync`. A failed load or save sets
 * `_automaticStorageError`, which then blocks saves, posts, enrollment and the paid state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        public const string SharedContractSha256 = "1961580f151ab043b2313ccf66883c011595a604eead108da88db66b18bedc77";
        public const string RequiredDiscoveryContract = "SIMPLIFIED-LICENSING-v002";
        public const bool AutomaticLicenseDeliveryReady = true;
        public const string PrimaryServerBaseUrl = "https://activation.example";
        public const string SecondaryServerBaseUrl = "https://www.activation.example";
        public const string EndpointPath = "/api/license/processor-validate";
        public const string AccountUrl = "https://activation.example/account";
        public const int FingerprintVersion = 1;
        private const int SchemaVersion = 4;
        private const int LegacySchemaVersion1 = 1;
        private const int LegacySchemaVersion2 = 2;
        private const string StorageDirectory = "/user/ThirdPartyDrivers/Storage/PririVioLicensing";
        /// <summary>
        /// Mixed into the guard hash with the payload text and package code. Changing it makes
        /// every saved record fail the guard check in `ReadAutomatic`.
        /// </summary>
        private const string GuardSalt = "PRIRIVIO_LICENSE_STORE_V1";
        private const string CipherSalt = "PRIRIVIO_LICENSE_CIPHER_V1";
        /// <summary>
        /// The enrollment and check replies must echo `AutomaticProtocol` and `ControlProtocol`
        /// exactly, or `ReplyIdentity` and `CheckAutomatic` discard them.
        /// </summary>
        private const string AutomaticProtocol = "automatic-license-v1";
        private const string ControlProtocol = "processor-control-v1";
        private const string PersistentProtocol = "persistent-actions-v3";
        private const string BoundedStopProtocol = "deadline-actions-v4";
        private const string CancellationContract = "session-cancel-v1";
        private const string StopProofContract = "session-stop-v1";
        private readonly string _packageCode;
        private readonly string _packageName;
        private readonly string _driverVersion;
        private FingerprintInfo _fingerprint;
        private RuntimeState _state;
        /// <summary>
        /// The enrollment record: identity, enrollment id, control token, stops, command, grant and
        /// confirmations. It is null until loaded or first created by `RegisterAutomatic`.
        /// </summary>
        private JObject _automatic;
        /// <summary>
        /// Once set by a failed load or save, it makes `SaveAutomaticLocked`, `AutomaticPost` and
        /// `RegisterAutomatic` return early, and makes `AutomaticPaid` false.
        /// </summary>
        private bool _automaticStorageError;
        private Timer _timer;
        private Timer _cloudEventsTimer;
        private bool _cloudEventsInProgress;
        private int _cloudEventFailures;
        /// <summary>
        /// Until a check returns a status other than "pending", checks are sent with reason
        /// "startup" whatever the caller passed.
        /// </summary>
        private bool _sessionAccepted;
        private DateTime? _authenticatedContact;
        /// <summary>
        /// Monotonic milliseconds before which `AutomaticPost` sends nothing. A Retry-After of 120
        /// s sets it to now + 120000; values above 86400 s are capped at one day.
        /// </summary>
        private long _automaticRetryAt;
        private long _cancelledStatusAt;
        private PririVioLicenseCheckScheduler _licenseChecks;
        private bool _cloudRecoveryInProgress;
        private bool _manualCheck;
        private bool _reconnected;
        private DateTime? _licenseCheckUtc;
        private DateTime? _reachabilityUtc;
        private const string CloudEventsPath = "/api/license/processor-events";
        private const string CloudAckPath = "/api/license/processor-events/ack";
        private const string CloudStatusPath = "/api/license/processor-events/status";
        public const int ConfirmationTimeoutSeconds = 10;
        private const string ConfirmationProtocol = "deadline-v1";
        private long _confirmationRemainingMs;
        private long _confirmationTickMs;
        private long _validationRemainingMs;
        private long _paidPersistRemainingMs;
        private long _trustedTimeRemainingMs;
        private bool _started;
        private bool _reloadTrialStarted;
        private bool _disposed;
        private bool _validationInProgress;
        private long _credentialRevision;
        private bool _trustedTimeSyncInProgress;
        internal Func<bool> ConfirmRuntimeRestriction;
        private bool _deactivationInProgress;
        private long _validationOwner;
        private const string DeactivationPath = "/api/license/processor-deactivate";
        private const int MaxDeactivationAttempts = 5;
        internal string DriverBuildIdentity;
        public const string InstalledBuildId = "PRIRIVIO-TEMPLATE-074-1";
        private string _cloudRecoveryProblem;
        private string _lastCloudAction;
        private string _lastCloudRequestId;
        private int? _lastCloudHttpStatusCode;
        private DateTime? _lastCloudAttemptUtc;
        private string _lastCloudAttemptCategory;
        private const string PendingMessage = "Deactivation is not confirmed by PririVio. Online cloud access is required to complete it.";
        private const string HintProtocol = "unbound-hint-recovery-v1";
        private const string HintPath = "/api/license/processor-hint-recovery";
        private JObject _hintRecovery;
        private bool _hintStorageError;
        private bool _hintArchivesVerified;
        private long _hintRetryAt;
        /// <summary>
        /// Derived from the store path, so the control record sits beside the main license store.
        /// </summary>
        private string AutomaticPath { get { return GetStorePath() + ".automatic-v002.control"; } }
        private string _lastRuntimeTraceState;
        /// <summary>
        /// Needs a positive JSON integer. A missing generation, zero or a string such as "5" all
        /// count as not enrolled.
        /// </summary>
        private bool AutomaticEnrolled { get { return _automatic != null && Positive(_automatic["enrollment_generation"]); } }
        private JObject AutomaticCommand { get { return _automatic == null ? null : _automatic["command"] as JObject; } }
        private JObject AutomaticGrant { get { return _automatic == null ? null : _automatic["grant"] as JObject; } }
        private JArray AutomaticStops { get { return _automatic == null ? null : _automatic["stops"] as JArray; } }
        /// <summary>
        /// Merges stops and cancellation observations and orders them by their event's
        /// `operation_sequence`, so the highest sequence is returned.
        /// </summary>
        private JObject LastAutomaticOperation { get { var stops = AutomaticStops; return stops == null ? null : stops.OfType<JObject>().Concat(((_automatic == null ? null : _automatic["cancellation_observations"] as JArray) ?? new JArray()).OfType<JObject>()).OrderBy(x => (long)x["event"]["operation_sequence"]).LastOrDefault(); } }
        /// <summary>
        /// The first stop that has no confirmation and no valid cancellation. While one exists,
        /// `CheckAutomatic` recovers it instead of acting on commands.
        /// </summary>
        private JObject PendingAutomaticStop { get { var stops = AutomaticStops; return stops == null ? null : stops.OfType<JObject>().FirstOrDefault(x => x["confirmation"] == null && !AutomaticStopCancelled(x)); } }
        private bool AutomaticStopCancelled(JObject stop) { return ValidAutomaticCancellation(stop, stop == null ? null : stop["cancellation"] as JObject); }
        /// <summary>
        /// A cancelled stop leaves the license paid only if the cancellation still reports both the
        /// current generation and the current assignment as matching.
        /// </summary>
        private bool CancelledStopAllowsPaid(JObject stop) { return AutomaticStopCancelled(stop) && JsonBool((JObject)stop["cancellation"], "current_generation_matches", true) && JsonBool((JObject)stop["cancellation"], "current_assignment_matches", true); }
        /// <summary>
        /// Paid needs a grant and a receipt confirmation object. Any stop for the grant's
        /// `activation_generation` revokes it, unless that stop's cancellation passes
        /// `CancelledStopAllowsPaid`.
        /// </summary>
        private bool AutomaticPaid { get { return !_automaticStorageError && AutomaticGrant != null && _automatic["receipt_confirmation"] is JObject && !AutomaticStops.OfType<JObject>().Any(x => JToken.DeepEquals(x["event"]["activation_generation"], AutomaticGrant["activation_generation"]) && !CancelledStopAllowsPaid(x)); } }
        /// <summary>
        /// A confirmed hint recovery overrides every historical blocker listed in
        /// `RawHistoricalPending`.
        /// </summary>
        private bool HistoricalPending { get { return RawHistoricalPending && !HintRecoveryConfirmed; } }
        /// <summary>
        /// True for an unfinished deactivation, cleanup, cloud revocation, an unacknowledged cloud
        /// event, or any control mode that still needs activation, recovery or conflict handling.
        /// </summary>
        private bool RawHistoricalPending { get { return AwaitingDeactivation || _control.CleanupPending || _control.CloudRevocationPending || (!string.IsNullOrEmpty(_control.CloudEventId) && !_control.CloudAcknowledged) || _control.Mode == "activation_requested" || _control.Mode == "activation_unconfirmed" || _control.Mode == "recovery_required" || _control.Mode == "conflict" || _control.Mode == "storage_error"; } }
        /// <summary>
        /// Accepts only upper-case hex groups, for example "UH-0A1B-2C3D-4E5F-6789". The \A and \z
        /// anchors also reject a trailing newline.
        /// </summary>
        private static bool CanonicalDisplayKey(JToken value) { return value != null && value.Type == JTokenType.String && Regex.IsMatch((string)value, "\\AUH-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}\\z"); }
        /// <summary>
        /// Checks run in order: the test allowance wins, then any blocker gives "Not active", then
        /// the grant's state. A cached key is shown only when it is usable and canonical.
        /// </summary>
        private string LocalLicenseLabelLocked() { if (IsCommissioningTrialActiveLocked()) return "Test allowance"; if (!_state.RuntimeLicensed || !BoundIdentityMatchesCurrent() || HistoricalPending || _automaticStorageError || PendingAutomaticStop != null) return "Not active"; if (AutomaticGrant != null) { if (!AutomaticPaid) return "Not confirmed"; if (JsonText(AutomaticGrant, "entitlement_source", "legacy_whitelist")) return "UH-GRANDFATHER"; return CanonicalDisplayKey(AutomaticGrant["license_key"]) ? (string)AutomaticGrant["license_key"] : "Key not stored locally"; } return HasUsableCachedActivationLocked() && CanonicalDisplayKey(new JValue(_state.LicenseKey)) ? _state.LicenseKey : "Key not stored locally"; }
        private static bool Positive(JToken token) { return token != null && token.Type == JTokenType.Integer && (long)token > 0; }
        /// <summary>
        /// Matches the 32 lower-case hex digits that `Guid.ToString("N")` yields for enrollment
        /// ids.
        /// </summary>
        private static bool HexId(JToken t) { return t != null && t.Type == JTokenType.String && Regex.IsMatch((string)t, "^[0-9a-f]{32}$"); }
        /// <summary>
        /// 32 random bytes encode to 44 base64 characters with one '=' pad. Trimming the pad leaves
        /// exactly 43 URL-safe characters, which is what this pattern requires.
        /// </summary>
        private static bool Capability(JToken t) { return t != null && t.Type == JTokenType.String && Regex.IsMatch((string)t, "^[A-Za-z0-9_-]{43}$"); }
        private static JObject Copy(JObject j) { return (JObject)j.DeepClone(); }
        /// <summary>
        /// Any read, decrypt or validation error latches the storage error and leaves `_automatic`
        /// unchanged; no new credential is created in that case.
        /// </summary>
        private void LoadAutomaticLocked() { try { _automatic = ReadAutomatic(); } catch { LicenseTrace("storage_load_failed", null, null, null, false); _automaticStorageError = true; _cloudRecoveryProblem = "Saved device control identity needs storage recovery. No replacement credential was generated."; } }
        /// <summary>
        /// Reads character by character and keeps only the last newline-terminated line, so the
        /// newest appended record wins. A file without a final newline, or a line over 1048576
        /// characters, is rejected. The guard hash is checked before decryption, which is keyed to
        /// the MAC address. The decrypted JSON must be schema 1 and match the current identity.
        /// </summary>
        private JObject ReadAutomatic() { if (!File.Exists(AutomaticPath)) return null; string payload = null; var line = new StringBuilder(); using (var r = new StreamReader(AutomaticPath, Encoding.UTF8, true)) { int c; while ((c = r.Read()) >= 0) { if (c == '\n') { payload = line.ToString().TrimEnd('\r'); line.Length = 0; } else { line.Append((char)c); if (line.Length > 1048576) throw new System.IO.InvalidDataException(); } } } if (payload == null || line.Length != 0) throw new System.IO.InvalidDataException(); var envelope = JObject.Parse(payload); var text = (string)envelope["payload"]; if (!JsonText(envelope, "guard", Hash(text + "|" + _packageCode + "|" + GuardSalt))) throw new System.IO.InvalidDataException(); var j = StrictAutomaticJson(UnprotectV3(text, "automatic-v002", _fingerprint.MacAddress)); if (!JsonInt(j, "schema", 1) || !SameIdentity(j) || !HexId(j["enrollment_id"]) || !Capability(j["control_token"]) || !(j["stops"] is JArray) || !(j["enrollment_request"] is JObject)) throw new System.IO.InvalidDataException(); return j; }
        /// <summary>
        /// Appends a new envelope line, then reads it back through `ReadAutomatic` and compares
        /// deeply. Any mismatch or exception latches the storage error and clears
        /// `RuntimeLicensed`.
        /// </summary>
        private bool SaveAutomaticLocked() { if (_disposed || _automaticStorageError) return false; try { EnsureStorageDirectory(); var text = ProtectV3(_automatic.ToString(Formatting.None), "automatic-v002", _fingerprint.MacAddress); var envelope = new JObject { ["payload"] = text, ["guard"] = Hash(text + "|" + _packageCode + "|PRIRIVIO_LICENSE_STORE_V1") }; using (var w = new StreamWriter(AutomaticPath, true, Encoding.UTF8)) w.WriteLine(envelope.ToString(Formatting.None)); if (!JToken.DeepEquals(_automatic, ReadAutomatic())) throw new System.IO.IOException(); return true; } catch { _automaticStorageError = true; _state.RuntimeLicensed = false; LicenseTrace("storage_write_verify_failed", null, null, null, false); _cloudRecoveryProblem = "Device control storage could not be verified. No completion was acknowledged; recover storage and reload."; return false; } }
        private JObject IdentityRequest() { return new JObject { ["package_code"] = _packageCode, ["mac_address"] = _fingerprint.MacAddress, ["fingerprint_version"] = 1, ["processor_fingerprint"] = _fingerprint.Hash }; }
        private bool SameIdentity(JObject j) { return j != null && JsonText(j, "package_code", _packageCode) && JsonText(j, "mac_address", _fingerprint.MacAddress) && JsonInt(j, "fingerprint_version", 1) && JsonText(j, "processor_fingerprint", _fingerprint.Hash); }
        /// <summary>
        /// Needs an enrolled `_automatic`; the enrollment id, token and generation are copied, so
        /// later changes to the record do not change a request already built.
        /// </summary>
        private JObject ControlRequest(string action) { var j = IdentityRequest(); j["request_id"] = Guid.NewGuid().ToString("N"); j["operation_action"] = action; j["control_protocol"] = ControlProtocol; j["flow_protocol"] = AutomaticProtocol; j["enrollment_id"] = _automatic["enrollment_id"].DeepClone(); j["control_token"] = _automatic["control_token"].DeepClone(); j["enrollment_generation"] = _automatic["enrollment_generation"].DeepClone(); return j; }
        /// <summary>
        /// Pass enrolled false during enrollment: the server assigns the generation then, so only
        /// its positivity can be checked.
        /// </summary>
        private bool ReplyIdentity(JObject j, JObject request, bool enrolled = true) { return !_disposed && SameIdentity(j) && JsonBool(j, "ok", true) && JsonText(j, "request_id", (string)request["request_id"]) && JsonText(j, "control_protocol", ControlProtocol) && JToken.DeepEquals(j["enrollment_id"], _automatic["enrollment_id"]) && Positive(j["enrollment_generation"]) && (!enrolled || JToken.DeepEquals(j["enrollment_generation"], _automatic["enrollment_generation"])); }
        /// <summary>
        /// Only the gate checks run under `_sync`; the post itself runs outside the lock, and
        /// `_disposed` is checked again afterwards. Requests over 4096 UTF-8 bytes are refused. A
        /// 204 means idle only on the events path once enrolled; otherwise any non-200 maps to a
        /// status, for example 403 to "NotAssigned". An exception marks reachability Offline.
        /// </summary>
        private JObject AutomaticPost(JObject request, string path, int timeout = 10000) { lock (_sync) { if (_disposed || _automaticStorageError || GetMonotonicMilliseconds() < _automaticRetryAt) return null; } try { if (Encoding.UTF8.GetByteCount(request.ToString(Formatting.None)) > 4096) throw new System.IO.InvalidDataException(); var result = PostCloudRequest(request, path, timeout, _credentialRevision, "automatic-" + ((string)request["operation_action"] ?? (string)request["action"]), null); lock (_sync) { if (_disposed) return null; if (result.RetryAfterSeconds > 0) _automaticRetryAt = GetMonotonicMilliseconds() + (long)(Math.Min(86400, result.RetryAfterSeconds) * 1000); if (result.StatusCode == 204 && path == CloudEventsPath && AutomaticEnrolled) { _authenticatedContact = DateTime.UtcNow; return new JObject { ["idle"] = true }; } if (result.StatusCode != 200) { _licenseCheckStatus = result.StatusCode == 403 ? "NotAssigned" : result.StatusCode == 401 ? "AuthenticationRequired" : result.StatusCode == 409 ? "RecoveryRequired" : "CloudCheckUnconfirmed"; return null; } } return StrictAutomaticJson(result.Body); } catch { LicenseTrace("request_or_reply_unconfirmed", null, request, null, true); lock (_sync) { _licenseCheckStatus = "CloudCheckUnconfirmed"; _awsReachability = "Offline"; } return null; } }
        /// <summary>
        /// Rejects a repeated property name within one object, which `JObject.Parse` alone would
        /// accept, and any nesting deeper than 32.
        /// </summary>
        private static JObject StrictAutomaticJson(string json) { var seen = new Stack<HashSet<string>>(); using (var r = new JsonTextReader(new StringReader(json))) while (r.Read()) { if (r.Depth > 32) throw new System.IO.InvalidDataException(); if (r.TokenType == JsonToken.StartObject) seen.Push(new HashSet<string>(StringComparer.Ordinal)); else if (r.TokenType == JsonToken.EndObject) seen.Pop(); else if (r.TokenType == JsonToken.PropertyName && !seen.Peek().Add((string)r.Value)) throw new System.IO.InvalidDataException(); } return JObject.Parse(json); }
        /// <summary>
        /// The enrollment request is built and saved with the record before the first post, so
        /// retries resend the same enrollment id and token. A confirmed hint recovery reuses the
        /// hint's id and token. A usable cached activation is sent as migration data. The
        /// generation is stored only after an "approved" reply that matches the request.
        /// </summary>
        private bool RegisterAutomatic() { JObject request, reply; lock (_sync) { if (_disposed || _automaticStorageError || HistoricalPending || !BoundIdentityMatchesCurrent()) return false; if (AutomaticEnrolled) return true; if (_automatic == null) { var recovery = HintRecoveryConfirmed; var enrollmentToken = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(enrollmentToken); _automatic = IdentityRequest(); _automatic["schema"] = 1; _automatic["enrollment_id"] = recovery ? (string)_hintRecovery["enrollment_id"] : Guid.NewGuid().ToString("N"); _automatic["control_token"] = recovery ? (string)_hintRecovery["enrollment_control_token"] : Convert.ToBase64String(enrollmentToken).TrimEnd('=').Replace('+', '-').Replace('/', '_'); _automatic["stops"] = new JArray(); _automatic["local_generation"] = 0; _automatic["cursor"] = 0; request = IdentityRequest(); request["request_id"] = Guid.NewGuid().ToString("N"); request["enrollment_id"] = _automatic["enrollment_id"].DeepClone(); request["control_token"] = _automatic["control_token"].DeepClone(); request["control_protocol"] = ControlProtocol; request["flow_protocol"] = AutomaticProtocol; request["operation_action"] = "enroll"; request["journal_state"] = "clear"; request["processor_serial"] = _fingerprint.ProcessorSerial; request["processor_model"] = _fingerprint.ProcessorModel; request["driver_version"] = _driverVersion; if (HasUsableCachedActivationLocked()) { request["migration_license_key"] = _state.LicenseKey; request["migration_activation_token"] = _state.ActivationToken; } _automatic["enrollment_request"] = request; if (!SaveAutomaticLocked()) return false; LicenseTrace("enrollment_credential_saved", null, request, null, false); } request = Copy((JObject)_automatic["enrollment_request"]); } reply = AutomaticPost(request, "/api/license/processor-enrollment", 10000); lock (_sync) { if (reply == null || !ReplyIdentity(reply, request, false) || !JsonText(reply, "enrollment_status", "approved")) return false; _automatic["enrollment_generation"] = reply["enrollment_generation"].DeepClone(); if (!SaveAutomaticLocked()) return false; _authenticatedContact = DateTime.UtcNow; LicenseTrace("enrollment_confirmed", null, request, null, false); return true; } }
        private void CheckAutomatic(string reason) {
            // Serializes whole checks, so hint recovery, enrollment, the check post and stop or
            // command recovery never interleave between callers.
            lock (_automaticWork) {
                RefreshHintFence();
                if (CanRecoverHint) RecoverUnboundHint();
                // When enrollment cannot proceed, the trace records the cause in this order:
                // historical recovery first, then storage, then an unconfirmed enrollment.
                if (!RegisterAutomatic()) { lock (_sync) { if (HistoricalPending) _licenseCheckStatus = "HistoricalRecoveryRequired"; } LicenseTrace("check_blocked", HistoricalPending ? "historical_recovery" : _automaticStorageError ? "storage_recovery" : "enrollment_unconfirmed", null, null, true); return; }
                JObject request, reply;
                // The state is checked again under `_sync`, because enrollment ran without holding
                // it.
                lock (_sync) { if (_disposed || _automaticStorageError || HistoricalPending) return; request = ControlRequest("check"); request["confirmation_protocol"] = BoundedStopProtocol; request["driver_session_id"] = _driverSession; request["check_reason"] = _sessionAccepted ? reason : "startup"; }
                reply = AutomaticPost(request, "/api/license/processor-control/check");
                if (reply == null) return;
                lock (_sync) {
                    // The reply must echo this request, this driver session and `proof` false;
                    // otherwise it is ignored.
                    if (!ReplyIdentity(reply, request) || !JsonText(reply, "flow_protocol", AutomaticProtocol) || !JsonText(reply, "driver_session_id", _driverSession) || !JsonBool(reply, "proof", false)) return;
                    _authenticatedContact = DateTime.UtcNow;
                    var status = (string)reply["status"];
                    // An unknown status is dropped before any state changes, so the check status
                    // and session flag stay as they were.
                    if (!new[] { "pending", "unassigned", "stopped_for_session", "licensed", "saved_license" }.Contains(status)) return;
                    // Only "pending" keeps the session unaccepted, so later checks still report
                    // "startup".
                    if (status != "pending") _sessionAccepted = true;
                    _licenseCheckStatus = status == "unassigned" ? "NotAssigned" : status == "pending" ? "ConfirmationPending" : "CloudChecked";
                    LicenseTrace("check_snapshot", status, request, null, false);
                    var assignment = reply["assignment"] as JObject;
                    // The assignment is written only when it differs from the saved one, which
                    // avoids adding an identical line to the file on every check.
                    if (assignment != null && !JToken.DeepEquals(_automatic["assignment_observation"], assignment)) { _automatic["assignment_observation"] = assignment.DeepClone(); if (!SaveAutomaticLocked()) return; }
                }
                // When no stop is pending, cancelled stops are re-checked first, since a refresh
                // may reveal a stop that blocks the command path.
                if (PendingAutomaticStop == null) RefreshCancelledStops(true);
                // A pending stop always takes priority over activation commands.
                if (PendingAutomaticStop != null) RecoverAutomaticStop();
                else { var c = reply["command"] as JObject; if (c != null) { if (RememberAutomaticCommand(c, request)) RecoverAutomaticCommand(); } else if (AutomaticCommand != null && _automatic["receipt_confirmation"] == null) RecoverAutomaticCommand(); }
                // Listeners are notified on every path that reaches this point, whether or not a
                // command was recovered.
                NotifyStateChanged();
            }
        }
        /// <summary>
        /// A new command is accepted only if it echoes this request and is an assigned-MAC
        /// "license_activate" with receipt-v1. A repeated command id is checked against the saved
        /// binding. Nothing new is taken while the license is paid or an unconfirmed command is
        /// open. The authorization revision must rise: with 3 saved, 3 is rejected and 4 accepted.
        /// Accepting bumps `local_generation` and drops the grant and receipt before saving.
        /// </summary>
        private bool RememberAutomaticCommand(JObject command, JObject request) { lock (_sync) { if (!ReplyIdentity(command, request) || !JsonText(command, "event_type", "license_activate") || !JsonText(command, "completion_protocol", "receipt-v1") || !JsonText(command, "authorization_origin", "assigned_mac") || !JsonBool(command, "current_assignment_matches", true) || !HexId(command["command_id"]) || !Capability(command["command_token"]) || !Positive(command["assignment_revision"]) || !Positive(command["authorization_revision"]) || PendingAutomaticStop != null) return false; if (AutomaticCommand != null && JToken.DeepEquals(command["command_id"], AutomaticCommand["command_id"])) return CommandBinding(command, AutomaticCommand); if (AutomaticPaid || (AutomaticCommand != null && _automatic["receipt_confirmation"] == null)) return false; if (AutomaticCommand != null && (long)command["authorization_revision"] <= (long)AutomaticCommand["authorization_revision"]) return false; _automatic["command"] = command.DeepClone(); _automatic["command_request_id"] = Guid.NewGuid().ToString("N"); _automatic["local_generation"] = checked((long)_automatic["local_generation"] + 1); _automatic.Remove("grant"); _automatic.Remove("receipt_confirmation"); var saved = SaveAutomaticLocked(); if (saved) LicenseTrace("command_saved", null, command, null, false); return saved; } }
    }
}
