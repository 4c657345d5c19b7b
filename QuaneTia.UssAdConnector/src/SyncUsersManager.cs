/*
 * Runs a periodic timer that keeps one sync object per domain, matched against the domain map from
 * the domain manager, and runs each sync on a bounded SmartThreadPool. On each tick SyncUsers
 * first restarts the timer if the configured interval changed. Otherwise it drops disabled domains
 * from the map, creates syncs for new domains, forgets syncs whose domain vanished and retries
 * delayed syncs. Then it initializes or queues each tracked sync. Syncs that find no free thread
 * wait by domain in _delayedSyncDomains for a later tick, while Start, Stop, Pause and Resume
 * drive both this timer and the domain manager.
 */
using Amib.Threading;
using QuaneTia.AdConnector;
using QuaneTia.Aspects;
using QuaneTia.Aspects.SpecificImplementations;
using QuaneTia.Uss.ConnectorCommon.Models;
using NLog.Common;
using NLog.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuaneTia.Uss.AdConnector
{
    public class SyncUsersManager : ISyncUsersManager
    {
        private Timer _timer;
        private readonly IUSSSettings _settings;
        private readonly IRestHttpClient _restHttpClient;
        private readonly ISyncDomainsManager _syncDomainManager;
        private readonly SmartThreadPool _smartThreadPool;
        /// <summary>
        /// Tracked syncs, one per domain, read and changed only by SyncUsers and the helpers it
        /// calls.
        /// </summary>
        private readonly IList<IUssAdSync> _currentSyncs;
        /// <summary>
        /// Domains whose sync could not get a pool thread; the Contains check before Enqueue keeps
        /// each domain in it at most once.
        /// </summary>
        private readonly Queue<Domain> _delayedSyncDomains;
        /// <summary>
        /// Re-entry guard: a tick that fires while the previous one is still running returns at
        /// once.
        /// </summary>
        private bool _inProgress;
        private TimeSpan _userSyncInterval;
        /// <summary>
        /// Static, so shared by every instance; it is passed to each new UssAdSync and is true
        /// until a tick gets through the domain map, and every timer restart sets it back to true.
        /// </summary>
        private static bool _isServiceStarting = true;

        internal SyncUsersManager(IRestHttpClient restHttpClient, IUSSSettings settings, ISyncDomainsManager syncDomainManager)
        {
            _settings = settings;
            _restHttpClient = restHttpClient;
            _syncDomainManager = syncDomainManager;
            _currentSyncs = new List<IUssAdSync>();
            // Idle timeout of 60000 ms, at most MaxNumberOfSyncThreads workers and no minimum.
            _smartThreadPool = new SmartThreadPool(60000, _settings.MaxNumberOfSyncThreads, 0);
            _inProgress = false;
            _delayedSyncDomains = new Queue<Domain>();
            // Snapshot of the interval so RestartIfIntervalChanged can detect later changes to the
            // setting.
            _userSyncInterval = _settings.UsersSyncInterval;
        }

        [Trace(MessageFormat = "Domains start time: {syncDomainsDueTime}, users start time: {syncUsersDueTime}")]
        public void Start(TimeSpan syncDomainsDueTime, TimeSpan syncUsersDueTime)
        {
            _syncDomainManager?.Start(syncDomainsDueTime);
            Start(syncUsersDueTime);
        }

        [Trace]
        public void Stop()
        {
            _syncDomainManager?.Stop();
            // Disposing the timer prevents further ticks but does not interrupt work already
            // queued on the pool, which is why Pause then waits for the pool.
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Polls every 100 ms until no pool thread is in use; with timeoutSeconds of 0 or less the
        /// loop never runs and TimeoutException is thrown even when the pool is idle.
        /// </summary>
        public void Pause(int timeoutSeconds)
        {
            Stop();

            var startTime = DateTime.UtcNow;
            var stopped = false;
            while ((DateTime.UtcNow - startTime).TotalSeconds < timeoutSeconds)
            {
                if (_smartThreadPool.InUseThreads == 0)
                {
                    stopped = true;
                    break;
                }

                Thread.Sleep(100);
            }

            if (!stopped)
            {
                throw new TimeoutException();
            }
        }

        [Trace(MessageFormat = "Domains start time: {syncDomainsDueTime}, users start time: {syncUsersDueTime}")]
        public void Resume(TimeSpan syncDomainsDueTime, TimeSpan syncUsersDueTime)
        {
            // Tracked syncs and the delayed queue are kept; only the timers are recreated.
            Start(syncDomainsDueTime, syncUsersDueTime);
        }

        [Trace(MessageFormat = "Due Time {dueTime}")]
        private void Start(TimeSpan dueTime)
        {
            _timer?.Dispose();
            // First tick after dueTime, then one every _userSyncInterval.
            _timer = new Timer(this.SyncUsers, null, dueTime, _userSyncInterval);
            _isServiceStarting = true;
        }

        [Trace]
        private bool RestartIfIntervalChanged()
        {
            var result = false;

            var configInterval = _settings.UsersSyncInterval;
            // Example: the setting goes from 15 to 30 minutes, so the timer is recreated with a
            // 30-minute due time and period, and the current tick does no syncing.
            if (configInterval.CompareTo(_userSyncInterval) != 0)
            {
                Trace.Debug("Restarting");
                _userSyncInterval = _settings.UsersSyncInterval;
                this.Start(_userSyncInterval);
                result = true;
            }
            else
            {
                Trace.Debug("No restart required");
            }

            return result;
        }

        [Trace(MessageFormat = "state info - {stateInfo}")]
        private void SyncUsers(object stateInfo)
        {
            if (_inProgress)
            {
                return;
            }

            try
            {
                _inProgress = true;

                // Returning here still runs the finally block, so _inProgress is cleared.
                if (this.RestartIfIntervalChanged())
                {
                    return;
                }

                var domainInfo = _syncDomainManager.Domains;

                if (domainInfo != null)
                {
                    // Order matters: disabled domains leave the map first, so HandleNewDomains
                    // creates no sync for them and HandleRemovedDomains then drops their existing
                    // syncs.
                    this.HandleDisabledSyncs(domainInfo);
                    this.HandleNewDomains(domainInfo);
                    this.HandleRemovedDomains(domainInfo);
                    this.HandleDelayedSyncs();
                    // Syncs created on later ticks are told the service is no longer starting.
                    _isServiceStarting = false;
                    foreach (var currentSync in _currentSyncs)
                    {
                        // A new sync is only initialized on its first tick; it is first queued on
                        // a following tick.
                        if (!currentSync.IsInitialized)
                        {
                            currentSync.Init();
                        }
                        else
                        {
                            Trace.Info(() => $"{_smartThreadPool.InUseThreads} threads used out of {_settings.MaxNumberOfSyncThreads}");

                            // This check uses InUseThreads, while HandleDelayedSyncs checks
                            // ActiveThreads.
                            if (_smartThreadPool.InUseThreads < _settings.MaxNumberOfSyncThreads)
                            {
                                Trace.Info(() => $"Sync queued. Domain: {currentSync.Domain}");

                                // Queued without waiting; the sync runs on a pool thread after
                                // this tick returns.
                                _smartThreadPool.QueueWorkItem(currentSync.Sync);
                            }
                            else
                            {
                                Trace.Info(() => $"Sync delayed. Domain: {currentSync.Domain}");

                                if (!_delayedSyncDomains.Contains(currentSync.Domain))
                                {
                                    _delayedSyncDomains.Enqueue(currentSync.Domain);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; syncs after the failing one are skipped until the
                // next tick.
                Trace.Error(ex.Message);
            }
            finally
            {
                _inProgress = false;
            }
        }

        /// <summary>
        /// Works through the queue in FIFO order and stops at the first domain that cannot get a
        /// thread.
        /// </summary>
        private void HandleDelayedSyncs()
        {
            while (_delayedSyncDomains.Count > 0)
            {
                var delayedDomain = _delayedSyncDomains.Peek();
                var currentSync = _currentSyncs.FirstOrDefault(x => x.Domain.Equals(delayedDomain));
                if (currentSync != null)
                {
                    if (_smartThreadPool.ActiveThreads < _settings.MaxNumberOfSyncThreads)
                    {
                        // The sync leaves _currentSyncs, so if its domain is still in the map the
                        // next tick's HandleNewDomains builds a fresh UssAdSync that must be
                        // initialized again.
                        _currentSyncs.Remove(currentSync);
                        _delayedSyncDomains.Dequeue();
                        _smartThreadPool.QueueWorkItem(currentSync.Sync);
                    }
                    else
                    {
                        // No free thread: the rest wait for the next tick.
                        break;
                    }
                }
                else
                {
                    // The domain's sync is gone, so its queue entry is simply dropped.
                    _delayedSyncDomains.Dequeue();
                }
            }
        }

        private void HandleDisabledSyncs(IDictionary<string, DomainCollection> domainInfo)
        {
            // Collected first and removed afterwards, since changing a collection while
            // enumerating it throws InvalidOperationException.
            var domainsToRemove = new List<Tuple<string, Domain>>();
            foreach (var info in domainInfo)
            {
                foreach (var domain in info.Value.Domains)
                {
                    var currentSync = _currentSyncs.FirstOrDefault(x => x.Domain.Equals(domain));
                    if (currentSync != null && currentSync.Disabled)
                    {
                        domainsToRemove.Add(new Tuple<string, Domain>(info.Key, domain));
                    }
                }
            }

            foreach (var pair in domainsToRemove)
            {
                DomainCollection domains;
                // Removes the disabled domain from the collection inside the map returned by
                // Domains.
                if (domainInfo.TryGetValue(pair.Item1, out domains) && domains.Domains.Contains(pair.Item2))
                {
                    domains.Domains.Remove(pair.Item2);
                }
            }
        }

        private void HandleNewDomains(IDictionary<string, DomainCollection> domainInfo)
        {
            foreach (var info in domainInfo)
            {
                foreach (var domain in info.Value.Domains)
                {
                    var currentSync = _currentSyncs.FirstOrDefault(x => x.Domain.Equals(domain));
                    if (currentSync == null)
                    {
                        try
                        {
                            // If construction throws, the error is logged and the domain is
                            // retried next tick because it still has no sync.
                            var sync = new UssAdSync(domain, info.Value.AccountName,
                                _restHttpClient, _settings, new FullSyncOnErrorHandler(_settings), _isServiceStarting);
                            _currentSyncs.Add(sync);

                        }
                        catch (Exception e)
                        {
                            Trace.Error(e.Message);
                        }
                    }
                }
            }
        }

        private void HandleRemovedDomains(IDictionary<string, DomainCollection> domainInfo)
        {
            var syncsToRemove = new List<IUssAdSync>();      
            foreach (var currentSync in _currentSyncs)
            {
                // A sync is kept if any account's collection holds an equal domain.
                if (!domainInfo.Any(domains => domains.Value.Domains.Any(domain => domain.Equals(currentSync.Domain))))
                {
                    syncsToRemove.Add(currentSync);
                }
            }

            // Removal happens after the loop to avoid changing _currentSyncs during enumeration; a
            // work item already queued for a removed sync still runs.
            foreach (var sync in syncsToRemove)
            {
                _currentSyncs.Remove(sync);
            }
        }
    }
}
