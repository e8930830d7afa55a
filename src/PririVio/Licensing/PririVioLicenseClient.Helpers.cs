using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp.CrestronIO;

namespace PririVio.Licensing
{
    public sealed partial class PririVioLicenseClient : IDisposable
    {
        #region Processor identity

        /// <summary>
        /// The IPv4 address of the first running network adapter that has one, loopback aside.
        /// Empty when the processor is not on a network yet.
        /// </summary>
        public static string GetLocalIPv4Address()
        {
            try
            {
                foreach (NetworkInterface adapter in ProcessorAdapters())
                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
                            return address.Address.ToString();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Read once from the processor's hardware description and cached; "Unknown" when the
        /// processor does not describe itself.
        /// </summary>
        public static string GetProcessorModel()
        {
            lock (ProcessorDiagnosticsSync)
            {
                if (_cachedProcessorModel.Length == 0)
                {
                    string model = FirstLine("/proc/device-tree/model", "/sys/class/dmi/id/product_name");
                    _cachedProcessorModel = string.IsNullOrWhiteSpace(model) ? "Unknown" : model;
                }
                return _cachedProcessorModel;
            }
        }

        private static string GetProcessorSerial()
        {
            string serial = FirstLine("/sys/class/dmi/id/product_serial", "/proc/device-tree/serial-number", "/etc/machine-id");
            return string.IsNullOrWhiteSpace(serial) ? "UNKNOWN" : serial;
        }

        private static string GetProcessorMacAddress()
        {
            try
            {
                NetworkInterface[] adapters = ProcessorAdapters().ToArray();
                // An adapter that carries the processor's IPv4 address is preferred.
                NetworkInterface chosen = adapters.FirstOrDefault(a => a.GetIPProperties().UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork)) ?? adapters.FirstOrDefault();
                return chosen == null ? "UNKNOWN" : NormalizeMac(chosen.GetPhysicalAddress().ToString());
            }
            catch { return "UNKNOWN"; }
        }

        private static bool IsCurrentProcessorMac(string mac)
        {
            string wanted = NormalizeMac(mac);
            if (wanted == "UNKNOWN") return false;
            try { return ProcessorAdapters().Any(a => NormalizeMac(a.GetPhysicalAddress().ToString()) == wanted); }
            catch { return false; }
        }

        /// <summary>
        /// Running adapters with a hardware address, loopback aside.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<NetworkInterface> ProcessorAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(a =>
                a.OperationalStatus == OperationalStatus.Up &&
                a.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                NormalizeMac(a.GetPhysicalAddress().ToString()) != "UNKNOWN");
        }

        private static string FirstLine(params string[] paths)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    string text = Encoding.UTF8.GetString(File.ReadAllBytes(path)).Replace("\0", string.Empty).Trim();
                    if (text.Length > 0) return text.Split('\n')[0].Trim();
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// "aa-bb-cc-dd-ee-ff", "aabbccddeeff" and "AA:BB:CC:DD:EE:FF" all give the last form. Anything
        /// that is not twelve hex digits, or is all zeros, gives "UNKNOWN".
        /// </summary>
        private static string NormalizeMac(string value)
        {
            string hex = Regex.Replace(value ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
            if (hex.Length != 12 || hex == "000000000000" || Regex.IsMatch(value ?? string.Empty, "[^0-9A-Fa-f:.\\- ]")) return "UNKNOWN";
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }

        /// <summary>
        /// Trimmed and upper-cased; blank gives "UNKNOWN".
        /// </summary>
        private static string NormalizeComponent(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim().ToUpperInvariant();
        }

        private static string CanonicalFingerprint(string packageCode, string mac, string serial, string model)
        {
            return Hash("PRIRIVIO_FINGERPRINT_V1|" + NormalizePackageCode(packageCode) + "|" + NormalizeMac(mac) + "|" +
                NormalizeComponent(serial) + "|" + NormalizeComponent(model));
        }

        /// <summary>
        /// A schema 1 or 2 record saved only the fingerprint hash. It is taken over only when this
        /// processor's own parts hash to it.
        /// </summary>
        private bool TryRecoverLegacyFingerprint(string mac, string recordFingerprint, out FingerprintInfo fingerprint)
        {
            fingerprint = null;
            string serial = NormalizeComponent(SafeRead(GetProcessorSerial));
            string model = _fingerprint == null ? NormalizeComponent(SafeRead(GetProcessorModel)) : _fingerprint.ProcessorModel;
            string hash = CanonicalFingerprint(_packageCode, mac, serial, model);
            if (!string.Equals(hash, recordFingerprint, StringComparison.OrdinalIgnoreCase)) return false;
            fingerprint = new FingerprintInfo { Version = 1, MacAddress = NormalizeMac(mac), ProcessorModel = model, ProcessorSerial = serial, Hash = hash };
            return true;
        }

        private static string SafeRead(Func<string> read)
        {
            try { return read(); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The saved identity must still be this processor: its MAC present, its serial unchanged
        /// where both are known, and its hash made from its own parts.
        /// </summary>
        private bool BoundIdentityMatchesCurrent()
        {
            FingerprintInfo f = _fingerprint;
            if (f == null || f.MacAddress == "UNKNOWN" || !IsCurrentProcessorMac(f.MacAddress)) return false;
            string serial = NormalizeComponent(SafeRead(GetProcessorSerial));
            if (serial != "UNKNOWN" && f.ProcessorSerial != "UNKNOWN" && serial != f.ProcessorSerial) return false;
            return string.Equals(f.Hash, CanonicalFingerprint(_packageCode, f.MacAddress, f.ProcessorSerial, f.ProcessorModel), StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Hashes and text

        /// <summary>
        /// SHA-256 of the UTF-8 text as 64 lowercase hex digits; null hashes like empty.
        /// </summary>
        private static string Hash(string value)
        {
            return BytesHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string BytesHash(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(value ?? new byte[0]).Select(b => b.ToString("x2")));
        }

        private static byte[] RawHintFile(string path)
        {
            return File.ReadAllBytes(path);
        }

        private static string ShortHash(string hash)
        {
            return string.IsNullOrEmpty(hash) ? string.Empty : hash.Substring(0, Math.Min(12, hash.Length)).ToUpperInvariant();
        }

        /// <summary>
        /// Only the last four characters of a key are shown, e.g. "••••-3F2A".
        /// </summary>
        private static string MaskKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            string trimmed = key.Trim();
            return "••••-" + trimmed.Substring(Math.Max(0, trimmed.Length - 4));
        }

        /// <summary>
        /// 32 random bytes as 43 unpadded base64url characters, the form Capability accepts.
        /// </summary>
        private static string RandomCapability()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Safe(string value) { return value ?? string.Empty; }

        private static string SafeDefault(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string NormalizePackageCode(string code)
        {
            return (code ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static DateTime? ParseUtc(string value)
        {
            DateTime parsed;
            if (string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed)) return null;
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        private static string UtcText(DateTime? value)
        {
            return value.HasValue ? value.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        #endregion

        #region Storage

        private static string SafeFile(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9_-]", "_");
        }

        private string GetStorePath() { return StorageDirectory + "/" + SafeFile(_packageCode) + ".license.v4.json"; }
        private string GetBackupPath() { return GetStorePath() + ".bak"; }
        /// <summary>
        /// Earlier schemas kept one file per package and MAC, the names HasAnyLegacyStateFiles looks for.
        /// </summary>
        private string GetLegacyStorePath() { return StorageDirectory + "/" + SafeFile(_packageCode) + "_" + SafeFile(_fingerprint == null ? "UNKNOWN" : _fingerprint.MacAddress) + ".license.json"; }
        private string GetLegacyBackupPath() { return GetLegacyStorePath() + ".bak"; }
        private string HintStorePath { get { return GetStorePath() + ".hint-recovery"; } }

        private static void EnsureStorageDirectory()
        {
            if (!Directory.Exists(StorageDirectory)) Directory.CreateDirectory(StorageDirectory);
        }

        private static string ReadAllText(string path)
        {
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8, true)) return reader.ReadToEnd();
        }

        private static void WriteAllText(string path, string text)
        {
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false))) writer.Write(text);
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        #endregion

        #region State and counted time

        private static RuntimeState NewState()
        {
            return new RuntimeState
            {
                SourceSchemaVersion = SchemaVersion,
                LicenseKey = string.Empty,
                ActivationToken = string.Empty,
                Status = "Unknown",
                ConnectivityStatus = "Unknown",
                Message = string.Empty,
                EntitlementStatus = "not_activated",
                ActivationStatus = "not_activated"
            };
        }

        /// <summary>
        /// A loaded record's uptime tick belongs to the process that saved it, so counting restarts
        /// from now; time the package was not running is not counted.
        /// </summary>
        private void MigrateLoadedStateLocked()
        {
            _state.LicenseKey = Safe(_state.LicenseKey);
            _state.ActivationToken = Safe(_state.ActivationToken);
            _state.CounterLastTickMs = GetMonotonicMilliseconds();
            if (_state.TrialElapsedMs >= CommissioningTrialMilliseconds) _state.TrialConsumed = true;
        }

        private static readonly Stopwatch MonotonicClock = Stopwatch.StartNew();

        /// <summary>
        /// Milliseconds of this process's uptime, starting at 1 so that 0 can mean "not started".
        /// </summary>
        private static long GetMonotonicMilliseconds() { return MonotonicClock.ElapsedMilliseconds + 1; }

        /// <summary>
        /// Moves every counter on by the uptime since the last tick: trial time while the trial
        /// runs, lease and grace while a receipt is held, and the validation, persistence and
        /// trusted-time countdowns, queueing a renewal or a trusted-time sync when theirs runs out.
        /// </summary>
        private void AdvanceCountersLocked()
        {
            long now = GetMonotonicMilliseconds();
            long elapsed = _state.CounterLastTickMs <= 0 || now < _state.CounterLastTickMs ? 0 : now - _state.CounterLastTickMs;
            _state.CounterLastTickMs = now;
            if (elapsed == 0) return;
            if (IsCommissioningTrialActiveLocked())
                _state.TrialElapsedMs = Math.Min(CommissioningTrialMilliseconds, _state.TrialElapsedMs + elapsed);
            DateTime utc = DateTime.UtcNow;
            if (!_state.TrialHighestObservedUtc.HasValue || utc > _state.TrialHighestObservedUtc.Value) _state.TrialHighestObservedUtc = utc;
            _state.LeaseRemainingMs = Math.Max(0L, _state.LeaseRemainingMs - elapsed);
            _state.GraceRemainingMs = Math.Max(0L, _state.GraceRemainingMs - elapsed);
            _state.TrustedLeaseRemainingMs = Math.Max(0L, _state.TrustedLeaseRemainingMs - elapsed);
            _state.TrustedGraceRemainingMs = Math.Max(0L, _state.TrustedGraceRemainingMs - elapsed);
            if (_validationRemainingMs != long.MaxValue) _validationRemainingMs = Math.Max(0L, _validationRemainingMs - elapsed);
            if (_paidPersistRemainingMs != long.MaxValue) _paidPersistRemainingMs = Math.Max(0L, _paidPersistRemainingMs - elapsed);
            if (_trustedTimeRemainingMs != long.MaxValue) _trustedTimeRemainingMs = Math.Max(0L, _trustedTimeRemainingMs - elapsed);
            // A countdown that reaches zero starts its work; each sets its next countdown when done.
            if (_validationRemainingMs == 0) { _validationRemainingMs = long.MaxValue; QueueValidation(); }
            if (_trustedTimeRemainingMs == 0) QueueTrustedTimeSync();
        }

        private static long DurationMilliseconds(DateTime from, DateTime to)
        {
            return Math.Max(0L, (long)(to - from).TotalMilliseconds);
        }

        /// <summary>
        /// Rounds up, so any time left shows at least one minute: 1 ms gives 1, 0 gives 0.
        /// </summary>
        private static int RemainingMinutesFromMilliseconds(long milliseconds)
        {
            if (milliseconds <= 0) return 0;
            return (int)Math.Min(int.MaxValue, (milliseconds + 59999L) / 60000L);
        }

        private void ApplyTrustedServerTimeLocked(DateTime serverUtc)
        {
            DateTime utc = serverUtc.ToUniversalTime();
            _state.TrustedServerUtc = utc;
            if (!_state.TrialHighestObservedUtc.HasValue || utc > _state.TrialHighestObservedUtc.Value) _state.TrialHighestObservedUtc = utc;
        }

        /// <summary>
        /// Anchors the trusted counters to the server's issue time of an accepted receipt.
        /// </summary>
        private void SetTrustedAnchorLocked(DateTime issuedUtc)
        {
            _state.TrustedServerUtc = issuedUtc.ToUniversalTime();
            _state.TrustedTrialElapsedMs = _state.TrialElapsedMs;
            _state.TrustedLeaseRemainingMs = _state.LeaseRemainingMs;
            _state.TrustedGraceRemainingMs = _state.GraceRemainingMs;
        }

        /// <summary>
        /// The licensing service's Date header, or null when it cannot be reached.
        /// </summary>
        private DateTime? TryGetTrustedServerUtc()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PrimaryServerBaseUrl + "/");
            request.Method = "HEAD";
            request.Timeout = request.ReadWriteTimeout = 5000;
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return ParseUtc(response.Headers["Date"]);
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) return null;
                using (response) return ParseUtc(response.Headers["Date"]);
            }
        }

        #endregion

        #region Commissioning trial and permission

        /// <summary>
        /// The trial runs only once this load has started it, while unconsumed and until 24 hours of
        /// counted time have passed.
        /// </summary>
        private bool IsCommissioningTrialActiveLocked()
        {
            return _reloadTrialStarted && !_state.TrialConsumed && _state.TrialElapsedMs < CommissioningTrialMilliseconds;
        }

        /// <summary>
        /// Starts this load's 24-hour test period once; later calls in the same load change nothing.
        /// </summary>
        private void InitializeCommissioningTrialLocked()
        {
            if (_reloadTrialStarted) return;
            _reloadTrialStarted = true;
            DateTime now = DateTime.UtcNow;
            _state.TrialStartedUtc = now;
            _state.TrialExpiresUtc = now.Add(CommissioningTrialPeriod);
            _state.TrialHighestObservedUtc = now;
            _state.TrialElapsedMs = 0L;
            _state.TrialConsumed = false;
            _state.TrialClockRollbackDetected = false;
            _state.CounterLastTickMs = GetMonotonicMilliseconds();
        }

        private void ApplyCommissioningTrialLocked()
        {
            _state.RuntimeLicensed = true;
            _state.Status = "CommissioningTrial";
            _state.Message = "The 24-hour test allowance is running (" + RemainingMinutesFromMilliseconds(CommissioningTrialMilliseconds - _state.TrialElapsedMs) +
                " minutes left). It is separate from a paid license; assign a license in PririVio.";
        }

        private bool HasKeyLocked()
        {
            return !string.IsNullOrWhiteSpace(_state.LicenseKey);
        }

        /// <summary>
        /// A saved paid receipt that is unrevoked, bound to this processor and still within its grace.
        /// </summary>
        private bool HasUsableCachedActivationLocked()
        {
            return HasKeyLocked() && !_state.Revoked && !string.IsNullOrEmpty(_state.ActivationToken) &&
                _state.LastSuccessUtc.HasValue && _state.GraceRemainingMs > 0 && BoundIdentityMatchesCurrent();
        }

        #endregion

        #region Notification, HTTP helpers and lifetime

        /// <summary>
        /// Raises StateChanged with a fresh snapshot. Must be called without _sync held.
        /// </summary>
        private void NotifyStateChanged()
        {
            Action<Snapshot> handler = StateChanged;
            Snapshot snapshot;
            try
            {
                lock (_sync) { if (_disposed) return; }
                snapshot = GetSnapshot();
            }
            catch { return; }
            TraceRuntimeState();
            if (handler == null) return;
            try { handler(snapshot); } catch { }
        }

        /// <summary>
        /// Called while _sync is held: the notification runs on the thread pool once the lock is free.
        /// </summary>
        private void NotifyAfterUnlock()
        {
            ThreadPool.QueueUserWorkItem(delegate { NotifyStateChanged(); });
        }

        /// <summary>
        /// At most 64 KiB of the body, as UTF-8 text.
        /// </summary>
        private static string ReadResponseBody(HttpWebResponse response)
        {
            using (System.IO.Stream stream = response.GetResponseStream())
            using (System.IO.MemoryStream copy = new System.IO.MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int read;
                while (copy.Length <= 65536 && (read = stream.Read(buffer, 0, buffer.Length)) > 0) copy.Write(buffer, 0, read);
                if (copy.Length > 65536) throw new System.IO.InvalidDataException("The licensing reply is too large.");
                return Encoding.UTF8.GetString(copy.ToArray());
            }
        }

        /// <summary>
        /// Retry-After as seconds: "120" gives 120, an HTTP date gives the seconds until it, and
        /// anything else 0.
        /// </summary>
        private static double RetryAfter(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            double seconds;
            if (double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
                return seconds > 0 && !double.IsInfinity(seconds) ? seconds : 0;
            DateTime? at = ParseUtc(value);
            return at.HasValue ? Math.Max(0, (at.Value - DateTime.UtcNow).TotalSeconds) : 0;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException("PririVioLicenseClient");
        }

        public void Dispose()
        {
            PririVioLicenseCheckScheduler checks;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                if (_timer != null) _timer.Dispose();
                _timer = null;
                StopCloudRecoveryTimerLocked();
                checks = _licenseChecks;
            }
            if (checks != null) checks.Dispose();
        }

        #endregion
    }
}
