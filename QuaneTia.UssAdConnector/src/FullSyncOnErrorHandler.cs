using System;
using QuaneTia.AdConnector;

namespace QuaneTia.Uss.AdConnector
{
    /// <summary>
    /// Asks for a full sync after an error, and backs off: each failed attempt makes the next one
    /// wait the current interval, which then grows by ErrorSyncIntervalIncreaseRateInPercent up to
    /// MaxErrorSyncInterval.
    /// </summary>
    internal class FullSyncOnErrorHandler
    {
        private readonly IUSSSettings _settings;
        private TimeSpan _interval;
        private DateTime _waitUntil = DateTime.MinValue;

        public FullSyncOnErrorHandler(IUSSSettings settings)
        {
            _settings = settings;
            _interval = settings.InitialFullSyncIntervalAfterError;
        }

        public bool IsTriggerSet { get; private set; }

        /// <summary>
        /// The full sync was asked for because a sync in the API timed out.
        /// </summary>
        public bool IsTimeout { get; private set; }

        /// <summary>
        /// A full sync is asked for and its wait is not over yet.
        /// </summary>
        public bool IsTriggerWaiting
        {
            get { return IsTriggerSet && DateTime.UtcNow < _waitUntil; }
        }

        /// <summary>
        /// The wait before the next attempt after an error.
        /// </summary>
        public double FullSyncIntervalAfterErrorInSeconds
        {
            get { return _interval.TotalSeconds; }
        }

        public void SetTrigger(bool isTimeout)
        {
            IsTriggerSet = true;
            IsTimeout = isTimeout;
        }

        public void SetTriggerAndIncreaseWait()
        {
            SetTrigger(false);
            _waitUntil = DateTime.UtcNow + _interval;
            var increased = TimeSpan.FromTicks(_interval.Ticks + _interval.Ticks / 100 * _settings.ErrorSyncIntervalIncreaseRateInPercent);
            _interval = increased < _settings.MaxErrorSyncInterval ? increased : _settings.MaxErrorSyncInterval;
        }

        public void ResetWaitInterval()
        {
            _interval = _settings.InitialFullSyncIntervalAfterError;
        }

        public void ResetTrigger()
        {
            IsTriggerSet = false;
            IsTimeout = false;
        }
    }
}
