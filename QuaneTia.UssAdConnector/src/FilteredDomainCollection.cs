/*
 * Decides which domains of an account are synchronised. DomainFilter pairs each domain from the
 * sync info with two flags. The API flag is set when no connector claims the domain or this
 * machine's fingerprint claims it. The registry flag comes from the per-account settings.
 * FilteredDomainCollection keeps those pairs together with the account name. GetActive returns
 * only domains where both flags hold, while GetAll also keeps skipped domains so that their state
 * text can be reported.
 */
using System.Collections.Generic;
using System.Linq;
using QuaneTia.AdConnector;
using QuaneTia.Aspects;

namespace QuaneTia.Uss.AdConnector
{
    internal class DomainWithState
    {
        private readonly bool _enabledInApi;
        private readonly bool _enabledInRegistry;

        public DomainWithState(ConnectorCommon.Models.Domain domain, bool enabledInApi, bool enabledInRegistry)
        {
            Domain = domain;
            _enabledInApi = enabledInApi;
            _enabledInRegistry = enabledInRegistry;
        }

        public ConnectorCommon.Models.Domain Domain { get; }
        public bool IsActive => _enabledInApi && _enabledInRegistry;

        /// <summary>
        /// The registry flag is checked first, so a domain disabled in the registry always reports
        /// the setup-tool message, whatever the API flag is.
        /// </summary>
        public string GetStateString()
        {
            if (_enabledInRegistry)
            {
                if (_enabledInApi)
                {
                    return "(active)";
                }

                return "(skipped, occupied by another AD Connect)";
            }

            return "(skipped due to settings in the AD Connect Setup Tool)";
        }
    }

    internal class FilteredDomainCollection
    {
        private readonly ICollection<DomainWithState> _domainsWithState;

        public string AccountName { get; }

        public FilteredDomainCollection(ICollection<DomainWithState> domainsWithState, string accountName)
        {
            _domainsWithState = domainsWithState;
            AccountName = accountName;
        }

        public ICollection<ConnectorCommon.Models.Domain> GetActive()
        {
            // A new list is built on each call, filtered by IsActive, so changes to it do not
            // affect the stored pairs.
            return _domainsWithState.Where(x => x.IsActive).Select(x => x.Domain).ToList();
        }

        public ICollection<DomainWithState> GetAll()
        {
            return _domainsWithState;
        }
    }

    internal class DomainFilter
    {
        private readonly IMachineIdentifier _machineIdentifier;
        private readonly IUssAccountDomainsSettings _accountDomainsSettings;

        public DomainFilter(IMachineIdentifier machineIdentifier, IUssAccountDomainsSettings accountDomainsSettings)
        {
            _machineIdentifier = machineIdentifier;
            _accountDomainsSettings = accountDomainsSettings;
        }

        // Both API and Registry must allow the domain sync otherwise the domain is skipped
        public FilteredDomainCollection FilterDomains(ConnectorCommon.Models.DomainSyncInfoCollection syncInfoCollection)
        {
            if (syncInfoCollection == null)
            {
                // Null sync info gives an empty collection under the account name "Unknown"
                // instead of throwing.
                return new FilteredDomainCollection(new DomainWithState[0], "Unknown");
            }

            // ToArray evaluates both flags for each domain once, at this point, so any registry
            // warnings are logged during filtering rather than when the collection is read later.
            return new FilteredDomainCollection(syncInfoCollection.Domains
                .Select(x => new DomainWithState(x.Domain, IsDomainActive(x), IsDomainEnabledInRegistry(syncInfoCollection.AccountId, x.Domain))).ToArray(), syncInfoCollection.AccountName);
        }

        private bool IsDomainActive(ConnectorCommon.Models.DomainSyncInfo domain)
        {
            // A null or empty ConnectorId means no connector has claimed the domain, so it counts
            // as available to this machine.
            return QuaneTia.CommonUtils.String.StringUtil.IsNullOrEmpty(domain.ConnectorId) || domain.ConnectorId == _machineIdentifier.GetFingerprint();
        }

        private bool IsDomainEnabledInRegistry(string accountId, ConnectorCommon.Models.Domain domain)
        {
            // If SyncAllDomains is false and there is no domain list, every domain of the account
            // is disabled.
            if (_accountDomainsSettings.AccountNames[accountId].SyncAllDomains == false && _accountDomainsSettings.AccountNames[accountId].Domains == null)
            {
                Trace.Warn($"Domains for {accountId} not present in registry. Domain {domain.DomainId} is disabled");
                return false;
            }

            if (_accountDomainsSettings.AccountNames[accountId].SyncAllDomains == false)
            {
                // The domain list holds strings, so DomainId is compared in its string form; for
                // example, a list containing "5" enables the domain with DomainId 5.
                return _accountDomainsSettings.AccountNames[accountId].Domains.Contains(domain.DomainId.ToString());
            }

            // SyncAllDomains being true enables the domain without looking at any list.
            return true;
        }
    }
}
