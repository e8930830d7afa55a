/*
 * Binds one running package instance to a shared license runtime and gates its work on that
 * runtime's permission. Attach subscribes to the runtime's state changes and at once pushes the
 * current permission through the caller's applyPermission callback. CanRun is true only while that
 * callback last reported success and the runtime still allows running. Dispose asks the callback
 * to stop before detaching and releasing the runtime.
 */
using System;
using System.Text.RegularExpressions;

namespace PririVio.Licensing
{
    public sealed class PackageHealthSnapshot
    {
        public PackageHealth State { get; set; }
        public long? ErrorCount { get; set; }
        public string ProcessorFirmware { get; set; }
        public string CrestronHomeVersion { get; set; }
    }

    /// <summary>Exclusive settlement guard for all calls through one package instance.</summary>
    public sealed class PackageInstance : IDisposable
    {
        private readonly object _gate = new object();
        internal readonly string Owner = Guid.NewGuid().ToString("N");
        internal readonly Func<PackageHealthSnapshot> ReadHealth;
        private readonly Func<bool, bool> _applyPermission;
        internal readonly string SourceId;
        private PririVioLicenseRuntime _runtime;
        private bool _disposed, _applied;

        public PackageInstance(string stableSourceId, Func<PackageHealthSnapshot> readHealth,
            Func<bool, bool> applyPermission)
        {
            // The source ID is used as given: 1 to 80 letters, digits, underscores, dots, colons
            // or hyphens. A null ID fails the match.
            if (!Regex.IsMatch(stableSourceId ?? "", "^[A-Za-z0-9_.:-]{1,80}$"))
                throw new ArgumentException("Use the existing stable root ID; never manufacture a replacement ID.");
            SourceId = stableSourceId;
            ReadHealth = readHealth ?? throw new ArgumentNullException("readHealth");
            _applyPermission = applyPermission ?? throw new ArgumentNullException("applyPermission");
        }

        internal void Attach(PririVioLicenseRuntime runtime)
        {
            // An instance binds to one runtime only; a second Attach, or one after Dispose, throws
            // before any subscription is made.
            lock (_gate) { if (_disposed || _runtime != null) throw new InvalidOperationException("Instance already attached or disposed."); _runtime = runtime; }
            runtime.StateChanged += Changed;
            Changed(runtime.Snapshot);
        }

        void Changed(PririVioLicenseClient.Snapshot ignored) { ApplyCurrentPermission(); }

        internal bool ApplyCurrentPermission()
        {
            lock (_gate)
            {
                // After Dispose this reports success without calling the callback, which Dispose
                // already called with false.
                if (_disposed) return true;
                if (_runtime == null) return false;
                // A throwing callback counts as refusal, so CanRun stays false until a later state
                // change applies permission successfully.
                try { _applied = _applyPermission(_runtime.CanRun); return _applied; }
                catch { _applied = false; return false; }
            }
        }

        public bool CanRun
        {
            get { lock (_gate) return !_disposed && _runtime != null && _applied && _runtime.CanRun; }
        }

        public bool TryDispatch(Action operation)
        {
            if (operation == null) throw new ArgumentNullException("operation");
            lock (_gate)
            {
                // The operation runs while the gate is held, so permission updates from other
                // threads wait until it finishes. The nested lock inside CanRun is allowed because
                // Monitor locks are reentrant.
                if (!CanRun) return false;
                operation();
                return true;
            }
        }

        public PririVioLicenseClient.Snapshot License { get { lock (_gate) return _runtime == null ? null : _runtime.Snapshot; } }
        public PririVioLicenseClient.OperationResult CheckLicense() { lock (_gate) return _runtime == null ? PririVioLicenseClient.OperationResult.Fail("Package not attached.") : _runtime.CheckLicense(); }
        public bool WebAvailable { get { lock (_gate) return _runtime != null && _runtime.WebAvailable; } }
        public string WebError { get { lock (_gate) return _runtime == null ? "Package not attached." : _runtime.WebError; } }

        public void Dispose()
        {
            PririVioLicenseRuntime attached;
            lock (_gate)
            {
                if (_disposed) return;
                // If the callback returns false, Dispose throws and leaves the instance attached,
                // so Dispose can be called again later.
                if (!_applyPermission(false)) throw new InvalidOperationException("Stop the instance before releasing its shared licensing owner.");
                _disposed = true; _applied = false; attached = _runtime; _runtime = null;
            }
            if (attached != null) { attached.StateChanged -= Changed; attached.Dispose(); }
        }
    }
}
