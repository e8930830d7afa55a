/*
 * Defines the data shapes the license client uses, nested inside PririVioLicenseClient. Snapshot
 * and OperationResult are the public results handed to callers. RuntimeState holds the client's
 * private in-memory license state. StoredRecord is that state's persisted JSON form, with
 * timestamps kept as strings and the license key and token held only as protected and hashed
 * values. ValidateRequest and ValidateResponse are the JSON bodies sent to and read from the
 * validation service, and HttpResult carries a raw HTTP reply.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        public sealed partial class Snapshot
        {
            /// <summary>
            /// Trial time is reported here in whole minutes as int, while RuntimeState and
            /// StoredRecord count it in milliseconds as long.
            /// </summary>
            public DateTime? CommissioningTrialStartedUtc { get; set; }
            public DateTime? CommissioningTrialExpiresUtc { get; set; }
            public int CommissioningTrialRemainingMinutes { get; set; }
            public int CommissioningTrialElapsedMinutes { get; set; }
            public bool CommissioningTrialConsumed { get; set; }
            public bool CommissioningTrialClockRollbackDetected { get; set; }
            public bool Revoked { get; set; }
            /// <summary>
            /// Kept as a string rather than a flag, so it can carry a confirmation value beyond the
            /// Revoked bool.
            /// </summary>
            public string CloudRevocationConfirmation { get; set; }
            public string EntitlementStatus { get; set; }
            public string ActivationStatus { get; set; }

            /// <summary>
            /// Lease and grace expiry are nullable, so a snapshot can report no lease at all
            /// instead of a default DateTime.
            /// </summary>
            public DateTime? LeaseExpiresUtc { get; set; }
            public DateTime? GraceExpiresUtc { get; set; }
            public int LeaseRemainingMinutes { get; set; }
            public int GraceRemainingMinutes { get; set; }
            /// <summary>
            /// Both ClockAuthority and TrustedServerUtc are strings or nullable, so nothing here
            /// forces a server time to be present.
            /// </summary>
            public string ClockAuthority { get; set; }
            public DateTime? TrustedServerUtc { get; set; }
            public DateTime? LastCheckUtc { get; set; }
            public DateTime? LastSuccessUtc { get; set; }
            public string EndpointUrl { get; set; }
            public string AccountUrl { get; set; }
        }

        /// <summary>
        /// Result of a client operation, built through Ok or Fail or by setting the extra fields
        /// directly.
        /// </summary>
        public sealed class OperationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string CurrentCloudLicenseState { get; set; }
            public bool ConfirmationTimedOut { get; set; }

            /// <summary>
            /// The pending flag and correlation id are separate from Success, so a caller can see a
            /// cloud action still waiting even when Success is false.
            /// </summary>
            public bool CloudActionPending { get; set; }
            public string CorrelationId { get; set; }
            /// <summary>
            /// Null means no upstream HTTP status was recorded, which is different from a real
            /// status code.
            /// </summary>
            public int? UpstreamStatusCode { get; set; }
            public string ErrorCategory { get; set; }

            /// <summary>
            /// A null message becomes string.Empty, so callers can use Message without a null
            /// check.
            /// </summary>
            public static OperationResult Ok(string message)
            {
                return new OperationResult { Success = true, Message = message ?? string.Empty };
            }

            /// <summary>
            /// Same null-to-empty rule as Ok, with Success left false.
            /// </summary>
            public static OperationResult Fail(string message)
            {
                return new OperationResult { Success = false, Message = message ?? string.Empty };
            }
        }

        /// <summary>
        /// Mutable state with public fields and no locking of its own.
        /// </summary>
        private sealed class RuntimeState
        {
            /// <summary>
            /// Paired with the stored "operation_generation" value.
            /// </summary>
            public long OperationGeneration;
            public int SourceSchemaVersion;
            /// <summary>
            /// LicenseKey and ActivationToken are plain here, while StoredRecord keeps only
            /// protected and hashed forms of them.
            /// </summary>
            public string LicenseKey;
            public string ActivationToken;
            public string Status;
            public string ConnectivityStatus;
            public string Message;
            public string EntitlementStatus;
            public string ActivationStatus;
            public DateTime? IssuedUtc;
            public DateTime? LeaseExpiresUtc;
            public DateTime? GraceExpiresUtc;
            public DateTime? LastCheckUtc;
            public DateTime? LastSuccessUtc;
            public bool Revoked;
            public DateTime? RevokedUtc;
            public DateTime? TrialStartedUtc;
            public DateTime? TrialExpiresUtc;
            /// <summary>
            /// Kept with TrialClockRollbackDetected, so the highest UTC time seen can be compared
            /// with later readings.
            /// </summary>
            public DateTime? TrialHighestObservedUtc;
            public bool TrialClockRollbackDetected;
            /// <summary>
            /// Millisecond counters, with a Trusted* twin for each one just below.
            /// </summary>
            public long TrialElapsedMs;
            public long LeaseRemainingMs;
            public long GraceRemainingMs;
            public long CounterLastTickMs;
            public DateTime? TrustedServerUtc;
            public long TrustedTrialElapsedMs;
            public long TrustedLeaseRemainingMs;
            public long TrustedGraceRemainingMs;
            public bool TrialConsumed;
            public bool RuntimeLicensed;
        }

        /// <summary>
        /// Hardware identity sent to the validation service. Version is sent as fingerprint_version
        /// and Hash as processor_fingerprint.
        /// </summary>
        private sealed class FingerprintInfo
        {
            public int Version;
            public string MacAddress;
            public string ProcessorModel;
            public string ProcessorSerial;
            public string Hash;
        }

        /// <summary>
        /// The JsonProperty names form the on-disk contract. Renaming one stops existing stored
        /// records from filling that property, and it then reads as null, false or 0.
        /// </summary>
        private sealed class StoredRecord
        {
            [JsonProperty("operation_generation")] public long OperationGeneration { get; set; }

            [JsonProperty("schema_version")] public int SchemaVersion { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("processor_mac")] public string ProcessorMac { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("processor_model")] public string ProcessorModel { get; set; }
            [JsonProperty("processor_serial")] public string ProcessorSerial { get; set; }
            /// <summary>
            /// Secrets are stored twice, once protected and once hashed. The plain LicenseKey and
            /// ActivationToken appear only in RuntimeState.
            /// </summary>
            [JsonProperty("protected_license_key")] public string ProtectedLicenseKey { get; set; }
            [JsonProperty("protected_activation_token")] public string ProtectedActivationToken { get; set; }
            [JsonProperty("license_key_hash")] public string LicenseKeyHash { get; set; }
            [JsonProperty("activation_token_hash")] public string ActivationTokenHash { get; set; }
            /// <summary>
            /// Dates are strings here but DateTime? in RuntimeState, so loading and saving must
            /// convert them both ways.
            /// </summary>
            [JsonProperty("issued_utc")] public string IssuedUtc { get; set; }
            [JsonProperty("lease_expires_utc")] public string LeaseExpiresUtc { get; set; }
            [JsonProperty("grace_expires_utc")] public string GraceExpiresUtc { get; set; }
            [JsonProperty("last_success_utc")] public string LastSuccessUtc { get; set; }
            [JsonProperty("entitlement_status")] public string EntitlementStatus { get; set; }
            [JsonProperty("activation_status")] public string ActivationStatus { get; set; }
            [JsonProperty("revoked")] public bool Revoked { get; set; }
            [JsonProperty("revoked_utc")] public string RevokedUtc { get; set; }
            [JsonProperty("trial_started_utc")] public string TrialStartedUtc { get; set; }
            [JsonProperty("trial_expires_utc")] public string TrialExpiresUtc { get; set; }
            [JsonProperty("trial_highest_observed_utc")] public string TrialHighestObservedUtc { get; set; }
            [JsonProperty("trial_consumed")] public bool TrialConsumed { get; set; }
            [JsonProperty("trial_clock_rollback_detected")] public bool TrialClockRollbackDetected { get; set; }
            [JsonProperty("trial_elapsed_ms")] public long TrialElapsedMs { get; set; }
            [JsonProperty("lease_remaining_ms")] public long LeaseRemainingMs { get; set; }
            [JsonProperty("grace_remaining_ms")] public long GraceRemainingMs { get; set; }
            [JsonProperty("counter_last_tick_ms")] public long CounterLastTickMs { get; set; }
            [JsonProperty("trusted_server_utc")] public string TrustedServerUtc { get; set; }
            [JsonProperty("trusted_trial_elapsed_ms")] public long TrustedTrialElapsedMs { get; set; }
            [JsonProperty("trusted_lease_remaining_ms")] public long TrustedLeaseRemainingMs { get; set; }
            [JsonProperty("trusted_grace_remaining_ms")] public long TrustedGraceRemainingMs { get; set; }
            /// <summary>
            /// Part of the serialized record under "guard". Any change to the other fields must
            /// keep working with how it is produced and checked.
            /// </summary>
            [JsonProperty("guard")] public string Guard { get; set; }
        }

        /// <summary>
        /// JSON body for a validation call, built from FingerprintInfo and the runtime license
        /// values.
        /// </summary>
        private sealed class ValidateRequest
        {
            /// <summary>
            /// A getter-only property that always sends the enclosing class's ConfirmationProtocol
            /// value, so callers cannot set it.
            /// </summary>
            [JsonProperty("confirmation_protocol")] public string ConfirmationCapability { get { return ConfirmationProtocol; } }

            [JsonProperty("mac_address")] public string MacAddress { get; set; }
            [JsonProperty("license_key")] public string LicenseKey { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("fingerprint_version")] public int FingerprintVersion { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("processor_model")] public string ProcessorModel { get; set; }
            [JsonProperty("processor_serial")] public string ProcessorSerial { get; set; }
            [JsonProperty("driver_version")] public string DriverVersion { get; set; }
            /// <summary>
            /// NullValueHandling.Ignore leaves the "activation_token" key out entirely when the
            /// token is null, rather than sending it as null.
            /// </summary>
            [JsonProperty("activation_token", NullValueHandling = NullValueHandling.Ignore)] public string ActivationToken { get; set; }
        }

        private sealed class ValidateResponse
        {
            /// <summary>
            /// Kept as raw JObject and JToken, so their structure is not checked when the response
            /// is deserialized.
            /// </summary>
            [JsonProperty("confirmation")] public JObject Confirmation { get; set; }
            [JsonProperty("event_ack_required")] public JToken EventAckRequired { get; set; }
            /// <summary>
            /// A missing "ok" reads as false, and a missing "fingerprint_version" reads as 0,
            /// because these are non-nullable value types.
            /// </summary>
            [JsonProperty("ok")] public bool Ok { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("status")] public string Status { get; set; }
            [JsonProperty("package_code")] public string PackageCode { get; set; }
            [JsonProperty("mac_address")] public string MacAddress { get; set; }
            [JsonProperty("fingerprint_version")] public int FingerprintVersion { get; set; }
            [JsonProperty("processor_fingerprint")] public string ProcessorFingerprint { get; set; }
            [JsonProperty("activation_token", NullValueHandling = NullValueHandling.Ignore)] public string ActivationToken { get; set; }
            /// <summary>
            /// Newtonsoft parses these into DateTime?, so absent or null values stay null.
            /// </summary>
            [JsonProperty("issued_at")] public DateTime? IssuedAt { get; set; }
            [JsonProperty("lease_expires_at")] public DateTime? LeaseExpiresAt { get; set; }
            [JsonProperty("grace_expires_at")] public DateTime? GraceExpiresAt { get; set; }
            [JsonProperty("entitlement_status")] public string EntitlementStatus { get; set; }
            [JsonProperty("activation_status")] public string ActivationStatus { get; set; }
            [JsonProperty("revoked")] public bool Revoked { get; set; }
            [JsonProperty("revoked_at")] public DateTime? RevokedAt { get; set; }
        }

        /// <summary>
        /// Plain reply holder: the status code, the retry delay in seconds (fractional values
        /// allowed) and the raw body text.
        /// </summary>
        internal sealed class HttpResult
        {
            public int StatusCode;
            public double RetryAfterSeconds;
            public string Body;
        }
    }
}
