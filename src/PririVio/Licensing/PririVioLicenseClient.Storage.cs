/*
 * Handles cloud revocation events, posts JSON to the licensing service, and stores the license
 * state on disk. ValidCloudEvent checks a revocation reply against the request that asked for it.
 * AcknowledgeCloudEvent then applies the revocation locally, saves it, posts an acknowledgement
 * through PostCloudRequest and marks the event acknowledged. PostCloudRequest sends through
 * PostWithDnsFallback and PostJson, then records diagnostics under _sync, dropping them if
 * _credentialRevision changed meanwhile. On disk, TryLoadState tries the main store, its backup,
 * legacy paths and then enumerated legacy files, and TryLoadPath checks each for a matching guard,
 * fingerprint and value hashes. SaveState writes a temp file, verifies it and rotates it in.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        /// <summary>
        /// Returns true only when every echoed field matches the request. The activation token is
        /// never echoed raw: the reply carries its hash, which is compared with Hash of the token
        /// the request sent.
        /// </summary>
        private bool ValidCloudEvent(JObject reply, JObject request)
        {
            // The Json helpers check the token type, so a protocol_version of "1" as a string
            // fails just as a missing field does.
            if (reply == null || !JsonBool(reply, "ok", true) || !JsonInt(reply, "protocol_version", 1)
                || !JsonText(reply, "request_id", (string)request["request_id"]) || !JsonText(reply, "event_type", "license_revoked")
                || !JsonText(reply, "package_code", _packageCode) || !JsonText(reply, "mac_address", (string)request["mac_address"])
                || !JsonInt(reply, "fingerprint_version", 1)
                || !JsonText(reply, "processor_fingerprint", (string)request["processor_fingerprint"])
                || !JsonText(reply, "activation_token_hash", Hash((string)request["activation_token"]))) return false;
            // The "N" format accepts only 32 hex digits without hyphens. The ack_token must be a
            // string of 32 to 256 characters.
            Guid id; if (reply["event_id"] == null || reply["event_id"].Type != JTokenType.String || !Guid.TryParseExact((string)reply["event_id"], "N", out id)
                || reply["ack_token"] == null || reply["ack_token"].Type != JTokenType.String
                || ((string)reply["ack_token"]).Length < 32 || ((string)reply["ack_token"]).Length > 256) return false;
            return true;
        }
        /// <summary>
        /// With a receipt the activation token is used. Otherwise the stored listen token is
        /// decoded with purpose "cloud-event-listen" and the current MAC, or an empty string is
        /// returned if none is stored.
        /// </summary>
        private string CloudListenToken()
        {
            return CanListenWithReceipt ? _state.ActivationToken : string.IsNullOrEmpty(_control.CloudListenProtected) ? string.Empty
                : UnprotectV3(_control.CloudListenProtected, "cloud-event-listen", _fingerprint.MacAddress);
        }
        /// <summary>
        /// Without a receipt, listening is allowed only while no event is recorded yet, a key is
        /// held and a protected listen token exists.
        /// </summary>
        private bool CanReceiveCloudEvent()
        {
            return CanListenWithReceipt || (string.IsNullOrEmpty(_control.CloudEventId) && HasKeyLocked()
                && !string.IsNullOrEmpty(_control.CloudListenProtected));
        }
        /// <summary>
        /// Returns the delay in milliseconds before the next call: 60000 when idle or finished,
        /// 900000 on an identity mismatch, or a CloudEventBackoff value after a failure.
        /// </summary>
        private int AcknowledgeCloudEvent()
        {
            JObject request; long ackRevision; lock (_sync)
            {
                if (_disposed || string.IsNullOrEmpty(_control.CloudEventId) || _control.CloudAcknowledged) return 60000;
                // The pending event was recorded for another MAC or fingerprint, so it is not
                // applied here and the next check waits 15 minutes.
                if (!BoundIdentityMatchesCurrent() || _fingerprint.MacAddress != _control.CloudEventMac
                    || _fingerprint.Hash != _control.CloudEventFingerprint) return 900000;
                // While a commissioning trial is active the revocation is postponed and checked
                // again after a minute.
                if (IsCommissioningTrialActiveLocked())
                {
                    return 60000;
                }
                // The revocation is applied locally before any acknowledgement is sent.
                // OperationGeneration is tied to the control generation so the saved state matches
                // it.
                _control.Mode = "revoked"; _state.Revoked = true; _state.OperationGeneration = _control.Generation;
                ClearReceiptLocked(); EvaluateLocked();
                string error;
                // If saving fails, or the evaluation still reports the runtime as licensed, no
                // acknowledgement goes out and the call backs off.
                if (!PersistControlLocked() || !TrySaveLocked(out error) || _state.RuntimeLicensed)
                    return CloudEventBackoff(null);
                // The credential revision is captured here so the reply can be discarded if
                // credentials change during the HTTP call.
                ackRevision = _credentialRevision;
                // The request is built inside the lock so its fields come from one consistent
                // control snapshot. The ack token is decoded with the event's own MAC, which the
                // check above made equal to the current one.
                request = JObject.FromObject(new
                {
                    protocol_version = 1,
                    event_id = _control.CloudEventId,
                    ack_token = UnprotectV3(_control.CloudAckProtected, "cloud-event-ack", _control.CloudEventMac),
                    package_code = _packageCode,
                    mac_address = _control.CloudEventMac,
                    fingerprint_version = 1,
                    processor_fingerprint = _control.CloudEventFingerprint,
                    status = "revoked",
                    manual_shutdown = false,
                    manual_unlicensed = true,
                });
            }
            // Listeners are notified outside the lock, after the revoked state has been saved.
            NotifyStateChanged();
            // The acknowledgement is sent only after RuntimeRestrictionConfirmed returns true.
            // Otherwise the call backs off and the state stays unacknowledged.
            if (!RuntimeRestrictionConfirmed()) return CloudEventBackoff(null);
            var http = PostCloudRequest(request, CloudAckPath, 10000, ackRevision, "ack");
            JObject reply = null;
            // An unparsable body leaves reply null, which the check below treats as a failure with
            // the HTTP status still available for backoff.
            try { reply = JObject.Parse(http.Body); } catch { }
            // Any status other than 200, or any echoed field that differs, goes to backoff with
            // the HTTP result, so Retry-After, 404 and 405 can lengthen the delay.
            if (http.StatusCode != 200 || reply == null || !JsonBool(reply, "ok", true) || !JsonInt(reply, "protocol_version", 1)
                || !JsonText(reply, "event_id", (string)request["event_id"])
                || !JsonText(reply, "package_code", _packageCode) || !JsonText(reply, "mac_address", (string)request["mac_address"])
                || !JsonText(reply, "processor_fingerprint", (string)request["processor_fingerprint"])
                || !JsonText(reply, "status", "confirmed")) return CloudEventBackoff(http);
            lock (_sync)
            {
                // Checked again after the network call. If the client was disposed, credentials
                // changed or another event replaced this one, the reply is dropped without marking
                // anything.
                if (_disposed || ackRevision != _credentialRevision || _control.CloudEventId != (string)request["event_id"])
                    return 60000;
                _control.CloudAcknowledged = true;
                // The flag is rolled back when it cannot be saved, so the acknowledgement is
                // retried instead of living only in memory.
                if (!PersistControlLocked()) { _control.CloudAcknowledged = false; return CloudEventBackoff(null); }
                // Resetting the counter makes the next backoff start again at 15 seconds.
                _cloudEventFailures = 0;
            }
            NotifyStateChanged();
            Trace(OperationResult.Ok("Cloud revocation confirmation accepted."), (string)request["event_id"],
                "cloud_ack", false, 200, "confirmed");
            return 60000;
        }
        /// <summary>
        /// Diagnostics are recorded in the finally block, so they are written even when the post
        /// throws; the exception still reaches the caller afterwards. A null http there means the
        /// transport failed. When expectedListenToken is given, the diagnostics are kept only if
        /// the listen token is still the same.
        /// </summary>
        private HttpResult PostCloudRequest(JObject request, string path, int timeout, long revision, string action,
            string expectedListenToken = null)
        {
            HttpResult http = null;
            try
            {
                // The last argument is true only for the automatic-poll, events and discover
                // actions, both here and for the reply trace.
                LicenseTrace("http_send", action, request, null, action == "automatic-poll" || action == "events" || action == "discover");
                http = PostWithDnsFallback(request.ToString(Formatting.None), path, timeout);
                return http;
            }
            finally
            {
                lock (_sync)
                {
                    // Results from a superseded revision or an old listen token are left out of
                    // the diagnostics and connectivity status.
                    if (!_disposed && revision == _credentialRevision
                        && (expectedListenToken == null || expectedListenToken == CloudListenToken()))
                    {
                        LicenseTrace(http == null ? "http_transport_failure" : "http_reply", action, request,
                            http == null ? null : http.StatusCode, action == "automatic-poll" || action == "events" || action == "discover");
                        _lastCloudAction = action; _lastCloudGeneration = revision;
                        _lastCloudRequestId = (string)request["request_id"];
                        _lastCloudHttpStatusCode = http == null ? null : http.StatusCode;
                        _lastCloudAttemptUtc = DateTime.UtcNow;
                        // 401 and 404 are tested before the >= 500 range. For example, 503 maps to
                        // service_unavailable, 204 to reached_no_event and 400 to
                        // response_received.
                        _lastCloudAttemptCategory = http == null ? "transport_failure"
                            : http.StatusCode == 401 ? "operation_not_authenticated"
                            : http.StatusCode == 404 ? "operation_not_found"
                            : http.StatusCode >= 500 ? "service_unavailable"
                            : http.StatusCode == 204 ? "reached_no_event" : "response_received";
                        // Any HTTP reply, even a 500, counts as Online. Only a post that threw
                        // sets Offline.
                        string newStatus = http == null ? "Offline" : "Online";
                        bool changed = _state.ConnectivityStatus != newStatus;
                        _state.ConnectivityStatus = newStatus;
                        // Listeners are notified only when the connectivity text actually changed.
                        if (changed) NotifyAfterUnlock();
                    }
                }
            }
        }
        /// <summary>
        /// Strict comparison: a missing field, a non-string token or a different value all return
        /// false.
        /// </summary>
        private static bool JsonText(JObject json, string name, string value)
        {
            return json[name] != null && json[name].Type == JTokenType.String && (string)json[name] == value;
        }
        private static bool JsonBool(JObject json, string name, bool value)
        {
            return json[name] != null && json[name].Type == JTokenType.Boolean && (bool)json[name] == value;
        }
        private static bool JsonInt(JObject json, string name, int value)
        {
            // The token is read as a long, so an integer too large for int compares unequal
            // instead of overflowing.
            return json[name] != null && json[name].Type == JTokenType.Integer && (long)json[name] == value;
        }
        /// <summary>
        /// Backoff with the failure count capped at 7: 15, 30, 60, 120, 240 and 480 seconds, then
        /// 900 (960 capped). The result has 0 to 999 ms of jitter from the monotonic clock, so the
        /// third failure without Retry-After returns between 60000 and 60999.
        /// </summary>
        private int CloudEventBackoff(HttpResult http)
        {
            lock (_sync)
            {
                _cloudEventFailures = Math.Min(7, _cloudEventFailures + 1);
                double delay = Math.Min(900, 15 * Math.Pow(2, _cloudEventFailures - 1));
                // 404 and 405 jump straight to the 15-minute maximum.
                if (http != null && (http.StatusCode == 404 || http.StatusCode == 405)) delay = 900;
                // Retry-After can only lengthen the delay, and at most to one day. A value of 0
                // leaves the computed delay unchanged.
                if (http != null) delay = Math.Max(delay, Math.Min(86400, http.RetryAfterSeconds));
                return (int)(delay * 1000) + (int)(GetMonotonicMilliseconds() % 1000);
            }
        }
        /// <summary>
        /// Runs ValidateNow on a pool thread and discards any exception it throws.
        /// </summary>
        private void QueueValidation()
        {
            ThreadPool.QueueUserWorkItem(delegate (object ignored)
            {
                try { ValidateNow(); } catch { }
            });
        }

        /// <summary>
        /// At most one sync runs at a time, and none runs while _trustedTimeRemainingMs is still
        /// positive. The in-progress flag is set under the lock before queueing, so two callers
        /// cannot both queue a sync.
        /// </summary>
        private void QueueTrustedTimeSync()
        {
            lock (_sync)
            {
                if (_disposed || _trustedTimeSyncInProgress || _trustedTimeRemainingMs > 0)
                {
                    return;
                }
                _trustedTimeSyncInProgress = true;
            }

            ThreadPool.QueueUserWorkItem(delegate (object ignored)
            {
                DateTime? serverUtc = null;
                try
                {
                    // An exception is treated the same as a null result, which schedules a retry.
                    serverUtc = TryGetTrustedServerUtc();
                }
                catch
                {
                }

                lock (_sync)
                {
                    // After dispose the flag is cleared and the thread returns without applying
                    // the time or notifying.
                    if (_disposed)
                    {
                        _trustedTimeSyncInProgress = false;
                        return;
                    }

                    _trustedTimeSyncInProgress = false;
                    if (serverUtc.HasValue)
                    {
                        ApplyTrustedServerTimeLocked(serverUtc.Value);
                        // Success schedules the next sync after TrustedTimeSyncPeriod and saves
                        // the state, ignoring save errors. Failure retries after
                        // TemporaryFailureRetry.
                        _trustedTimeRemainingMs = (long)TrustedTimeSyncPeriod.TotalMilliseconds;
                        TrySaveLockedNoThrow();
                    }
                    else
                    {
                        _trustedTimeRemainingMs = (long)TemporaryFailureRetry.TotalMilliseconds;
                    }
                }

                NotifyStateChanged();
            });
        }
        /// <summary>
        /// Throws when the MAC is "UNKNOWN". The model falls back to the device platform when it is
        /// blank or "Unknown". Model and serial are normalized before hashing, so the hash and the
        /// stored components always agree.
        /// </summary>
        private FingerprintInfo CaptureFingerprint()
        {
            string mac = GetProcessorMacAddress();
            if (mac == "UNKNOWN")
            {
                throw new InvalidOperationException("Processor MAC address is unavailable.");
            }
            string processorModel = SafeRead(delegate
            {
                string model = GetProcessorModel();
                return !String.IsNullOrWhiteSpace(model) && model != "Unknown"
                    ? model
                    : Convert.ToString(CrestronEnvironment.DevicePlatform);
            });
            string processorSerial = SafeRead(delegate { return GetProcessorSerial(); });
            processorModel = NormalizeComponent(processorModel);
            processorSerial = NormalizeComponent(processorSerial);
            return new FingerprintInfo
            {
                Version = 1,
                MacAddress = mac,
                ProcessorModel = processorModel,
                ProcessorSerial = processorSerial,
                Hash = CanonicalFingerprint(_packageCode, mac, processorSerial, processorModel)
            };
        }
        /// <summary>
        /// An error while listing one pattern is ignored, and the other pattern is still tried.
        /// </summary>
        private bool HasAnyLegacyStateFiles()
        {
            if (!Directory.Exists(StorageDirectory)) return false;
            string prefix = SafeFile(_packageCode) + "_";
            foreach (string pattern in new[] { prefix + "*.license.json", prefix + "*.license.json.bak" })
            {
                try { string[] matches = Directory.GetFiles(StorageDirectory, pattern); if (matches != null && matches.Length > 0) return true; }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// Returns the first candidate that passes every check in TryLoadPath, so a damaged main
        /// file falls through to its backup and then to the legacy paths.
        /// </summary>
        private RuntimeState TryLoadState()
        {
            RuntimeState state = TryLoadPath(GetStorePath());
            if (state != null) { return state; }
            state = TryLoadPath(GetBackupPath());
            if (state != null) { return state; }
            state = TryLoadPath(GetLegacyStorePath());
            if (state != null) { return state; }
            state = TryLoadPath(GetLegacyBackupPath());
            if (state != null) { return state; }
            return TryLoadEnumeratedLegacyState();
        }
        /// <summary>
        /// Candidates are deduplicated by normalized path. Files matching the main pattern come
        /// before .bak files, and within a pattern they keep the order Directory.GetFiles returned.
        /// </summary>
        private RuntimeState TryLoadEnumeratedLegacyState()
        {
            if (!Directory.Exists(StorageDirectory))
            {
                return null;
            }
            var candidates = new System.Collections.Generic.List<string>();
            string prefix = SafeFile(_packageCode) + "_";
            string[] patterns = new[] { prefix + "*.license.json", prefix + "*.license.json.bak" };
            for (int idx = 0; idx < patterns.Length; idx++)
            {
                string[] matches;
                try
                {
                    matches = Directory.GetFiles(StorageDirectory, patterns[idx]);
                }
                catch
                {
                    continue;
                }
                if (matches == null)
                {
                    continue;
                }
                for (int fileIndex = 0; fileIndex < matches.Length; fileIndex++)
                {
                    string candidate = NormalizeEnumeratedPath(matches[fileIndex]);
                    if (!String.IsNullOrWhiteSpace(candidate) && !candidates.Contains(candidate))
                    {
                        candidates.Add(candidate);
                    }
                }
            }
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                RuntimeState state = TryLoadPath(candidates[candidateIndex]);
                if (state != null)
                {
                    return state;
                }
            }
            return null;
        }
        /// <summary>
        /// Backslashes become forward slashes. A value that is absolute or contains a slash is kept
        /// as it is, and a bare name like "Pkg_a.license.json" becomes StorageDirectory +
        /// "/Pkg_a.license.json".
        /// </summary>
        private static string NormalizeEnumeratedPath(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return String.Empty;
            }
            string normalized = value.Trim().Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                return normalized;
            }
            if (normalized.IndexOf('/') >= 0)
            {
                return normalized;
            }
            return StorageDirectory + "/" + normalized;
        }
        /// <summary>
        /// Returns null on any failure, including exceptions from reading, parsing or decoding, so
        /// TryLoadState moves on to the next path. It accepts the current SchemaVersion and schemas
        /// 1, 2 and 3.
        /// </summary>
        private RuntimeState TryLoadPath(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                StoredRecord record = JsonConvert.DeserializeObject<StoredRecord>(ReadAllText(path));
                if (record == null || (record.SchemaVersion != SchemaVersion && record.SchemaVersion != 3 && record.SchemaVersion != 1 && record.SchemaVersion != 2))
                {
                    return null;
                }
                if (!String.Equals(record.PackageCode, _packageCode, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                string normalizedMac = NormalizeMac(record.ProcessorMac);
                if (normalizedMac == "UNKNOWN")
                {
                    return null;
                }
                // The guard is recomputed from the record's own fields, so changing any covered
                // field after saving makes this check fail.
                if (!String.Equals(record.Guard, BuildGuard(record), StringComparison.Ordinal))
                {
                    return null;
                }
                string clearKey;
                string clearToken;
                // Schema 3 and later store model and serial. The fingerprint is recomputed from
                // them and must equal the stored one.
                if (record.SchemaVersion >= 3)
                {
                    if (String.IsNullOrWhiteSpace(record.ProcessorModel) || String.IsNullOrWhiteSpace(record.ProcessorSerial) || String.IsNullOrWhiteSpace(record.ProcessorFingerprint))
                    {
                        return null;
                    }
                    string recordModel = NormalizeComponent(record.ProcessorModel);
                    string recordSerial = NormalizeComponent(record.ProcessorSerial);
                    string recordFingerprint = CanonicalFingerprint(_packageCode, normalizedMac, recordSerial, recordModel);
                    if (!String.Equals(recordFingerprint, record.ProcessorFingerprint, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    string currentSerial = NormalizeComponent(GetProcessorSerial());
                    // A serial mismatch rejects the record only when both serials are known.
                    if (currentSerial != "UNKNOWN" && recordSerial != "UNKNOWN" && !String.Equals(currentSerial, recordSerial, StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    if (!IsCurrentProcessorMac(normalizedMac) || (recordModel != "UNKNOWN" && _fingerprint.ProcessorModel != "UNKNOWN" && recordModel != _fingerprint.ProcessorModel))
                    {
                        return null;
                    }
                    // The client adopts the record's identity, so later saves write the same
                    // model, serial and hash back.
                    _fingerprint = new FingerprintInfo
                    {
                        Version = 1,
                        MacAddress = normalizedMac,
                        ProcessorModel = recordModel,
                        ProcessorSerial = recordSerial,
                        Hash = recordFingerprint
                    };
                    // Decoding is keyed on the normalized MAC. A file from another processor
                    // decodes to different bytes and fails the hash checks below.
                    clearKey = UnprotectV3(record.ProtectedLicenseKey, "KEY", normalizedMac);
                    clearToken = UnprotectV3(record.ProtectedActivationToken, "TOKEN", normalizedMac);
                }
                else
                {
                    // Older schemas check only the MAC. Their decoding is also keyed on the stored
                    // fingerprint text.
                    if (!IsCurrentProcessorMac(normalizedMac))
                    {
                        return null;
                    }
                    FingerprintInfo legacyFingerprint;
                    if (TryRecoverLegacyFingerprint(normalizedMac, record.ProcessorFingerprint, out legacyFingerprint))
                    {
                        _fingerprint = legacyFingerprint;
                    }
                    clearKey = UnprotectLegacy(record.ProtectedLicenseKey, "KEY", normalizedMac, record.ProcessorFingerprint);
                    clearToken = UnprotectLegacy(record.ProtectedActivationToken, "TOKEN", normalizedMac, record.ProcessorFingerprint);
                }
                // The stored hashes of the decoded key and token must match, which catches a wrong
                // decoding key as well as edited protected values.
                if (!String.Equals(record.LicenseKeyHash, Hash(clearKey), StringComparison.Ordinal))
                {
                    return null;
                }
                if (!String.Equals(record.ActivationTokenHash, Hash(clearToken), StringComparison.Ordinal))
                {
                    return null;
                }
                // Negative counters are clamped to zero. Status, Message and ConnectivityStatus
                // are not stored, so they start empty or "Unknown". SourceSchemaVersion keeps the
                // schema the file was read from.
                return new RuntimeState
                {
                    SourceSchemaVersion = record.SchemaVersion,
                    OperationGeneration = record.OperationGeneration,
                    LicenseKey = clearKey,
                    ActivationToken = clearToken,
                    IssuedUtc = ParseUtc(record.IssuedUtc),
                    LeaseExpiresUtc = ParseUtc(record.LeaseExpiresUtc),
                    GraceExpiresUtc = ParseUtc(record.GraceExpiresUtc),
                    LastSuccessUtc = ParseUtc(record.LastSuccessUtc),
                    EntitlementStatus = SafeDefault(record.EntitlementStatus, "unknown"),
                    ActivationStatus = SafeDefault(record.ActivationStatus, "unknown"),
                    Revoked = record.Revoked,
                    RevokedUtc = ParseUtc(record.RevokedUtc),
                    TrialStartedUtc = ParseUtc(record.TrialStartedUtc),
                    TrialExpiresUtc = ParseUtc(record.TrialExpiresUtc),
                    TrialHighestObservedUtc = ParseUtc(record.TrialHighestObservedUtc),
                    TrialConsumed = record.TrialConsumed,
                    TrialClockRollbackDetected = record.TrialClockRollbackDetected,
                    TrialElapsedMs = Math.Max(0L, record.TrialElapsedMs),
                    LeaseRemainingMs = Math.Max(0L, record.LeaseRemainingMs),
                    GraceRemainingMs = Math.Max(0L, record.GraceRemainingMs),
                    CounterLastTickMs = Math.Max(0L, record.CounterLastTickMs),
                    TrustedServerUtc = ParseUtc(record.TrustedServerUtc),
                    TrustedTrialElapsedMs = Math.Max(0L, record.TrustedTrialElapsedMs),
                    TrustedLeaseRemainingMs = Math.Max(0L, record.TrustedLeaseRemainingMs),
                    TrustedGraceRemainingMs = Math.Max(0L, record.TrustedGraceRemainingMs),
                    Status = String.Empty,
                    ConnectivityStatus = "Unknown",
                    Message = String.Empty
                };
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// The caller must hold _sync. Counters are advanced first so the saved remaining times are
        /// current; any failure is returned as its message instead of thrown.
        /// </summary>
        private bool TrySaveLocked(out string error)
        {
            try
            {
                AdvanceCountersLocked();
                SaveState(_state);
                error = String.Empty;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Same as TrySaveLocked, but all failures are ignored.
        /// </summary>
        private void TrySaveLockedNoThrow()
        {
            try
            {
                AdvanceCountersLocked();
                SaveState(_state);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Always writes the current SchemaVersion and the current _fingerprint, so loading an
        /// older file and saving it migrates it. TrialClockRollbackDetected is always written as
        /// false.
        /// </summary>
        private void SaveState(RuntimeState state)
        {
            EnsureStorageDirectory();
            StoredRecord record = new StoredRecord
            {
                SchemaVersion = SchemaVersion,
                OperationGeneration = state.OperationGeneration,
                PackageCode = _packageCode,
                ProcessorMac = _fingerprint.MacAddress,
                ProcessorModel = _fingerprint.ProcessorModel,
                ProcessorSerial = _fingerprint.ProcessorSerial,
                ProcessorFingerprint = _fingerprint.Hash,
                ProtectedLicenseKey = ProtectV3(state.LicenseKey, "KEY", _fingerprint.MacAddress),
                ProtectedActivationToken = ProtectV3(state.ActivationToken, "TOKEN", _fingerprint.MacAddress),
                LicenseKeyHash = Hash(state.LicenseKey),
                ActivationTokenHash = Hash(state.ActivationToken),
                IssuedUtc = UtcText(state.IssuedUtc),
                LeaseExpiresUtc = UtcText(state.LeaseExpiresUtc),
                GraceExpiresUtc = UtcText(state.GraceExpiresUtc),
                LastSuccessUtc = UtcText(state.LastSuccessUtc),
                EntitlementStatus = SafeDefault(state.EntitlementStatus, "unknown"),
                ActivationStatus = SafeDefault(state.ActivationStatus, "unknown"),
                Revoked = state.Revoked,
                RevokedUtc = UtcText(state.RevokedUtc),
                TrialStartedUtc = UtcText(state.TrialStartedUtc),
                TrialExpiresUtc = UtcText(state.TrialExpiresUtc),
                TrialHighestObservedUtc = UtcText(state.TrialHighestObservedUtc),
                TrialConsumed = state.TrialConsumed,
                TrialClockRollbackDetected = false,
                TrialElapsedMs = Math.Max(0L, state.TrialElapsedMs),
                LeaseRemainingMs = Math.Max(0L, state.LeaseRemainingMs),
                GraceRemainingMs = Math.Max(0L, state.GraceRemainingMs),
                CounterLastTickMs = Math.Max(0L, state.CounterLastTickMs),
                TrustedServerUtc = UtcText(state.TrustedServerUtc),
                TrustedTrialElapsedMs = Math.Max(0L, state.TrustedTrialElapsedMs),
                TrustedLeaseRemainingMs = Math.Max(0L, state.TrustedLeaseRemainingMs),
                TrustedGraceRemainingMs = Math.Max(0L, state.TrustedGraceRemainingMs)
            };
            // The guard must be computed after every other field is set, because it hashes them.
            record.Guard = BuildGuard(record);
            string json = JsonConvert.SerializeObject(record, Formatting.None);
            string path = GetStorePath();
            // A unique temp name keeps concurrent or leftover writes from colliding.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backupPath = GetBackupPath();
            WriteAllText(tempPath, json);
            // The file is read back and its guard checked before it replaces the live store.
            StoredRecord verified = JsonConvert.DeserializeObject<StoredRecord>(ReadAllText(tempPath));
            if (verified == null || !String.Equals(verified.Guard, BuildGuard(verified), StringComparison.Ordinal))
            {
                DeleteIfExists(tempPath);
                throw new InvalidOperationException("The temporary license receipt did not verify.");
            }
            try
            {
                // Rotation: the old backup is deleted, the current file becomes the backup, and
                // the temp file becomes current. If a step fails in between, the backup remains,
                // and TryLoadState reads it second.
                DeleteIfExists(backupPath);
                if (File.Exists(path))
                {
                    File.Move(path, backupPath);
                }
                File.Move(tempPath, path);
                string legacyPath = GetLegacyStorePath();
                string legacyBackupPath = GetLegacyBackupPath();
                // Legacy files are removed after a successful write, unless the legacy path is the
                // current store path.
                if (!String.Equals(legacyPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    DeleteIfExists(legacyPath);
                    DeleteIfExists(legacyBackupPath);
                }
            }
            finally
            {
                // Clears the temp file if a move failed. After a successful move nothing is left
                // at that path.
                DeleteIfExists(tempPath);
            }
        }
        /// <summary>
        /// A null value is stored as the encoding of an empty string.
        /// </summary>
        private string ProtectV3(string clearText, string purpose, string processorMac)
        {
            byte[] plain = Encoding.UTF8.GetBytes(clearText ?? String.Empty);
            return Convert.ToBase64String(TransformV3(plain, purpose, processorMac));
        }
        /// <summary>
        /// Blank input decodes to an empty string. Text that is not valid Base64 throws, which
        /// TryLoadPath turns into a rejected record.
        /// </summary>
        private string UnprotectV3(string protectedText, string purpose, string processorMac)
        {
            if (String.IsNullOrWhiteSpace(protectedText)) return String.Empty;
            byte[] cipher = Convert.FromBase64String(protectedText);
            return Encoding.UTF8.GetString(TransformV3(cipher, purpose, processorMac));
        }
        /// <summary>
        /// XORs the input with a keystream of SHA-256 hashes, one per 32-byte block, so the same
        /// call both encodes and decodes. For 40 bytes, block 0 covers bytes 0 to 31 and block 1
        /// covers bytes 32 to 39. The output always has the input's length.
        /// </summary>
        private byte[] TransformV3(byte[] input, string purpose, string processorMac)
        {
            if (input == null || input.Length == 0)
            {
                return new byte[0];
            }
            byte[] output = new byte[input.Length];
            int position = 0;
            int block = 0;
            string macAddress = NormalizeMac(processorMac);
            while (position < input.Length)
            {
                // The "|3|" segment and the absence of the fingerprint keep this keystream
                // separate from TransformLegacy's.
                string material = "PRIRIVIO_LICENSE_CIPHER_V1|3|" + _packageCode + "|" + macAddress + "|" + purpose + "|" + block.ToString();
                byte[] mask;
                using (SHA256 sha = SHA256.Create())
                {
                    mask = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                }
                for (int maskIndex = 0; maskIndex < mask.Length && position < input.Length; maskIndex++, position++)
                {
                    output[position] = (byte)(input[position] ^ mask[maskIndex]);
                }
                block++;
            }
            return output;
        }
        private string UnprotectLegacy(string protectedText, string purpose, string processorMac, string processorFingerprint)
        {
            if (String.IsNullOrWhiteSpace(protectedText))
            {
                return String.Empty;
            }
            byte[] cipher = Convert.FromBase64String(protectedText);
            byte[] plain = TransformLegacy(cipher, purpose, processorMac, processorFingerprint);
            return Encoding.UTF8.GetString(plain);
        }
        /// <summary>
        /// Same XOR scheme as TransformV3, but keyed also on the stored fingerprint, which schemas
        /// below 3 require.
        /// </summary>
        private byte[] TransformLegacy(byte[] input, string purpose, string processorMac, string processorFingerprint)
        {
            if (input == null || input.Length == 0)
            {
                return new byte[0];
            }
            byte[] output = new byte[input.Length];
            int position = 0;
            int block = 0;
            while (position < input.Length)
            {
                string material = "PRIRIVIO_LICENSE_CIPHER_V1|" + _packageCode + "|" + NormalizeMac(processorMac) + "|" + Safe(processorFingerprint) + "|" + purpose + "|" + block.ToString();
                byte[] mask;
                using (SHA256 sha = SHA256.Create())
                {
                    mask = sha.ComputeHash(Encoding.UTF8.GetBytes(material));
                }
                for (int maskIndex = 0; maskIndex < mask.Length && position < input.Length; maskIndex++, position++)
                {
                    output[position] = (byte)(input[position] ^ mask[maskIndex]);
                }
                block++;
            }
            return output;
        }
        /// <summary>
        /// Fields are appended by schema, so a record verifies against exactly the fields its
        /// schema had. Booleans are rendered as True or False by string concatenation.
        /// </summary>
        private string BuildGuard(StoredRecord record)
        {
            string material = record.SchemaVersion + "|" + Safe(record.PackageCode) + "|" + Safe(record.ProcessorMac) + "|" + Safe(record.ProcessorFingerprint) + "|" + Safe(record.ProtectedLicenseKey) + "|" + Safe(record.ProtectedActivationToken) + "|" + Safe(record.LicenseKeyHash) + "|" + Safe(record.ActivationTokenHash) + "|" + Safe(record.IssuedUtc) + "|" + Safe(record.LeaseExpiresUtc) + "|" + Safe(record.GraceExpiresUtc) + "|" + Safe(record.LastSuccessUtc) + "|" + Safe(record.EntitlementStatus) + "|" + Safe(record.ActivationStatus) + "|" + record.Revoked + "|" + Safe(record.RevokedUtc);
            if (record.SchemaVersion >= 2)
            {
                material += "|" + Safe(record.TrialStartedUtc) + "|" + Safe(record.TrialExpiresUtc) + "|" + Safe(record.TrialHighestObservedUtc) + "|" + record.TrialConsumed + "|" + record.TrialClockRollbackDetected;
            }
            if (record.SchemaVersion >= 3)
            {
                material += "|" + Safe(record.ProcessorModel) + "|" + Safe(record.ProcessorSerial) + "|" + record.TrialElapsedMs + "|" + record.LeaseRemainingMs + "|" + record.GraceRemainingMs + "|" + record.CounterLastTickMs + "|" + Safe(record.TrustedServerUtc) + "|" + record.TrustedTrialElapsedMs + "|" + record.TrustedLeaseRemainingMs + "|" + record.TrustedGraceRemainingMs;
            }
            if (record.SchemaVersion >= 4)
            {
                material += "|" + record.OperationGeneration;
            }
            return Hash(material + "|PRIRIVIO_LICENSE_STORE_V1");
        }
        /// <summary>
        /// Only a name resolution failure on the primary URL moves on to the secondary URL. Any
        /// other WebException, any non-web exception, or a failure on the last URL propagates
        /// immediately.
        /// </summary>
        private HttpResult PostWithDnsFallback(string json, string endpointPath = "/api/license/processor-validate", int timeoutMs = 10000)
        {
            string[] bases = new[]
            {
                PrimaryServerBaseUrl + endpointPath,
                SecondaryServerBaseUrl + endpointPath
            };
            Exception first = null;
            for (int attempt = 0; attempt < bases.Length; attempt++)
            {
                try
                {
                    return PostJson(bases[attempt], json, timeoutMs);
                }
                catch (WebException ex)
                {
                    first = ex;
                    if (ex.Status != WebExceptionStatus.NameResolutionFailure || attempt == bases.Length - 1)
                    {
                        throw;
                    }
                }
            }
            throw first ?? new WebException("No PririVio licensing endpoint was available.");
        }

        /// <summary>
        /// Rejects any URL that is not absolute HTTPS before anything is sent.
        /// </summary>
        private HttpResult PostJson(string url, string json, int timeoutMs = 10000)
        {
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || !String.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The licensing endpoint must use HTTPS.");
            }
            try
            {
                // These ServicePointManager settings apply to the whole process. A failure to set
                // them is ignored.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(parsed);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "PririVio-" + _packageCode + "-Crestron/1";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.KeepAlive = false;
            // Redirects are not followed, so a 3xx reply comes back as its own status code.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            byte[] payload = Encoding.UTF8.GetBytes(json ?? String.Empty);
            request.ContentLength = payload.Length;
            using (System.IO.Stream stream = request.GetRequestStream())
            {
                stream.Write(payload, 0, payload.Length);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadResponseBody(response),
                        RetryAfterSeconds = RetryAfter(response.Headers["Retry-After"])
                    };
                }
            }
            catch (WebException ex)
            {
                // Error statuses raise a WebException that carries the response. Those are
                // returned as normal results so callers can read 4xx and 5xx codes, while timeouts
                // and other failures without a response are rethrown.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw;
                using (response)
                {
                    return new HttpResult
                    {
                        StatusCode = (int)response.StatusCode,
                        Body = ReadResponseBody(response),
                        RetryAfterSeconds = RetryAfter(response.Headers["Retry-After"])
                    };
                }
            }
        }
    }
}
