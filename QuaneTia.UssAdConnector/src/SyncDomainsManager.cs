/*
 * Keeps a per-account map of domains and account ids, refreshed on a timer from a REST service.
 * Start creates the timer whose callback runs DoSyncDomains. Each run first waits for the service
 * to answer a ping, then authenticates each configured account token, fetches and filters its
 * domains, and builds fresh maps that replace the shared ones in one assignment each. The server
 * can send a new sync interval, which retunes the timer. Stop disposes the timer and makes a
 * pending initialization give up, while readers use Domains and GetAccountId to read the current
 * snapshot under the shared lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceModel;
using System.Threading;
using QuaneTia.Aspects;
using QuaneTia.AdConnector;
using QuaneTia.CommonUtils.Pattern;
using QuaneTia.Uss.AdConnector.Logging;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Models;
using Token = QuaneTia.Uss.AdConnector.TokenStorage.Token;

namespace QuaneTia.Uss.AdConnector
{
    public class SyncDomainsManager : ISyncDomainsManager
    {
        Timer _timer;
        readonly IUSSSettings _settings;
        readonly IRestHttpClient _restHttpClient;
        readonly object _lockObject;
        /// <summary>
        /// Replaced as a whole at the end of each successful run and not changed after it is
        /// published, so a reader holding the reference sees a complete map.
        /// </summary>
        IDictionary<string, DomainCollection> _domains;
        IDictionary<string, long> _accountIds;
        bool _inProgress;
        readonly EventLogHelper _eventLog = SingletonBase<EventLogHelper>.Instance;
        TimeSpan _domainsSyncInterval;
        readonly ITokenStore _tokenStore;
        readonly DomainFilter _domainFilter;
        /// <summary>
        /// True until the first successful ping and never set back, so the ping wait happens once
        /// per instance.
        /// </summary>
        bool _isInitializing;
        /// <summary>
        /// Set by Stop and cleared by Start; only Initialize reads it, to break out of its retry
        /// loop.
        /// </summary>
        bool _forceStop;

        public IDictionary<string, DomainCollection> Domains
        {
            get
            {
                lock (_lockObject)
                {
                    return _domains;
                }
            }
            private set
            {
                lock (_lockObject)
                {
                    _domains = value;
                }
            }
        }

        /// <summary>
        /// The sync interval starts from settings and is later overwritten by whatever interval the
        /// server returns.
        /// </summary>
        internal SyncDomainsManager(IRestHttpClient restHttpClient, ISettings settings, ITokenStore tokenStore, IMachineIdentifier machineIdentifier)
        {
            _settings = settings.USS;
            _tokenStore = tokenStore;
            _restHttpClient = restHttpClient;
            _lockObject = new object();
            _domainsSyncInterval = _settings.DomainsSyncInterval;
            _domainFilter = new DomainFilter(machineIdentifier, settings.UssAccountDomains);
            _isInitializing = true;
        }

        #region Public methods

        /// <summary>
        /// Calling Start again replaces the timer. The period is the current _domainsSyncInterval,
        /// which may be one the server sent in an earlier run rather than the settings value.
        /// </summary>
        public void Start(TimeSpan dueTime)
        {
            _forceStop = false;
            _timer?.Dispose();
            _timer = new Timer(SyncDomains, null, dueTime, _domainsSyncInterval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _forceStop = true;
        }

        /// <summary>
        /// hasSynchronized ends up true only when a run reaches the end of the try block. A skipped
        /// overlapping run or any exception leaves it false and keeps the previous Domains and
        /// AccountIds.
        /// </summary>
        public void DoSyncDomains(object stateInfo, out bool hasSynchronized)
        {
            hasSynchronized = false;
            // A timer callback can fire while the previous run is still busy, so an overlapping
            // run returns without syncing. The flag is tested and set under the lock, so two
            // callers can't both pass, and only the run that set it clears it.
            lock (_lockObject)
            {
                if (_inProgress)
                {
                    return;
                }
                // Avoid timer reentry
                _inProgress = true;
            }
            try
            {
                Initialize();
                var stageStartTimestamp = DateTime.UtcNow;
                SecureString[] tokens = _settings.UssAccounts.Default.Token;
                // With no tokens configured, whether null or empty, the maps are still replaced by
                // empty ones, so every earlier account is dropped.
                AccountToken[] accountTokens = tokens?.Select(x => new AccountToken(x)).ToArray();
                var domainCollections = new Dictionary<string, DomainCollection>();
                var accountIds = new Dictionary<string, long>();
                if (accountTokens != null && accountTokens.Any())
                {
                    foreach (AccountToken accountToken in accountTokens)
                    {
                        string userName = accountToken.UserName;
                        // An account stored twice under one user name is fetched once.
                        if (domainCollections.ContainsKey(userName))
                        {
                            continue;
                        }
                        Token sessionToken = _restHttpClient.Authenticate(userName);

                        // A failed authentication (null token) leaves the user out of both new
                        // maps, so that user's previous domains vanish from the snapshot.
                        if (sessionToken != null)
                        {
                            DomainSyncInfoCollection domainSyncInfoCollection =
                                _restHttpClient.GetDomains(userName, _settings.SyncPushDomains, sessionToken);
                            if (domainSyncInfoCollection != null)
                            {
                                // The server's interval drives both the due time and the period,
                                // so the next run comes one full interval from now. With several
                                // accounts, the last one to answer sets the interval.
                                _domainsSyncInterval = domainSyncInfoCollection.DomainsSyncInterval;
                                _timer.Change(domainSyncInfoCollection.DomainsSyncInterval,
                                    domainSyncInfoCollection.DomainsSyncInterval);

                                FilteredDomainCollection filteredDomains =
                                    _domainFilter.FilterDomains(domainSyncInfoCollection);

                                // If the response has no domain list, no entry is added for this
                                // user, even though the interval and the log are still updated.
                                if (domainSyncInfoCollection.Domains != null)
                                {
                                    var domains = new List<Domain>();
                                    // A domain already assigned to an earlier account is skipped.
                                    // For example, if accounts A then B both list a domain, only A
                                    // gets it, because the order follows the token array.
                                    foreach (Domain domain in filteredDomains.GetActive())
                                    {
                                        if (!domainCollections.Values.Any(x => x.Domains.Contains(domain)))
                                        {
                                            domains.Add(domain);
                                        }
                                    }

                                    domainCollections.Add(userName,
                                        new DomainCollection(domains, domainSyncInfoCollection.AccountName,
                                            domainSyncInfoCollection.DomainsSyncInterval));

                                    // An unparsable id keeps the user's domains but leaves
                                    // GetAccountId returning null for that user.
                                    if (long.TryParse(domainSyncInfoCollection.AccountId, out long accountId))
                                    {
                                        accountIds.Add(userName, accountId);
                                    }
                                }

                                _eventLog.DomainSettingsFetched(
                                    new StagesEventLogInfo(
                                        new List<Tuple<DateTime, DateTime>>
                                        {
                                            new Tuple<DateTime, DateTime>(stageStartTimestamp, DateTime.UtcNow)
                                        }), filteredDomains, _domainsSyncInterval);
                            }
                            else
                            {
                                // When fetching domains returns null, the user's entries from the
                                // previous snapshot are carried over, so that user keeps the last
                                // known domains and id.
                                foreach (var keyValuePair in (Domains ?? new Dictionary<string, DomainCollection>()).Where(d => d.Key == userName))
                                {
                                    domainCollections.Add(keyValuePair.Key, keyValuePair.Value);
                                }

                                foreach (var keyValuePair in (AccountIds ?? new Dictionary<string, long>()).Where(a => a.Key == userName))
                                {
                                    accountIds.Add(keyValuePair.Key, keyValuePair.Value);
                                }
                            }
                        }
                    }

                    // Called once per pass, after all accounts are handled, and only when tokens
                    // were configured.
                    _tokenStore.ClearExpiredTokens();
                }
                else
                {
                    _eventLog.NoAccountsWarning();
                }

                // Both maps are built locally and swapped in here, so readers see either the
                // previous snapshot or the new one, never a half-built map.
                Domains = domainCollections;
                AccountIds = accountIds;
                hasSynchronized = true;
            }
            catch (Exception ex)
            {
                // Exceptions, including the one thrown by an aborted Initialize, end the run here
                // without publishing, and the timer keeps firing.
                Trace.Error(ex.Message);
            }
            finally
            {
                // Allow next timer run
                _inProgress = false;
            }
        }

        /// <summary>
        /// Returns null for a null user name, for no snapshot yet, or for a user whose id was
        /// missing or unparsable.
        /// </summary>
        public long? GetAccountId(string userName)
        {
            IDictionary<string, long> accountIds = AccountIds;
            if (accountIds == null || userName == null || !accountIds.TryGetValue(userName, out long accountId))
            {
                return default(long?);
            }

            return accountId;
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Timer callback; the sync result is discarded.
        /// </summary>
        private void SyncDomains(object stateInfo)
        {
            DoSyncDomains(stateInfo, out _);
        }

        /// <summary>
        /// Private counterpart of Domains, holding account ids keyed by user name under the same
        /// lock.
        /// </summary>
        IDictionary<string, long> AccountIds
        {
            get
            {
                lock (_lockObject)
                {
                    return _accountIds;
                }
            }
            set
            {
                lock (_lockObject)
                {
                    _accountIds = value;
                }
            }
        }

        /// <summary>
        /// Retries the ping with no delay until it succeeds. Once Stop has set _forceStop, the next
        /// failure throws, so the run ends instead of looping. _isInitializing stays true, so a
        /// later run waits again.
        /// </summary>
        private void Initialize()
        {
            while (_isInitializing)
            {
                try
                {
                    _restHttpClient.Ping(true);
                    _isInitializing = false;
                }
                catch
                {
                    if (_forceStop)
                    {
                        throw new Exception("Initialization failed");
                    }
                }
            }
        }

        #endregion Private methods
    }
}
