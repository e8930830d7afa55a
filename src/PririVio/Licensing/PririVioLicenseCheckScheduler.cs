/*
 * Runs license checks on a schedule: one run right after Start, then hourly retries while the
 * licensed callback reports false, with the timer stopped once it reports true. Each run probes
 * reachability and reports the result through the contact callback. It calls the check only when
 * the probe succeeds, and any exception is reported as unreachable. One lock guards all state, and
 * _busy lets only one run proceed at a time. _due holds the deadline from the supplied clock even
 * when timers are off, so RemainingMilliseconds still works.
 */
using System;
using System.Threading;

namespace PririVio.Licensing
{
    internal sealed class PririVioLicenseCheckScheduler : IDisposable
    {
        internal const int HourMilliseconds = 60 * 60 * 1000;
        internal const int ConnectivityRetryMilliseconds = 60 * 60 * 1000;

        private readonly object _sync = new object();
        private readonly Func<bool> _licensed;
        private readonly Func<bool> _probe;
        private readonly Action _check;
        private readonly Action<bool> _contact;
        private readonly Func<long> _clock;
        private readonly bool _runTimers;
        private Timer _timer;
        /// <summary>
        /// Minus one means nothing is scheduled. Otherwise this is the absolute clock value at
        /// which the next run is due.
        /// </summary>
        private long _due = -1;
        private bool _busy;
        private bool _disposed;
        private bool _started;
        private bool _startupPending;

        internal PririVioLicenseCheckScheduler(
            Func<bool> licensed,
            Func<bool> probe,
            Action check,
            Action<bool> contact,
            Func<long> clock,
            bool runTimers)
        {
            _licensed = licensed;
            _probe = probe;
            _check = check;
            _contact = contact;
            _clock = clock;
            _runTimers = runTimers;
        }

        internal bool Busy { get { lock (_sync) return _busy; } }
        internal bool TimerActive { get { lock (_sync) return _timer != null; } }
        /// <summary>
        /// Gives -1 when nothing is scheduled, and otherwise the time left, clamped at zero: with a
        /// deadline of 5000 and a clock of 7000 the result is 0.
        /// </summary>
        internal long RemainingMilliseconds
        {
            get
            {
                lock (_sync)
                    return _due < 0 ? -1 : Math.Max(0L, _due - _clock());
            }
        }

        internal void Start()
        {
            lock (_sync)
            {
                if (_started || _disposed) return;
                _started = true;
                _startupPending = true;
                ScheduleLocked(0);
            }
        }

        internal bool RequestNow()
        {
            lock (_sync)
            {
                if (_disposed || _busy) return false;
                _busy = true;
                StopTimerLocked();
            }
            ThreadPool.QueueUserWorkItem(_ => Execute());
            return true;
        }

        internal void PermissionChanged(bool licensed)
        {
            lock (_sync)
            {
                if (_disposed || _busy) return;
                // A licensed caller stops the schedule only after the startup run has happened.
                // Otherwise a started scheduler with no deadline is rearmed: at once if startup is
                // still pending, else in an hour.
                if (licensed && !_startupPending) StopTimerLocked();
                else if (_started && _due < 0) ScheduleLocked(_startupPending ? 0 : HourMilliseconds);
            }
        }

        private void TimerCallback(object ignored)
        {
            lock (_sync)
            {
                // Ignores a firing that arrives before the deadline on the supplied clock, or
                // after the schedule was stopped.
                if (_disposed || _busy || _due < 0 || _clock() < _due) return;
                _busy = true;
                StopTimerLocked();
            }
            Execute();
        }

        private void Execute()
        {
            bool reachable = false;
            bool licensed = false;
            try
            {
                lock (_sync)
                {
                    if (_disposed) return;
                    _startupPending = false;
                }
                reachable = _probe();
                lock (_sync)
                {
                    // Checked again after the probe, because Dispose may have run while the probe
                    // was in progress.
                    if (_disposed) return;
                }
                _contact(reachable);
                if (reachable) _check();
            }
            catch
            {
                reachable = false;
                try { _contact(false); } catch { }
            }
            finally
            {
                // Runs in finally so rescheduling happens even after a failure. If this callback
                // throws, licensed stays false and an hourly retry is set.
                try { licensed = _licensed(); } catch { }
                lock (_sync)
                {
                    _busy = false;
                    if (!_disposed)
                    {
                        if (licensed) StopTimerLocked();
                        else ScheduleLocked(HourMilliseconds);
                    }
                }
            }
        }

        private void ScheduleLocked(int delay)
        {
            _due = _clock() + delay;
            if (!_runTimers) return;
            if (_timer == null)
                _timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(delay, Timeout.Infinite);
        }

        private void StopTimerLocked()
        {
            _due = -1;
            // Disposing cancels any pending firing, and the next schedule builds a new timer.
            if (_timer != null) _timer.Dispose();
            _timer = null;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Set under the lock so an in-flight Execute sees it and skips rescheduling.
                _disposed = true;
                StopTimerLocked();
            }
        }
    }
}
