/*
 * Runs the AD connector service's lifecycle. Start first takes a named mutex so only one instance
 * runs, then builds the token store, the machine identifier, two REST clients, the domains
 * manager, a WCF named-pipe host and the users manager, and starts user sync. Stop asks the server
 * to delete the account info for this machine's fingerprint and domains, closes the mutex, stops
 * the users manager and closes the WCF hosts. Pause and Resume pass through to the users manager,
 * so they need a completed Start. The fields set in StartExecution are this class's shared state,
 * and the WCF service class receives the same objects through static properties.
 */
using System;
using System.Threading;
using QuaneTia.AdConnector;
using QuaneTia.Aspects;
using QuaneTia.Uss.AdConnector.TokenStorage;
using QuaneTia.Uss.ConnectorCommon.Wcf;

namespace QuaneTia.Uss.AdConnector
{
    public class AdConnectorLauncher
    {
        /// <summary>
        /// Created already owned in Init and released only by Close in CleanUpForNewStart, so it
        /// holds the single-instance name for the service's whole run.
        /// </summary>
        private Mutex _singletonMutex;
        private ISyncUsersManager _syncUsersManager;
        private readonly ISettings _settings;
        private readonly string _ussConnectorApiUrl;
        private IWcfWrapperServer _wcfServer;
        private IRestHttpClient _httpClient;
        private ITokenStore _tokenStore;
        private IMachineIdentifier _machineIdentifier;
        private ISyncDomainsManager _syncDomainsManager;
        #region Public methods

        [ExceptionAspect]
        internal AdConnectorLauncher(ISettings settings, string ussConnectorApiUrl)
        {
            _ussConnectorApiUrl = ussConnectorApiUrl;
            _settings = settings;
        }

        /// <summary>
        /// Init and start execution
        /// </summary>
        [ExceptionAspect]
        public void Start()
        {
            Init();

            StartExecution();
        }

        /// <summary>
        /// Delete all sync users and domains.
        /// Close mutex.
        /// </summary>
        [ExceptionAspect]
        public void Stop()
        {
            CleanUpForNewStart();

            StopExecution();
        }

        /// <summary>
        /// Stop to sync users.
        /// </summary>
        /// <param name="timeoutSeconds">Pause timeout</param>
        [ExceptionAspect]
        public void Pause(int timeoutSeconds)
        {
            // Until StartExecution has run, _syncUsersManager is null, so this call throws.
            _syncUsersManager.Pause(timeoutSeconds);
        }

        /// <summary>
        /// Start to sync users.
        /// </summary>
        /// <param name="syncUsersDueTime">Resume time.</param>
        [ExceptionAspect]
        public void Resume(TimeSpan syncDomainsDueTime, TimeSpan syncUsersDueTime)
        {
            // Both due times go to the users manager unchanged.
            _syncUsersManager.Resume(syncDomainsDueTime, syncUsersDueTime);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Clean up for new start.
        /// </summary>
        [ExceptionAspect]
        private void CleanUpForNewStart()
        {
            // Any failure here is swallowed, so the mutex is still closed and StopExecution still
            // runs.
            try
            {
                // If Start failed before StartExecution, _httpClient is still null and this call
                // throws into the empty catch.
                DeleteAdConnectorIds();
            }
            catch { }

            _singletonMutex?.Close();
        }

        /// <summary>
        /// Sync users manager should has sync with defined ad domains.
        /// </summary>
        [ExceptionAspect]
        private void DeleteAdConnectorIds()
        {
            // Sends this machine's fingerprint and the domain list the domains manager holds at
            // this moment.
            _httpClient.DeleteAccountInfo(_machineIdentifier.GetFingerprint(), _syncDomainsManager.Domains);
        }

        [ExceptionAspect]
        private void Init()
        {
            //Only one instance of the serivce is allowed.
            _singletonMutex = new Mutex(true, ServiceMutexName, out bool createdNew);
            // A false createdNew means the name already existed, so this instance does not own the
            // mutex. Throwing here keeps StartExecution from ever running.
            if (!createdNew)
            {
                throw new Exception("Service failed to start. Only one instance of the service is allowed.");
            }
        }

        private string ServiceMutexName
        {
            [ExceptionAspect(MessageText = "This is blank. Fix code.")]
            get
            {
                return "QuaneTia_UssAdSyncService";
            }
        }

        [ExceptionAspect]
        private void StartExecution()
        {
            _tokenStore = new TokenStore(_settings.USS);
            _machineIdentifier = new MachineIdentifier();
            // Main client for sync traffic: 120-second timeout and a count of 3. The pipe client
            // below uses 10 seconds and 1.
            _httpClient = new RestHttpClient(new Uri(_ussConnectorApiUrl), _tokenStore, _settings.USS, _machineIdentifier, TimeSpan.FromSeconds(120), 3);
            _syncDomainsManager = new SyncDomainsManager(_httpClient, _settings, _tokenStore, _machineIdentifier);

            // A separate client for calls coming in over the pipe, sharing the same token store
            // and machine identifier.
            var httpClientWcf = new RestHttpClient(new Uri(_ussConnectorApiUrl), _tokenStore, _settings.USS, _machineIdentifier, TimeSpan.FromSeconds(10), 1);

            // The pipe host opens before the users manager exists, so pipe calls can arrive before
            // user sync has started.
            StartWcfServerConnections(httpClientWcf, _syncDomainsManager, _machineIdentifier, _tokenStore);
            
            _syncUsersManager = new SyncUsersManager(_httpClient, _settings.USS, _syncDomainsManager);
            // Both due times are zero.
            _syncUsersManager.Start(TimeSpan.Zero, TimeSpan.Zero);
        }

        [ExceptionAspect]
        private void StopExecution()
        {
            // The null-conditional calls let Stop run after a Start that failed part-way.
            _syncUsersManager?.Stop();

            _wcfServer?.CloseAllHosts();
        }

        [ExceptionAspect]
        private void StartWcfServerConnections(IRestHttpClient restHttpClient, ISyncDomainsManager syncDomainsManager, IMachineIdentifier machineIdentifier, ITokenStore tokenStore)
        {
            _wcfServer = new WcfWrapperServer();

            var wcfPipeServiceHost = _wcfServer.RegisterServiceHost<WcfInterface.WcfAdConnectorCommunication>();

            // A named-pipe endpoint at the shared interface URI, with controlCredentials set.
            _wcfServer.AddServiceEndpoint<WcfInterface.WcfAdConnectorCommunication, ConnectorCommon.Wcf.Interface.IAdConnectorCommunication>(wcfPipeServiceHost,
                WcfBindingType.NetNamedPipe, ConnectorCommon.Wcf.Constants.WcfInterfaceUri, controlCredentials: true);

            // The static dependencies are assigned before the pipe host opens, so the first call
            // already sees this start's managers and clients.
            WcfInterface.WcfAdConnectorCommunication.SyncDomainsManager = syncDomainsManager;
            WcfInterface.WcfAdConnectorCommunication.RestHttpClient = restHttpClient;
            WcfInterface.WcfAdConnectorCommunication.MachineIdentifier = machineIdentifier;
            WcfInterface.WcfAdConnectorCommunication.TokenStore = tokenStore;

            // The host opens last, after the endpoint and static dependencies are in place.
            _wcfServer.OpenHost(wcfPipeServiceHost);
        }
        #endregion
    }
}
