/*
 * Holds one package's observed health behind a single lock. Callers set the state, count runtime
 * errors and record processor versions, and Read copies all four values into a new snapshot under
 * that same lock.
 */
namespace PririVio.Licensing
{
    /// <summary>Health collaborator for a package.</summary>
    public sealed class ObservedPackageHealth
    {
        private readonly object _sync = new object();
        private PackageHealth _state = PackageHealth.Starting;
        private long _errors;
        private string _firmware;
        private string _homeVersion;

        public void SetState(PackageHealth actualState) { lock (_sync) _state = actualState; }

        public void RecordRuntimeError(bool startupFailed = false)
        {
            lock (_sync)
            {
                // The counter stops at int.MaxValue even though the field is a long, and a startup
                // failure also forces the Failed state.
                if (_errors < int.MaxValue) _errors++;
                if (startupFailed) _state = PackageHealth.Failed;
            }
        }

        public void SetProcessorVersions(string actualFirmware, string actualHomeApplicationVersion)
        {
            lock (_sync) { _firmware = actualFirmware; _homeVersion = actualHomeApplicationVersion; }
        }

        public PackageHealthSnapshot Read()
        {
            lock (_sync) return new PackageHealthSnapshot { State = _state, ErrorCount = _errors,
                ProcessorFirmware = _firmware, CrestronHomeVersion = _homeVersion };
        }
    }
}
